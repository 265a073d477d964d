/*
 * Holds the in-memory form of a mapping file: an ImportExportMapping with one table of
 * ClassMapping and one MappingConfiguration per direction. A ClassMapping groups identifier,
 * property, reference, relation and object mappings. Through XMLPropertyMapping, each of these has
 * an ExternalName for the XML side and an InternalName for the UBIK side. Array properties are
 * backed by lists: getters return a new array on each call, or null until set, and setters copy
 * the given array into a new list. MappingAnalyser fills these objects and XMLConverter reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UBIK.Interface.Module.XML
{
    public class ClassMapping : XMLPropertyMapping
    {
        /// <summary>
        /// Contains the identifier mapping using guids
        /// </summary>
        IdentifierMapping m_guidMapping;

        /// <summary>
        /// Contains the property mappings
        /// </summary>
        List<PropertyMapping> m_propertyMappings;

        /// <summary>
        /// Contains the identifier property mappings
        /// </summary>
        List<IdentifierMapping> m_identifierMappings;

        /// <summary>
        /// Contain relation mappings
        /// </summary>
        List<RelationMapping> m_relationMappings;

        /// <summary>
        /// Contains relation hierarchy mappings
        /// </summary>
        List<RelationMapping> m_relationMappingsHierarchy;

        /// <summary>
        /// Contains reference mappings
        /// </summary>
        List<ReferenceMapping> m_referenceMappings;

        /// <summary>
        /// Contains reference hierarchy mappings
        /// </summary>
        List<ReferenceMapping> m_referenceMappingsHierarchy;

        /// <summary>
        /// Contains object mappings
        /// </summary>
        List<ObjectMapping> m_objectMappings;

        /// <summary>
        /// Holds the text after the "UID:" prefix when the metaclass was given by GUID, and null
        /// otherwise.
        /// </summary>
        public string InternalGUID { get; set; }

        public ClassMapping()
        { 
            
        }

        /// <summary>
        /// True once a GUID identifier is assigned; GetContentObject then tries a lookup by GUID
        /// before identifier values.
        /// </summary>
        public bool HasGuidIdentifier { get {  return m_guidMapping != null; }}

        /// <summary>
        /// Null means the file had no Property section, as opposed to an empty array for an empty
        /// one; the setter needs a non-null array because ToList throws ArgumentNullException on
        /// null.
        /// </summary>
        public PropertyMapping[] PropertyMappings
        {
            get 
            {
                if (m_propertyMappings != null)
                {
                    return m_propertyMappings.ToArray();
                }
                else 
                {
                    return null; 
                }
            }
            set { m_propertyMappings = value.ToList(); }
        }

        public IdentifierMapping[] IdentifierMappings
        {
            get 
            {
                if (m_identifierMappings != null)
                {
                    return m_identifierMappings.ToArray();
                }
                else 
                {
                    return null;
                }
            }
            set { m_identifierMappings = value.ToList(); }
        }

        /// <summary>
        /// MappingAnalyser sets this to an element of the array it also assigns to
        /// IdentifierMappings.
        /// </summary>
        public IdentifierMapping GuidIdentifierMapping
        {
            get { return m_guidMapping; }
            set { m_guidMapping = value; }
        }

        public ReferenceMapping[] ReferenceMappings
        {
            get 
            {
                if (m_referenceMappings != null)
                {
                    return m_referenceMappings.ToArray();
                }
                else
                {
                    return null;
                }
            }
            set { m_referenceMappings = value.ToList(); }
        }

        /// <summary>
        /// Hierarchy references are kept apart from ReferenceMappings, and XMLConverter's lookups
        /// search only the plain list.
        /// </summary>
        public ReferenceMapping[] ReferenceMappingsHierarchy
        {
            get
            {
                if (m_referenceMappingsHierarchy != null)
                {
                    return m_referenceMappingsHierarchy.ToArray();
                }
                else
                {
                    return null;
                }
            }
            set { m_referenceMappingsHierarchy = value.ToList(); }
        }

        public RelationMapping[] RelationMappings
        {
            get 
            {
                if (m_relationMappings != null)
                {
                    return m_relationMappings.ToArray();
                }
                else
                {
                    return null;
                }
            }
            set { m_relationMappings = value.ToList(); }
        }

        public RelationMapping[] RelationMappingsHierarchy
        {
            get
            {
                if (m_relationMappingsHierarchy != null)
                {
                    return m_relationMappingsHierarchy.ToArray();
                }
                else
                {
                    return null;
                }
            }
            set { m_relationMappingsHierarchy = value.ToList(); }
        }

        public ObjectMapping[] ObjectMappings
        {
            get
            {
                if (m_objectMappings != null)
                {
                    return m_objectMappings.ToArray();
                }
                else
                {
                    return null;
                }
            }
            set { m_objectMappings = value.ToList(); }
        }
    }
    public class IdentifierMapping : XMLPropertyMapping
    {
        /// <summary>
        /// True only for UseGuid="1"; such identifiers are skipped in the value-based lookup.
        /// </summary>
        public bool UsesGuid = false;

        /// <summary>
        /// Defaults to true, so identifiers are ANDed unless the file gives LogicalAND another
        /// value; GetContentObject passes these flags on to the data factory.
        /// </summary>
        public bool LogicalAND = true;


        public IdentifierMapping()
        { 
            
        }

    }

    public class ImportExportMapping
    {

        /// <summary>
        /// Import entries are keyed by ExternalName, the XML tag, and export entries by
        /// InternalName, the metaclass name.
        /// </summary>
        Dictionary<string, ClassMapping> m_classMappingsImport = new Dictionary<string, ClassMapping>();
        Dictionary<string, ClassMapping> m_classMappingsExport = new Dictionary<string, ClassMapping>();

        /// <summary>
        /// Import/Export configuration
        /// </summary>
        public MappingConfiguration ImportConfiguration = new MappingConfiguration();
        public MappingConfiguration ExportConfiguration = new MappingConfiguration();

        public ImportExportMapping()
        { 
            
        }



        /// <summary>
        /// Returns null rather than an empty array when no import mapping exists. The setter merges
        /// instead of replacing: entries already present stay, and a duplicate tag keeps its first
        /// mapping.
        /// </summary>
        public ClassMapping[] ClassMappingsImport
        {
            get 
            {
                if (m_classMappingsImport.Values != null && m_classMappingsImport.Values.Count() > 0)
                {
                    return m_classMappingsImport.Values.ToArray();
                }

                return null;
            }
            set 
            {
                foreach (ClassMapping cm in value)
                {
                    if(!m_classMappingsImport.ContainsKey(cm.ExternalName))
                    {
                        m_classMappingsImport.Add(cm.ExternalName, cm);
                    }
                }
            }
        }

        /// <summary>
        /// filterName must match the key of the chosen table, which is the XML tag for import and
        /// the metaclass name for export; an unknown direction flag returns false.
        /// </summary>
        public bool TryGetClassMapping(string filterName, string flagImportExport, out ClassMapping classMap)
        {
            classMap = null;

            if (flagImportExport.Equals(XMLConverter.DirectionImport))
            {
                return m_classMappingsImport.TryGetValue(filterName, out classMap);
            }

            if (flagImportExport.Equals(XMLConverter.DirectionExport))
            {
                return m_classMappingsExport.TryGetValue(filterName, out classMap);
            }

            return false;
        }

        /// <summary>
        /// Follows the same null-when-empty and merge rules as ClassMappingsImport, keyed by
        /// InternalName, so two export mappings for one metaclass keep only the first.
        /// </summary>
        public ClassMapping[] ClassMappingsExport
        {
            get 
            {
                if (m_classMappingsExport.Values.Count() > 0)
                {
                    return m_classMappingsExport.Values.ToArray();
                }
                return null;
            }
            set
            {
                foreach (ClassMapping cm in value)
                {
                    if (!m_classMappingsExport.ContainsKey(cm.InternalName))
                    {
                        m_classMappingsExport.Add(cm.InternalName, cm);
                    }
                }
            }
        }
    }
    /// <summary>
    /// These defaults apply whenever the Import or Export element lacks the attribute; only "1" in
    /// the file sets a flag to true.
    /// </summary>
    public class MappingConfiguration
    {
        public bool EvaluateUTS = false;
        public bool EvaluateReferences = true;
        public bool EvaluateRelations = true;
        public string DataEnvelope = XMLConstants.XMLDataEnvelope;
    }

    public class ObjectMapping : XMLPropertyMapping
    {
        public ObjectMapping()
        { 
            
        }

        
    }

    public class PropertyMapping : XMLPropertyMapping
    {
        public string Value;

        /// <summary>
        /// -1 marks that no Index attribute was given, while an unparseable attribute yields 0.
        /// </summary>
        public int Index = -1;

        /// <summary>
        /// Flag if Property will be validated while import
        /// </summary>
        public bool Validate = true;

        public PropertyMapping()
        { 
        
        }

    }

    public class ReferenceMapping : XMLLinkMapping
    {
        public ReferenceMapping() 
        { 
        }
    }

    public class RelationMapping : XMLLinkMapping
    {
        /// <summary>
        /// Properties carried on the relation itself, taken from a nested Property element; null
        /// when none was given.
        /// </summary>
        List<PropertyMapping> m_propertyMappings;


        /// <summary>
        /// Specifies if the relation is in reverse direction
        /// </summary>
        public bool Reverse = false;

        public PropertyMapping[] PropertyMappings
        {
            get 
            {
                if (m_propertyMappings != null)
                {
                    return m_propertyMappings.ToArray();
                }
                else
                {
                    return null;
                }
            }
            set { m_propertyMappings = value.ToList(); }
        }

        public RelationMapping()
        {
        }
    }

    public abstract class XMLLinkMapping : XMLPropertyMapping
    {
        /// <summary>
        /// XML tag of the class at the other end; XMLConverter compares it with the parent
        /// ClassMapping's ExternalName.
        /// </summary>
        public string TargetType;

        protected XMLLinkMapping()
        { 
        }
    }

    /// <summary>
    /// Base of all mapping entries: ExternalName is the XML-side name, a tag or attribute, and
    /// InternalName the UBIK-side name.
    /// </summary>
    public abstract class XMLPropertyMapping
    {
        public string ExternalName { get; set; }

        public string InternalName { get; set; }

        protected XMLPropertyMapping()
        { 
           
        }
    }
}
