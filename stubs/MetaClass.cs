// Plain in-memory stand-in for the UBIK host's kernel, written from this module's calls; it is not UBIK's own code.
using System;
using System.Collections.Generic;

using UBIK.Content;
using UBIK.Content.ACM;

namespace UBIK.Kernel
{
    /// <summary>
    /// A class of the customizing: its name, id and typed property definitions.
    /// </summary>
    public class MetaClass
    {
        internal MetaClass(UBIKEnvironment environment, Guid id, string name, List<BaseProperty> properties)
        {
            Environment = environment;
            ID = id;
            Name = name;
            Properties = properties;
        }

        public string Name { get; private set; }

        public Guid ID { get; private set; }

        internal UBIKEnvironment Environment { get; private set; }

        internal List<BaseProperty> Properties { get; private set; }

        /// <summary>
        /// A new object of this class (the stand-in keeps no creator); unless the save is deferred, it is saved at once.
        /// </summary>
        public ContentClass CreateNewInstance(Login creator, bool deferSave)
        {
            ContentClass instance = new ContentClass(this, Guid.NewGuid());
            if (!deferSave)
            {
                instance.ShallowSave();
            }
            return instance;
        }

        /// <summary>
        /// The saved objects of this class whose "Name" is the name given.
        /// </summary>
        public UBIKClassList<RelationalObject> AllInstances(string name)
        {
            UBIKClassList<RelationalObject> instances = new UBIKClassList<RelationalObject>();
            foreach (BaseClass stored in Environment.Objects.Values)
            {
                string instanceName;
                if (stored.MetaClass == this && stored.TryGetValue<string>("Name", out instanceName) && instanceName == name)
                {
                    instances.Add((RelationalObject)stored);
                }
            }
            return instances;
        }
    }
}
