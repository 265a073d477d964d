/*
 * Answers lookups between XML names and UBIK metaclasses, properties, references and relations,
 * and finds existing UBIK objects matching an XML element. InitXMLMapping must run first: it
 * builds an ImportExportMapping through MappingAnalyser, and the lookups below read XMLMapping.
 * The direction is chosen by the strings from DirectionImport and DirectionExport; import tables
 * are keyed by XML tag, export tables by metaclass name. Metaclasses come from the environment's
 * data factory and are cached by name in a static dictionary that MappingAnalyser also fills while
 * parsing. GetContentObject ties these together to fetch an object by GUID or by identifier
 * values.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using UBIK.Kernel;

namespace UBIK.Interface.Module.XML
{
    public class XMLConverter
    {
        // reused data structure, as the same objects will be looked up multiple times
        private static Dictionary<string, MetaClass> metaclassDict = new Dictionary<string, MetaClass>();

        Tools.DataFactory dataFactory;

        /// <summary>
        /// Value of the flag, speciyfing the direction of the interface use like import/export
        /// </summary>
        private const string DIRECTION_IMPORT = "I";

        /// <summary>
        /// Value of the flag, speciyfing the direction of the interface use like import/export
        /// </summary>
        private const string DIRECTION_EXPORT = "E";

        /// <summary>
        /// UBIK environment
        /// </summary>
        public UBIKEnvironment UbikEnvironment { get; set; }

        /// <summary>
        /// UBIK-XML mapping file
        /// </summary>
        public string MappingFileName { get; set; }

        /// <summary>
        /// Stores the xmlconverter settings
        /// </summary>
        public ImportExportMapping XMLMapping { get; set; }

        public static string DirectionImport
        {
            get { return DIRECTION_IMPORT; }
        }

        public static string DirectionExport
        {
            get { return DIRECTION_EXPORT; }
        }

        /// <summary>
        /// The factory is kept for the object lookups in GetContentObject, and its environment for
        /// the metaclass lookups.
        /// </summary>
        public XMLConverter(Tools.DataFactory dataFactory)
        {
            this.dataFactory = dataFactory;
            this.UbikEnvironment = dataFactory.UbikEnvironment;
        }

        /// <summary>
        /// Each call reparses the file and replaces XMLMapping as a whole, discarding earlier
        /// mappings; the analyser receives this converter so it can fill the metaclass cache while
        /// parsing.
        /// </summary>
        public void InitXMLMapping(string mappingFileName)
        {
            this.MappingFileName = mappingFileName;
            if (string.IsNullOrEmpty(this.MappingFileName))
            {
                throw new FileNotFoundException();
            }

            if (!File.Exists(this.MappingFileName))
            {
                throw new FileNotFoundException();
            }

            if (this.XMLMapping == null)
            {
                this.XMLMapping = new ImportExportMapping();
            }

            MappingAnalyser ma = new MappingAnalyser(this.MappingFileName, this);
            this.XMLMapping = ma.Analyse();

        }



        /// <summary>
        /// For import, the tag is the dictionary key. The export table is keyed by metaclass name,
        /// so it is scanned for the first mapping whose ExternalName equals the tag. A flag other
        /// than "I" or "E", or no match, gives null.
        /// </summary>
        public virtual string GetUBIKMetaClassName(string xmlTag, string flagImportExport)
        {
            ClassMapping classMap;
            //Search in import
            if (flagImportExport.Equals(DIRECTION_IMPORT))
            {
                if (this.XMLMapping.TryGetClassMapping(xmlTag, DIRECTION_IMPORT, out classMap))
                {
                    return classMap.InternalName;
                }
            }

            //Search in exports
            if (flagImportExport.Equals(DIRECTION_EXPORT))
            {
                foreach (ClassMapping cm in this.XMLMapping.ClassMappingsExport)
                {
                    if (cm.ExternalName.Equals(xmlTag))
                    {
                        return cm.InternalName;
                    }
                }
            }

            return null;
        }

        public virtual string GetUBIKMetaPropertyName(ClassMapping classMap, string xmlAttribute)
        {

            if (classMap.PropertyMappings != null)
            {
                foreach (PropertyMapping pm in classMap.PropertyMappings)
                {
                    if (pm.ExternalName.Equals(xmlAttribute))
                    {
                        return pm.InternalName;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Export mappings are stored under the metaclass name, so the XML tag is first turned into
        /// that name through GetUBIKMetaClassName and then looked up. Example: an export mapping
        /// with tag Pump and MetaClass EQUIPMENT is found by mapping Pump to EQUIPMENT, then
        /// fetching key EQUIPMENT.
        /// </summary>
        public virtual ClassMapping GetXMLClassMapping(string xmlTag, string flagImportExport)
        {
            ClassMapping classMap;
            
            if (flagImportExport.Equals(DIRECTION_IMPORT))
            {
                if (this.XMLMapping.TryGetClassMapping(xmlTag, DIRECTION_IMPORT, out classMap))
                {
                    return classMap;
                }
            }

            if (flagImportExport.Equals(DIRECTION_EXPORT))
            {
                string internalTag = GetUBIKMetaClassName(xmlTag, flagImportExport);

                if (internalTag != null && this.XMLMapping.TryGetClassMapping(internalTag, DIRECTION_EXPORT, out classMap))
                {
                    return classMap;

                }
            }

            return null;
        }

        /// <summary>
        /// The reverse of the tag lookup. Import mappings are keyed by tag, so they are scanned for
        /// a matching InternalName and the first hit in the table's enumeration order wins; export
        /// mappings are fetched directly by metaclass name. A null metaclass gives null.
        /// </summary>
        public virtual ClassMapping GetXMLClassMapping(UBIK.Kernel.MetaClass metaClass, string flagImportExport)
        {
            string internalTag = "";

            if (metaClass != null)
            {
                internalTag = metaClass.Name;


                if (flagImportExport.Equals(DIRECTION_IMPORT))
                {
                    foreach (ClassMapping cm in this.XMLMapping.ClassMappingsImport)
                    {
                        if (cm.InternalName.Equals(internalTag))
                        {
                            return cm;
                        }
                    }
                }

                if (flagImportExport.Equals(DIRECTION_EXPORT))
                {
                    ClassMapping classMap;

                    if (this.XMLMapping.TryGetClassMapping(metaClass.Name, DIRECTION_EXPORT, out classMap))
                    {
                        return classMap;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Linear search by ExternalName in which the first match wins; null when the class map has
        /// no property mappings or none matches.
        /// </summary>
        public virtual PropertyMapping GetXMLPropertyMapping(ClassMapping classMap, string xmlName)
        {
            if (classMap.PropertyMappings != null)
            {
                foreach (PropertyMapping pm in classMap.PropertyMappings)
                {
                    if (pm.ExternalName.Equals(xmlName))
                    {
                        return pm;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Searches only the plain reference list, so references marked UseHierarchy are not found
        /// by XML name.
        /// </summary>
        public virtual ReferenceMapping GetXMLReferenceMapping(ClassMapping classMap, string xmlName)
        {
            if (classMap.ReferenceMappings != null)
            {
                foreach (ReferenceMapping rm in classMap.ReferenceMappings)
                {
                    if (rm.ExternalName.Equals(xmlName))
                    {
                        return rm;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Searches only the plain relation list, so relations marked UseHierarchy are not found by
        /// XML name.
        /// </summary>
        public virtual RelationMapping GetXMLRelationMapping(ClassMapping classMap, string xmlName)
        {
            if (classMap.RelationMappings != null)
            {
                foreach (RelationMapping rm in classMap.RelationMappings)
                {
                    if (rm.ExternalName.Equals(xmlName))
                    {
                        return rm;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a relation whose TargetType names the parent's XML tag, trying plain relations
        /// before hierarchy ones, so a plain entry shadows a hierarchy entry for the same target.
        /// </summary>
        public virtual RelationMapping GetXMLRelationMapping(ClassMapping classMap, ClassMapping classMapParent)
        {

            if (classMap.RelationMappings != null)
            {
                foreach (RelationMapping rm in classMap.RelationMappings)
                {
                    if (rm.TargetType.Equals(classMapParent.ExternalName))
                    {
                        return rm;
                    }
                }
            }

            if (classMap.RelationMappingsHierarchy != null)
            {
                foreach (RelationMapping rm in classMap.RelationMappingsHierarchy)
                {
                    if (rm.TargetType.Equals(classMapParent.ExternalName))
                    {
                        return rm;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches on the parent's XML tag and, when refName is given, on the internal reference
        /// name too; only the plain reference list is searched.
        /// </summary>
        public virtual ReferenceMapping GetXMLReferenceMapping(ClassMapping classMap, ClassMapping classMapParent, string refName = null)
        {
            if (classMap.ReferenceMappings == null)
            {
                return null;
            }

            foreach (ReferenceMapping rm in classMap.ReferenceMappings)
            {
                if (rm.TargetType.Equals(classMapParent.ExternalName))
                {
                    if ((refName == null) || (rm.InternalName.Equals(refName)))
                    {
                        return rm;
                    }
                }
            }

            return null;
        }

        
        /// <summary>
        /// Fetches by GUID from the environment on every call without consulting the cache, then
        /// stores the result under its name only if that name is new.
        /// </summary>
        internal bool PreloadUBIKMetaClass(Guid metaClassID, out MetaClass metaClass)
        {
            metaClass = UbikEnvironment.UBIKDataFactory().MetaClass(metaClassID);

            if (metaClass != null)
            {
                if (!metaclassDict.ContainsKey(metaClass.Name))
                    metaclassDict.Add(metaClass.Name, metaClass);

                return true;
            }

            return false;

        }

        /// <summary>
        /// Store the obtained MetaClass
        /// </summary>
        /// <param name="metaClassName">Name of the metaclass</param>
        /// <param name="metaClass">MetaClass</param>
        /// <returns>True if the metaclass was looked up and stored, false if it was already stored or no name was given</returns>
        internal bool TryGetUBIKMetaClass(string metaClassName, out MetaClass metaClass)
        {
            metaClass = null;

            if (metaClassName != null)
            {
                //Find the matching metaclass
                if (!metaclassDict.TryGetValue(metaClassName, out metaClass))
                {
                    // Keeps the last exact name match among the metaclasses the factory returns.
                    // If none matches, null is cached, so later calls return false with a null
                    // metaclass without asking the environment again.
                    foreach (MetaClass mc in UbikEnvironment.UBIKDataFactory().MetaClasses(metaClassName))
                    {
                        if (mc.Name.Equals(metaClassName))
                        {
                            metaClass = mc;
                        }
                    }
                    metaclassDict.Add(metaClassName, metaClass);
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Resolves the class mapping from the element's tag in the given direction, then the
        /// metaclass from the mapping's InternalName; classMap may be set even when the result is
        /// false.
        /// </summary>
        public virtual bool GetUBIKMetaClass(XmlElement xmlItem, string interfaceDirection, out MetaClass metaClass, out ClassMapping classMap)
        {
            classMap = null;
            metaClass = null;

            classMap = GetXMLClassMapping(xmlItem.Name, interfaceDirection);

            if (classMap != null)
            {
                // TryGetUBIKMetaClass's return value only tells whether the cache was filled, so
                // success is judged by metaClass itself.
                TryGetUBIKMetaClass(classMap.InternalName, out metaClass);
            }

            return metaClass != null;
        }

        public virtual bool GetUBIKMetaClass(ClassMapping classMap,out MetaClass metaClass)
        {
            metaClass = null;

            TryGetUBIKMetaClass(classMap.InternalName, out metaClass);

            return metaClass != null;
        }

        /// <summary>
        /// Either argument may be passed in; the missing one is derived from the other or from the
        /// element's tag, in the order below. Without a class mapping, a metaclass and identifier
        /// mappings, no lookup is made and null is returned.
        /// </summary>
        public virtual RelationalObject GetContentObject(XmlElement xmlItem, string interfaceDirection, UBIK.Kernel.MetaClass metaClass = null, ClassMapping classMap = null)
        {
            RelationalObject contentObject = null;

            if (metaClass == null && classMap == null)
            {
                GetUBIKMetaClass(xmlItem, interfaceDirection, out metaClass, out classMap);
            }

            //Initialize metaclass if not set 
            if (metaClass == null && classMap != null)
            {
                    GetUBIKMetaClass(classMap, out metaClass);
            }

            //Retrieve the classmap if it is not set but the metaclass is
            if (classMap == null && metaClass != null)
            {
                classMap = GetXMLClassMapping(metaClass, interfaceDirection);
            }

            //If identifierMaps are present check if the connected ubik properties are also contained in the given xml item
            if (classMap != null && metaClass != null && classMap.IdentifierMappings != null)
            {
                
                // The GUID path is taken only when the element carries the GUID attribute. If that
                // attribute is present but empty, null is returned without trying the other
                // identifiers; Guid.Parse throws FormatException for text that is not a GUID.
                if (classMap.HasGuidIdentifier && xmlItem.HasAttribute(classMap.GuidIdentifierMapping.ExternalName))
                {
                    string guidStr = xmlItem.GetAttribute(classMap.GuidIdentifierMapping.ExternalName);

                    if (guidStr.Length > 0)
                    {
                        contentObject = dataFactory.GetObjectByUID(Guid.Parse(guidStr), metaClass);
                    }
                }
                else
                {
                    // The GUID identifier is left out, so the arrays get one slot per other
                    // identifier. Only identifiers present as attributes fill slots, starting at
                    // slot 0; for example, identifiers Name and Code with only Name present give
                    // index 1 and one filled slot.
                    int cnt = classMap.IdentifierMappings.Count();

                    if (classMap.HasGuidIdentifier)
                    {
                        cnt--;
                    }

                    string[] colNames = new string[cnt];
                    string[] attValues = new string[cnt];
                    //if idMap contains LogicalAND attribute then use ANDed where-clause
                    //else use ORed
                    bool[] concatLogical = new bool[cnt];

                    int index = 0;
                    string value = "";

                    foreach (IdentifierMapping mapItem in classMap.IdentifierMappings)
                    {
                        //Ingore identifier with guids here
                        if (!mapItem.UsesGuid && xmlItem.HasAttribute(mapItem.ExternalName))
                        {
                            value = xmlItem.GetAttribute(mapItem.ExternalName);

                            colNames[index] = mapItem.InternalName;
                            attValues[index] = value;
                            concatLogical[index] = mapItem.LogicalAND;
                            
                            index++;
                        }

                    }

                    // If none of the identifier attributes is present, no query is made and the
                    // result stays null.
                    if (index > 0)
                    {
                        contentObject = dataFactory.GetObjectByUID(colNames, attValues, concatLogical, metaClass);
                    }
                }
            }

            return contentObject;
        }

        /// <summary>
        /// Both configuration properties read through XMLMapping, so they need InitXMLMapping to
        /// have run.
        /// </summary>
        public MappingConfiguration ImportConfiguration
        {
            get { return this.XMLMapping.ImportConfiguration; }
        }

        public MappingConfiguration ExportConfiguration
        {
            get { return this.XMLMapping.ExportConfiguration; }
        }
    }
}
