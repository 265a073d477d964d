// Plain in-memory stand-in for the UBIK host's kernel, written from this module's calls; it is not UBIK's own code.
using System;
using System.Collections.Generic;

namespace UBIK.Kernel
{
    public enum QuerySearchItemOperator
    {
        qeiEqual
    }

    public class UBIKList<T> : List<T>
    {
    }

    public class UBIKClassList<T> : List<T>
    {
    }

    /// <summary>
    /// A search over the saved objects of one meta class; each criterion is joined to those before it by AND or by OR.
    /// </summary>
    public class Query
    {
        private readonly UBIKEnvironment environment;
        private readonly MetaClass metaClass;
        private readonly List<SearchCriterion> criteria = new List<SearchCriterion>();

        private class SearchCriterion
        {
            public Guid ID = Guid.NewGuid();
            public string Name;
            public int Index;
            public object Value;
            public bool LogicalAND;
        }

        private Query(UBIKEnvironment environment, MetaClass metaClass)
        {
            this.environment = environment;
            this.metaClass = metaClass;
        }

        public static Query CreateTemporaryInstance(UBIKEnvironment environment, MetaClass metaClass)
        {
            return new Query(environment, metaClass);
        }

        /// <summary>
        /// Adds a criterion on the value at the index (below 0: the first value); qeiEqual is the only operator.
        /// </summary>
        public void AddSearchCriterion<T>(string name, int index, T value, QuerySearchItemOperator searchOperator, bool logicalAND)
        {
            criteria.Add(new SearchCriterion { Name = name, Index = Math.Max(index, 0), Value = value, LogicalAND = logicalAND });
        }

        /// <summary>
        /// Replaces the value of the criterion of that name, and gives back that criterion's id.
        /// </summary>
        public void SetSearchCriterion<T>(string name, T value, ref Guid criterionID)
        {
            SearchCriterion criterion = criteria.Find(c => c.Name == name);
            if (criterion != null)
            {
                criterion.Value = value;
                criterionID = criterion.ID;
            }
        }

        public UBIKClassList<BaseClass> Evaluate()
        {
            UBIKClassList<BaseClass> result = new UBIKClassList<BaseClass>();
            foreach (BaseClass stored in environment.Objects.Values)
            {
                if (stored.MetaClass != metaClass)
                {
                    continue;
                }
                bool matches = true;
                for (int i = 0; i < criteria.Count; i++)
                {
                    bool criterionMatches = Matches(stored, criteria[i]);
                    matches = (i == 0) ? criterionMatches : (criteria[i].LogicalAND ? matches && criterionMatches : matches || criterionMatches);
                }
                if (matches)
                {
                    result.Add(stored);
                }
            }
            return result;
        }

        private static bool Matches(BaseClass candidate, SearchCriterion criterion)
        {
            BaseProperty property;
            if (criterion.Value == null || !candidate.TryGetProperty(criterion.Name, out property) || criterion.Index >= property.Values.Count)
            {
                return false;
            }
            object value = property.Values[criterion.Index];
            return value != null && value.ToString() == criterion.Value.ToString();
        }
    }
}
