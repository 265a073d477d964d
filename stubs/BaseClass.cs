// Plain in-memory stand-in for the UBIK host's kernel, written from this module's calls; it is not UBIK's own code.
using System;
using System.Collections.Generic;

using UBIK.Content;

namespace UBIK.Kernel
{
    /// <summary>
    /// An object of a meta class: its typed properties, and whether it is saved in its environment.
    /// </summary>
    public abstract class BaseClass
    {
        private readonly Dictionary<string, BaseProperty> properties = new Dictionary<string, BaseProperty>();
        private bool saved;

        protected BaseClass(MetaClass metaClass, Guid guid)
        {
            MetaClass = metaClass;
            Guid = guid;
            foreach (BaseProperty definition in metaClass.Properties)
            {
                properties.Add(definition.Name, new BaseProperty(definition, this));
            }
        }

        public MetaClass MetaClass { get; private set; }

        internal Guid Guid { get; private set; }

        public string ID
        {
            get { return Guid.ToString(); }
        }

        public DateTime UpdateTimeStamp { get; internal set; }

        internal IEnumerable<BaseProperty> Properties
        {
            get { return properties.Values; }
        }

        public bool TryGetProperty(string name, out BaseProperty property)
        {
            property = null;
            return name != null && properties.TryGetValue(name, out property);
        }

        public bool TrySetValue<T>(string name, T value)
        {
            return TrySetValue(name, 0, value);
        }

        public bool TrySetValue<T>(string name, int index, T value)
        {
            BaseProperty property;
            return TryGetProperty(name, out property) && property.TrySetValue(index, value);
        }

        public bool TryGetValue<T>(string name, out T value)
        {
            return TryGetValue(name, 0, out value);
        }

        public bool TryGetValue<T>(string name, int index, out T value)
        {
            BaseProperty property;
            value = default(T);
            if (TryGetProperty(name, out property) && property.GetValue(index) is T found)
            {
                value = found;
                return true;
            }
            return false;
        }

        public bool IsSaved()
        {
            return saved;
        }

        public bool ShallowSave()
        {
            UpdateTimeStamp = DateTime.Now;
            saved = true;
            Store();
            return true;
        }

        protected virtual void Store()
        {
            MetaClass.Environment.Objects[Guid] = this;
        }

        internal void Changed()
        {
            saved = false;
        }
    }

    /// <summary>
    /// An object that can hold named relations to other objects, each with a data object of its own.
    /// </summary>
    public class RelationalObject : BaseClass
    {
        internal readonly List<Relation> Relations = new List<Relation>();

        internal RelationalObject(MetaClass metaClass, Guid guid)
            : base(metaClass, guid)
        {
        }

        public void AddRelation(string name, RelationalObject other)
        {
            if (FindRelation(name, other) == null)
            {
                Relations.Add(new Relation(name, other.Guid));
                Changed();
            }
        }

        public void RemoveRelation(string name, RelationalObject other)
        {
            if (Relations.Remove(FindRelation(name, other)))
            {
                Changed();
            }
        }

        /// <summary>
        /// The saved objects that hold a relation of that name to this one.
        /// </summary>
        public UBIKClassList<RelationalObject> RelatesFrom(string name)
        {
            UBIKClassList<RelationalObject> holders = new UBIKClassList<RelationalObject>();
            foreach (BaseClass stored in MetaClass.Environment.Objects.Values)
            {
                RelationalObject holder = stored as RelationalObject;
                if (holder != null && holder.FindRelation(name, this) != null)
                {
                    holders.Add(holder);
                }
            }
            return holders;
        }

        /// <summary>
        /// The data of the relation of that name between this object and the other one, in either direction (the one this
        /// object holds first), with the properties of the relation class of that name; null where there is no such
        /// relation or relation class.
        /// </summary>
        public RelationData GetRelationDataObject(string name, RelationalObject other)
        {
            Relation relation = FindRelation(name, other) ?? other.FindRelation(name, this);
            MetaClass relationClass;
            if (relation != null && relation.Data == null && MetaClass.Environment.RelationClasses.TryGetValue(name, out relationClass))
            {
                relation.Data = new RelationData(relationClass);
            }
            return (relation != null) ? relation.Data : null;
        }

        /// <summary>
        /// Whether one of the object references or relations of either object points to the other.
        /// </summary>
        internal bool IsLinkedTo(RelationalObject other)
        {
            foreach (BaseProperty property in Properties)
            {
                if (property.PropertyType == PropertyTypes.utObjectRef && property.Values.Contains(other.Guid))
                {
                    return true;
                }
            }
            return Relations.Exists(r => r.Target == other.Guid) || other.Relations.Exists(r => r.Target == Guid);
        }

        private Relation FindRelation(string name, RelationalObject other)
        {
            return Relations.Find(r => r.Name == name && r.Target == other.Guid);
        }
    }

    internal class Relation
    {
        internal Relation(string name, Guid target)
        {
            Name = name;
            Target = target;
        }

        internal string Name { get; private set; }

        internal Guid Target { get; private set; }

        internal RelationData Data { get; set; }
    }
}
