// Plain in-memory stand-in for the UBIK host's kernel, written from this module's calls; it is not UBIK's own code.
using System;

using UBIK.Kernel;

namespace UBIK.Content
{
    /// <summary>
    /// An object of a meta class of the customizing.
    /// </summary>
    public class ContentClass : RelationalObject
    {
        internal ContentClass(MetaClass metaClass, Guid guid)
            : base(metaClass, guid)
        {
        }
    }

    /// <summary>
    /// The data of one relation; it is stored with its relation, not on its own.
    /// </summary>
    public class RelationData : RelationalObject
    {
        internal RelationData(MetaClass relationClass)
            : base(relationClass, Guid.NewGuid())
        {
        }

        protected override void Store()
        {
        }
    }

    /// <summary>
    /// A view of the customizing: its "Levels" values name one meta class a level. The roots are the saved objects
    /// of the first level; the children of an object are the saved objects of the next level that reference it or are related to it.
    /// </summary>
    public class View : ContentClass
    {
        internal View(MetaClass viewClass, Guid guid)
            : base(viewClass, guid)
        {
        }

        public UBIKList<ContentClass> RootObjects()
        {
            return Instances(Level(0), null);
        }

        public UBIKList<ContentClass> Children(ContentClass parent)
        {
            int level = 0;
            while (Level(level) != null && Level(level) != parent.MetaClass.Name)
            {
                level++;
            }
            return (Level(level) != null) ? Instances(Level(level + 1), parent) : new UBIKList<ContentClass>();
        }

        private string Level(int index)
        {
            string metaClassName;
            TryGetValue<string>("Levels", index, out metaClassName);
            return metaClassName;
        }

        private UBIKList<ContentClass> Instances(string metaClassName, ContentClass parent)
        {
            UBIKList<ContentClass> instances = new UBIKList<ContentClass>();
            foreach (BaseClass stored in MetaClass.Environment.Objects.Values)
            {
                ContentClass content = stored as ContentClass;
                if (content != null && content.MetaClass.Name == metaClassName && (parent == null || content.IsLinkedTo(parent)))
                {
                    instances.Add(content);
                }
            }
            return instances;
        }
    }
}

namespace UBIK.Content.ACM
{
    /// <summary>
    /// The user who stamps a validation; the stand-in keeps no users.
    /// </summary>
    public class Login
    {
    }
}
