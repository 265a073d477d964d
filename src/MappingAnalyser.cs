/*
 * Reads a mapping XML file into an ImportExportMapping that XMLConverter later queries. Analyse
 * loads the document and finds the top-level element named by XMLConstants.XMLMappingEnvelope. For
 * each Import or Export child, it reads the configuration attributes and turns every child element
 * into a ClassMapping. Each ClassMapping is filled from its own children: identifier, property,
 * reference, relation and object lists, each built by its own Create method. When a MetaClass
 * attribute is read, the analyser calls back into the XMLConverter it was given, which resolves
 * the metaclass through the UBIK environment and caches it in its shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace UBIK.Interface.Module.XML
{
    class MappingAnalyser
    {
        /// <summary>
        /// Section element names under the mapping envelope; the DataEnvelope and EvaluateUTS
        /// attributes below, together with the two Evaluate attributes further down, are read from
        /// these section elements.
        /// </summary>
        private const string ELEM_IMPORT = "Import";
        private const string ELEM_EXPORT = "Export";
        private const string ATTR_DATAENVELOPE = "DataEnvelope";
        private const string ATTR_EVALUATEUTS = "EvaluateUTS";

        /// <summary>
        /// Name of the tag specifying the internal metaclass
        /// </summary>
        private const string ELEM_METACLASS = "MetaClass";

        /// <summary>
        /// Name of the tag specifying UBIK properties
        /// </summary>
        private const string ELEM_PROPERTY = "Property";

        /// <summary>
        /// Name of the tag specifying the identifying UBIK properties
        /// </summary>
        private const string ELEM_IDENTIFIER = "Identifier";

        /// <summary>
        /// Name of the tag specifying UBIK references
        /// </summary>
        private const string ELEM_REFERENCE = "Reference";

        /// <summary>
        /// Name of the tag specifying UBIK relations
        /// </summary>
        private const string ELEM_RELATION = "Relation";

        /// <summary>
        /// Name of the tag specifying UBIK objects
        /// </summary>
        private const string ELEM_OBJECT = "Object";

        /// <summary>
        /// Name of the attribute specifying UBIK metaclass
        /// </summary>
        private const string ATTR_METACLASS = "MetaClass";

        /// <summary>
        /// Name of the attribute specifying UBIK relationname
        /// </summary>
        private const string ATTR_RELATIONNAME = "Name";

        /// <summary>
        /// Name of the attribute specifying UBIK property as guid property
        /// </summary>
        private const string ATTR_ISGUID = "UseGuid";

        /// <summary>
        /// Name of the attribute specifying whether the identifier is combined with a logical AND
        /// </summary>
        private const string ATTR_LOGICALAND = "LogicalAND";

        /// <summary>
        /// Name of the attribute specifying the index of the UBIK property
        /// </summary>
        private const string ATTR_INDEX = "Index";

        /// <summary>
        /// Name of the attribute specifying the value of the UBIK property
        /// </summary>
        private const string ATTR_VALUE = "Value";

        /// <summary>
        /// Name of the attribute specifying whether the property is validated
        /// </summary>
        private const string ATTR_VALIDATE = "Validate";

        /// <summary>
        /// Name of the attribute specifying whether to use the referencehierarchy
        /// </summary>
        private const string ATTR_USEHIERARCHY = "UseHierarchy";

        /// <summary>
        /// Name of the attribute specifying the target metaclass of the UBIK Relation or Reference
        /// </summary> 
        private const string ATTR_TARGETTYPE = "TargetType";

        /// <summary>
        /// Name of the attribute specifying if the reference is in reverse direction
        /// </summary>
        private const string ATTR_REVERSE = "Reverse";

        /// <summary>
        /// Attribute names on the Import or Export element; they fill
        /// MappingConfiguration.EvaluateReferences and EvaluateRelations respectively.
        /// </summary>
        private const string ATTR_RESOLVEREFERENCES = "EvaluateReferences";
        private const string ATTR_RESOLVERELATIONS = "EvaluateRelations";

        public string MappingFileName { get; set; }

        /// <summary>
        /// Converter that resolves and caches metaclasses while MetaClass attributes are read; it
        /// is dereferenced whenever a class element carries that attribute.
        /// </summary>
        XMLConverter xmlConverter;

        public MappingAnalyser(string mappingFileName, XMLConverter xmlConverter)
        {
            MappingFileName = mappingFileName;
            this.xmlConverter = xmlConverter;
        }

        /// <summary>
        /// Parses the file named by MappingFileName on each call and returns a new mapping object,
        /// with nothing kept between calls; being virtual, a subclass can supply mappings another
        /// way.
        /// </summary>
        public virtual ImportExportMapping Analyse()
        {
            return ReadXML(this.MappingFileName);
        }

        private ImportExportMapping ReadXML(string filename)
        {
            // The checks read MappingFileName, which Analyse also passes in as filename. An empty
            // or missing file throws FileNotFoundException before any parsing, and malformed XML
            // makes XmlDocument.Load throw XmlException.
            if (string.IsNullOrEmpty(this.MappingFileName))
            {
                throw new FileNotFoundException();
            }

            if (!File.Exists(this.MappingFileName))
            {
                throw new FileNotFoundException();
            }

            ImportExportMapping importExportMap = new ImportExportMapping();

            XmlDocument document = new XmlDocument();
            document.Load(filename);

            List<ClassMapping> classMaps = null;

            // Only top-level nodes are checked, so the envelope must be the document element; if
            // none matches, the result has empty import and export tables and default
            // configurations.
            foreach (XmlNode node in document.ChildNodes)
            {
                if (node.Name.Equals(XMLConstants.XMLMappingEnvelope))
                {
                    // Import and Export may come in any order and may repeat. A later section's
                    // configuration attributes overwrite earlier ones, while class mappings are
                    // merged by the ClassMappings setters, which keep the first entry for a
                    // duplicate key; other elements are ignored.
                    foreach (XmlElement element in node.ChildNodes.OfType<XmlElement>())
                    {
                        if (element.Name.Equals(ELEM_IMPORT))
                        {
                            ReadImportExportConfiguration(element, importExportMap.ImportConfiguration);

                            classMaps = CreateImportMappings(element);

                            if (classMaps != null)
                            {
                                // The import setter keys entries by ExternalName, so import
                                // lookups go from XML tag to mapping.
                                importExportMap.ClassMappingsImport = classMaps.ToArray();
                            }
                        }

                        if (element.Name.Equals(ELEM_EXPORT))
                        {
                            ReadImportExportConfiguration(element, importExportMap.ExportConfiguration);

                            classMaps = CreateExportMappings(element);

                            if (classMaps != null)
                            {
                                // The export setter keys entries by InternalName, the metaclass
                                // name, so export lookups start from the metaclass.
                                importExportMap.ClassMappingsExport = classMaps.ToArray();
                            }
                        }

                    }
                }
            }

            return importExportMap;
        }

        /// <summary>
        /// Only the exact text "1" turns a flag on; "true", "yes" or "0" all give false. An absent
        /// attribute leaves the existing value, which on a fresh MappingConfiguration is the class
        /// default: references and relations on, UTS off.
        /// </summary>
        private void ReadImportExportConfiguration(XmlElement xmlItem, MappingConfiguration impExpConf)
        {
            if (xmlItem.HasAttribute(ATTR_RESOLVEREFERENCES))
            {
                impExpConf.EvaluateReferences = xmlItem.GetAttribute(ATTR_RESOLVEREFERENCES).Equals("1");
            }

            if (xmlItem.HasAttribute(ATTR_RESOLVERELATIONS))
            {
                impExpConf.EvaluateRelations = xmlItem.GetAttribute(ATTR_RESOLVERELATIONS).Equals("1");
            }

            if(xmlItem.HasAttribute(ATTR_EVALUATEUTS))
            {
                impExpConf.EvaluateUTS = xmlItem.GetAttribute(ATTR_EVALUATEUTS).Equals("1");
            }


            if (xmlItem.HasAttribute(ATTR_DATAENVELOPE))
            {
                // A missing DataEnvelope attribute never reaches this branch and keeps the default
                // envelope that MappingConfiguration starts with.
                impExpConf.DataEnvelope = xmlItem.Attributes[ATTR_DATAENVELOPE].Value;

                if (impExpConf.DataEnvelope.Length == 0)
                {
                    //To prevent errors with empty data envelope switch to default
                    impExpConf.DataEnvelope = XMLConstants.XMLDataEnvelope;
                }
            }

        }

        /// <summary>
        /// Every child element of the section becomes one ClassMapping in document order; text and
        /// comment nodes are skipped by OfType. An empty section yields an empty list, which adds
        /// no entries.
        /// </summary>
        private List<ClassMapping> CreateImportMappings(XmlElement item)
        {
            List<ClassMapping> classMaps = new List<ClassMapping>();

            foreach (XmlElement classMapElement in item.ChildNodes.OfType<XmlElement>())
            {
                //Name of the ClassMap is the name of the xml element

                ClassMapping classMap = CreateClassMapping(classMapElement);
                if (classMap != null)
                {
                    classMaps.Add(classMap);

                }
            }

            return classMaps;
        }

        /// <summary>
        /// Builds the list the same way as CreateImportMappings; import and export differ only in
        /// how ImportExportMapping keys the result.
        /// </summary>
        private List<ClassMapping> CreateExportMappings(XmlElement item)
        {
            List<ClassMapping> classMaps = new List<ClassMapping>();

            foreach (XmlElement classMapElement in item.ChildNodes.OfType<XmlElement>())
            {
                //Name of the ClassMap is the name of the xml element

                ClassMapping classMap = CreateClassMapping(classMapElement);
                if (classMap != null)
                {
                    classMaps.Add(classMap);
                }
            }

            return classMaps;
        }

        private ClassMapping CreateClassMapping(XmlElement item)
        {
            ClassMapping newClassMap = new ClassMapping();
            newClassMap.ExternalName = item.Name;

            // Without a MetaClass attribute, both InternalName and InternalGUID stay null.
            if (item.HasAttribute(ATTR_METACLASS))
            {
                Kernel.MetaClass metaClass;

                // A "UID:" value is split after its four-character prefix, and the rest goes to
                // new Guid, which throws FormatException for text that is not a GUID. InternalName
                // is then set only if the environment finds that metaclass; otherwise it stays
                // null while InternalGUID is set.
                if (item.Attributes[ATTR_METACLASS].Value.StartsWith("UID:"))
                {
                    newClassMap.InternalGUID = item.Attributes[ATTR_METACLASS].Value.Substring(4);
                    if(xmlConverter.PreloadUBIKMetaClass(new Guid(newClassMap.InternalGUID), out metaClass))
                    {
                        newClassMap.InternalName = metaClass.Name;
                    }
                }
                else
                {
                    newClassMap.InternalName = item.Attributes[ATTR_METACLASS].Value;
                    // The lookup fills the converter's shared metaclass cache under this name;
                    // InternalName keeps the attribute text whether or not a metaclass matches.
                    xmlConverter.TryGetUBIKMetaClass(newClassMap.InternalName, out metaClass);
                }
            }

            //Iterate through children

            foreach (XmlElement childElement in item.ChildNodes.OfType<XmlElement>())
            {
                // Child sections are dispatched by element name and unknown names are ignored; a
                // section that repeats replaces what the earlier one set, because each setter
                // stores a new list.
                switch (childElement.Name)
                {
                    case ELEM_IDENTIFIER:
                        int indexGuid;
                        newClassMap.IdentifierMappings = CreateIdentifierMapping(childElement, out indexGuid);

                        // indexGuid counts only identifiers actually added, so it indexes straight
                        // into the returned array; -1 leaves GuidIdentifierMapping null.
                        if (indexGuid > -1)
                        {
                            newClassMap.GuidIdentifierMapping = newClassMap.IdentifierMappings[indexGuid];
                        }

                        break;

                    case ELEM_PROPERTY:
                        newClassMap.PropertyMappings = CreatePropertyMapping(childElement);
                        break;

                    case ELEM_REFERENCE:
                        ReferenceMapping[] referenceMaps;
                        ReferenceMapping[] referenceMapsHierarchy;

                        // Entries are split into two lists by their UseHierarchy attribute; both
                        // lists are assigned even when one or both are empty.
                        CreateReferenceMapping(childElement, out referenceMaps, out referenceMapsHierarchy);
                        newClassMap.ReferenceMappings = referenceMaps;
                        newClassMap.ReferenceMappingsHierarchy = referenceMapsHierarchy;
                        break;

                    case ELEM_RELATION:

                        RelationMapping[] relationMaps;
                        RelationMapping[] relationMapsHierarchy;

                        CreateRelationMapping(childElement, out relationMaps, out relationMapsHierarchy);
                        newClassMap.RelationMappings = relationMaps;
                        newClassMap.RelationMappingsHierarchy = relationMapsHierarchy;

                        break;
                    case ELEM_OBJECT:
                        newClassMap.ObjectMappings = CreateObjectMapping(childElement);
                        break;
                }
            }


            return newClassMap;
        }

        private IdentifierMapping[] CreateIdentifierMapping(XmlElement item, out int indexGuid)
        {
            List<IdentifierMapping> identifierList = new List<IdentifierMapping>();
            indexGuid = -1;

            int index = 0;

            // An element is kept when it has text, its internal property name, or a UseGuid
            // attribute. Example: children A with text Name, an empty B, and C with UseGuid="1"
            // give [A, C]; B is skipped and indexGuid ends as 1. If several carry UseGuid, the
            // last one wins.
            foreach (XmlElement element in item.ChildNodes.OfType<XmlElement>())
            {
                if (element.InnerText.Length > 0 || element.HasAttribute(ATTR_ISGUID))
                {
                    IdentifierMapping newIdMap = new IdentifierMapping();

                    newIdMap.ExternalName = element.Name;
                    newIdMap.InternalName = element.InnerText;

                    if (element.HasAttribute(ATTR_ISGUID))
                    {
                        newIdMap.UsesGuid = element.GetAttribute(ATTR_ISGUID).Equals("1");
                        // Any UseGuid attribute marks this position whatever its value, while
                        // UsesGuid itself becomes true only for "1".
                        indexGuid = index;
                    }

                    if (element.HasAttribute(ATTR_LOGICALAND))
                    {
                        // LogicalAND defaults to true in IdentifierMapping, so only an explicit
                        // value other than "1" makes this identifier OR-combined in
                        // GetContentObject's lookup.
                        newIdMap.LogicalAND = element.GetAttribute(ATTR_LOGICALAND).Equals("1");
                    }

                    identifierList.Add(newIdMap);
                    index++;
                }
            }

            return identifierList.ToArray();
        }

        //property
        private PropertyMapping[] CreatePropertyMapping(XmlElement item)
        {
            List<PropertyMapping> propertyList = new List<PropertyMapping>();

            foreach (XmlElement element in item.ChildNodes.OfType<XmlElement>())
            {
                if (element.InnerText.Length > 0)
                {
                    PropertyMapping newPropMap = new PropertyMapping();

                    newPropMap.ExternalName = element.Name;
                    newPropMap.InternalName = element.InnerText;

                    if (element.HasAttribute(ATTR_INDEX))
                    {
                        // int.TryParse writes 0 when the text is not a number, so Index="x" gives
                        // 0, while an absent attribute leaves the default -1.
                        int.TryParse(element.GetAttribute(ATTR_INDEX), out newPropMap.Index);
                    }

                    if (element.HasAttribute(ATTR_VALUE))
                    {
                        newPropMap.Value = element.GetAttribute(ATTR_VALUE);
                    }

                    if (element.HasAttribute(ATTR_VALIDATE))
                    {
                        newPropMap.Validate = element.GetAttribute(ATTR_VALIDATE).Equals("1");
                    }


                    propertyList.Add(newPropMap);
                }
            }

            return propertyList.ToArray();
        }

        /// <summary>
        /// A reference is kept only when it has both a TargetType attribute and text; the text
        /// becomes InternalName and the tag ExternalName.
        /// </summary>
        private void CreateReferenceMapping(XmlElement item, out ReferenceMapping[] elementMapping, out ReferenceMapping[] hierarchyMapping)
        {
            elementMapping = null;
            hierarchyMapping = null;

            List<ReferenceMapping> elementList = new List<ReferenceMapping>();
            List<ReferenceMapping> hierarchyList = new List<ReferenceMapping>();

            bool useHierarchy = false;

            foreach (XmlElement element in item.ChildNodes.OfType<XmlElement>())
            {
                if (element.HasAttribute(ATTR_TARGETTYPE) && element.InnerText.Length > 0)
                {
                    ReferenceMapping newReferenceMapping = new ReferenceMapping();

                    // GetAttribute returns an empty string for a missing attribute, so without
                    // UseHierarchy the flag is false and the entry goes to the plain list. The
                    // flag is recomputed for each element, so one element's value never carries
                    // over to the next.
                    useHierarchy = element.GetAttribute(ATTR_USEHIERARCHY).Equals("1");
                    newReferenceMapping.TargetType = element.GetAttribute(ATTR_TARGETTYPE);
                    newReferenceMapping.ExternalName = element.Name;
                    newReferenceMapping.InternalName = element.InnerText;

                    //Set UseHierarchy Flag
                    if (element.HasAttribute(ATTR_USEHIERARCHY))
                    {
                        useHierarchy = element.GetAttribute(ATTR_USEHIERARCHY).Equals("1");
                    }

                    if (!useHierarchy)
                    {
                        elementList.Add(newReferenceMapping);
                    }
                    else
                    {
                        hierarchyList.Add(newReferenceMapping);
                    }
                }
            }

            elementMapping = elementList.ToArray();
            hierarchyMapping = hierarchyList.ToArray();
        }

        /// <summary>
        /// Unlike a reference, a relation takes its internal name from its Name attribute rather
        /// than its text, and its children may include a Property element describing properties
        /// carried on the relation.
        /// </summary>
        private void CreateRelationMapping(XmlElement item, out RelationMapping[] elementMapping, out RelationMapping[] hierarchyMapping)
        {
            elementMapping = null;
            hierarchyMapping = null;

            List<RelationMapping> elementList = new List<RelationMapping>();
            List<RelationMapping> hierarchyList = new List<RelationMapping>();
    
            bool useHierarchy = false;

            foreach (XmlElement element in item.ChildNodes.OfType<XmlElement>())
            {
                if (element.HasAttribute(ATTR_TARGETTYPE) )
                {
                    RelationMapping newRelationMapping = new RelationMapping();

                    //Set UseHierarchy Flag
                    useHierarchy = element.GetAttribute(ATTR_USEHIERARCHY).Equals("1");
                    newRelationMapping.TargetType = element.GetAttribute(ATTR_TARGETTYPE);
                    newRelationMapping.ExternalName = element.Name;
                    // Reverse is true only for "1"; a missing attribute reads as an empty string
                    // and gives false.
                    newRelationMapping.Reverse = element.GetAttribute(ATTR_REVERSE).Equals("1");

                    if (element.HasAttribute(ATTR_RELATIONNAME))
                    {
                        newRelationMapping.InternalName = element.GetAttribute(ATTR_RELATIONNAME);
                    }

                    //Add all property mappings
                    foreach (XmlElement propertyElement in element.ChildNodes.OfType<XmlElement>())
                    {
                        // If several Property children exist, the last one replaces the earlier
                        // ones.
                        if (propertyElement.Name == ELEM_PROPERTY)
                        {
                            newRelationMapping.PropertyMappings = CreatePropertyMapping(propertyElement);
                        }
                    }

                    //Add only if relation name specified in mapping
                    if (!string.IsNullOrEmpty(newRelationMapping.InternalName))
                    {
                        if (!useHierarchy)
                        {

                            elementList.Add(newRelationMapping);
                        }
                        else
                        {
                            hierarchyList.Add(newRelationMapping);

                        }
                    }

                    
                }
            }

            elementMapping = elementList.ToArray();
            hierarchyMapping = hierarchyList.ToArray();

        }

        /// <summary>
        /// Only the tag name of each child is recorded; attributes and text of object entries are
        /// not read.
        /// </summary>
        private ObjectMapping[] CreateObjectMapping(XmlElement item)
        {
            List<ObjectMapping> objList = new List<ObjectMapping>();

            foreach (XmlElement element in item.ChildNodes.OfType<XmlElement>())
            {
                ObjectMapping newObjMap = new ObjectMapping();

                newObjMap.ExternalName = element.Name;
                objList.Add(newObjMap);
            }

            return objList.ToArray();
        }

    }
}
