// Plain in-memory stand-in for the UBIK host's kernel, written from this module's calls; it is not UBIK's own code.
// The environment lives in memory; Load and Save read and write it as one XML store file, the host's database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using UBIK.Content;

namespace UBIK.Kernel
{
    public enum SystemObjects
    {
        View
    }

    /// <summary>
    /// The category texts of the log.
    /// </summary>
    public static class UBIKKernel
    {
        public const string cWarningCategory = "WARNING";
        public const string cErrorCategory = "ERROR";
        public const string cDebugCategory = "DEBUG";
    }

    /// <summary>
    /// The customizing (meta classes, relation classes, views) and the saved objects.
    /// </summary>
    public class UBIKEnvironment
    {
        internal readonly Dictionary<Guid, MetaClass> MetaClasses = new Dictionary<Guid, MetaClass>();
        internal readonly Dictionary<string, MetaClass> RelationClasses = new Dictionary<string, MetaClass>();
        internal readonly Dictionary<Guid, BaseClass> Objects = new Dictionary<Guid, BaseClass>();

        /// <summary>
        /// The customizing as the store holds it; it is written back unchanged.
        /// </summary>
        private readonly XmlElement customizing;
        private MetaClass viewClass;

        private UBIKEnvironment(XmlElement customizing)
        {
            this.customizing = customizing;
        }

        /// <summary>
        /// Makes the views of the customizing the saved instances of the system class View; once made, they are made anew only on reload.
        /// </summary>
        public void InitCustomizing(bool reload)
        {
            if (viewClass != null && !reload)
            {
                return;
            }
            foreach (Guid oldView in Objects.Where(o => o.Value.MetaClass == viewClass).Select(o => o.Key).ToList())
            {
                Objects.Remove(oldView);
            }
            viewClass = new MetaClass(this, Guid.NewGuid(), "View", new List<BaseProperty>
            {
                new BaseProperty("Name", PropertyTypes.utString, null),
                new BaseProperty("Levels", PropertyTypes.utString, null)
            });
            foreach (XmlElement definition in customizing.SelectNodes("View"))
            {
                View view = new View(viewClass, Guid.NewGuid());
                view.TrySetValue("Name", definition.GetAttribute("Name"));
                int level = 0;
                foreach (XmlElement levelElement in definition.SelectNodes("Level"))
                {
                    view.TrySetValue("Levels", level++, levelElement.GetAttribute("MetaClass"));
                }
                view.ShallowSave();
            }
        }

        public UBIKObjectFactory UBIKDataFactory()
        {
            return new UBIKObjectFactory(this);
        }

        /// <summary>
        /// The class of a kind of system object; View is the only one.
        /// </summary>
        public MetaClass GetSystemMetaClass(SystemObjects systemObject)
        {
            return viewClass;
        }

        internal BaseClass FindObject(Guid id)
        {
            BaseClass found;
            Objects.TryGetValue(id, out found);
            return found;
        }

        #region Store file

        /// <summary>
        /// Reads an environment from a store file: UbikStore with Customizing (MetaClass, RelationClass, View) and Objects.
        /// </summary>
        public static UBIKEnvironment Load(string storeFile)
        {
            XmlDocument document = new XmlDocument();
            document.Load(storeFile);
            UBIKEnvironment environment = new UBIKEnvironment((XmlElement)document.SelectSingleNode("/UbikStore/Customizing"));
            foreach (XmlElement definition in environment.customizing.SelectNodes("MetaClass"))
            {
                MetaClass metaClass = environment.ReadClass(definition);
                environment.MetaClasses.Add(metaClass.ID, metaClass);
            }
            foreach (XmlElement definition in environment.customizing.SelectNodes("RelationClass"))
            {
                MetaClass relationClass = environment.ReadClass(definition);
                environment.RelationClasses.Add(relationClass.Name, relationClass);
            }
            foreach (XmlElement element in document.SelectNodes("/UbikStore/Objects/Object"))
            {
                MetaClass metaClass = environment.MetaClasses.Values.First(c => c.Name == element.GetAttribute("MetaClass"));
                ContentClass content = new ContentClass(metaClass, Guid.Parse(element.GetAttribute("ID")));
                ReadValues(element, content);
                foreach (XmlElement relationElement in element.SelectNodes("Relation"))
                {
                    Relation relation = new Relation(relationElement.GetAttribute("Name"), Guid.Parse(relationElement.GetAttribute("Target")));
                    if (relationElement.SelectSingleNode("Value") != null)
                    {
                        relation.Data = new RelationData(environment.RelationClasses[relation.Name]);
                        ReadValues(relationElement, relation.Data);
                    }
                    content.Relations.Add(relation);
                }
                content.ShallowSave();
                content.UpdateTimeStamp = XmlConvert.ToDateTime(element.GetAttribute("UTS"), XmlDateTimeSerializationMode.RoundtripKind);
            }
            return environment;
        }

        /// <summary>
        /// Writes the customizing and the saved objects, with their values, validation, references and relations, to a store file.
        /// </summary>
        public void Save(string storeFile)
        {
            XmlDocument document = new XmlDocument();
            XmlElement store = AddElement(document, "UbikStore");
            store.AppendChild(document.ImportNode(customizing, true));
            XmlElement objects = AddElement(store, "Objects");
            foreach (RelationalObject stored in Objects.Values.Where(o => o.MetaClass != viewClass))
            {
                XmlElement element = AddElement(objects, "Object");
                element.SetAttribute("ID", stored.ID);
                element.SetAttribute("MetaClass", stored.MetaClass.Name);
                element.SetAttribute("UTS", XmlConvert.ToString(stored.UpdateTimeStamp, XmlDateTimeSerializationMode.RoundtripKind));
                WriteValues(element, stored);
                foreach (Relation relation in stored.Relations)
                {
                    XmlElement relationElement = AddElement(element, "Relation");
                    relationElement.SetAttribute("Name", relation.Name);
                    relationElement.SetAttribute("Target", relation.Target.ToString());
                    if (relation.Data != null)
                    {
                        WriteValues(relationElement, relation.Data);
                    }
                }
            }
            document.Save(storeFile);
        }

        private MetaClass ReadClass(XmlElement definition)
        {
            Guid id;
            Guid.TryParse(definition.GetAttribute("ID"), out id);
            List<BaseProperty> properties = new List<BaseProperty>();
            foreach (XmlElement property in definition.SelectNodes("Property"))
            {
                properties.Add(new BaseProperty(property.GetAttribute("Name"),
                    (PropertyTypes)Enum.Parse(typeof(PropertyTypes), property.GetAttribute("Type")), property.GetAttribute("FormatString")));
            }
            return new MetaClass(this, id, definition.GetAttribute("Name"), properties);
        }

        private static void ReadValues(XmlElement element, BaseClass target)
        {
            foreach (XmlElement valueElement in element.SelectNodes("Value"))
            {
                BaseProperty property;
                int index;
                target.TryGetProperty(valueElement.GetAttribute("Property"), out property);
                int.TryParse(valueElement.GetAttribute("Index"), out index);
                property.TrySetValue(index, ParseValue(property.PropertyType, valueElement.InnerText));
                property.ValueIsValid = valueElement.GetAttribute("Valid") == "1";
            }
        }

        private static void WriteValues(XmlElement element, BaseClass source)
        {
            foreach (BaseProperty property in source.Properties)
            {
                for (int index = 0; index < property.Values.Count; index++)
                {
                    object value = property.Values[index];
                    if (value != null)
                    {
                        XmlElement valueElement = AddElement(element, "Value");
                        valueElement.SetAttribute("Property", property.Name);
                        valueElement.SetAttribute("Index", index.ToString(CultureInfo.InvariantCulture));
                        valueElement.SetAttribute("Valid", property.ValueIsValid ? "1" : "0");
                        valueElement.InnerText = (value is DateTime)
                            ? XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind)
                            : Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        private static object ParseValue(PropertyTypes propertyType, string text)
        {
            switch (propertyType)
            {
                case PropertyTypes.utBool:
                    return bool.Parse(text);
                case PropertyTypes.utDateTime:
                    return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
                case PropertyTypes.utFloat:
                    return double.Parse(text, CultureInfo.InvariantCulture);
                case PropertyTypes.utShort:
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case PropertyTypes.utObjectRef:
                    return Guid.Parse(text);
                case PropertyTypes.utLocation:
                    GeoInformation geoInformation;
                    GeoInformation.TryParse(text, out geoInformation);
                    return geoInformation;
                default:
                    return text;
            }
        }

        private static XmlElement AddElement(XmlNode parent, string name)
        {
            XmlDocument document = parent as XmlDocument ?? parent.OwnerDocument;
            return (XmlElement)parent.AppendChild(document.CreateElement(name));
        }

        #endregion Store file
    }

    /// <summary>
    /// Looks up meta classes and saved objects of an environment.
    /// </summary>
    public class UBIKObjectFactory
    {
        private readonly UBIKEnvironment environment;

        internal UBIKObjectFactory(UBIKEnvironment environment)
        {
            this.environment = environment;
        }

        public MetaClass MetaClass(Guid id)
        {
            MetaClass metaClass;
            environment.MetaClasses.TryGetValue(id, out metaClass);
            return metaClass;
        }

        public UBIKList<MetaClass> MetaClasses(string name)
        {
            UBIKList<MetaClass> metaClasses = new UBIKList<MetaClass>();
            metaClasses.AddRange(environment.MetaClasses.Values.Where(c => c.Name == name));
            return metaClasses;
        }

        /// <summary>
        /// The saved object of that class with that id, else null.
        /// </summary>
        public BaseClass GetBaseObject(MetaClass metaClass, Guid id)
        {
            BaseClass found = environment.FindObject(id);
            return (found != null && found.MetaClass == metaClass) ? found : null;
        }

        /// <summary>
        /// The saved content object with that id, else null.
        /// </summary>
        public ContentClass ContentObject(Guid id)
        {
            return environment.FindObject(id) as ContentClass;
        }
    }
}
