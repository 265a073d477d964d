using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Reflection;

using UBIK.Kernel;
using UBIK.Content;
using UBIK.Content.ACM;
using UBIK.Interface.Module.XML.Tools;

namespace UBIK.Interface.Module.XML
{
    /// <summary>
    /// Builds an XML document from UBIK content following the export mapping. It starts from one
    /// object given by GUID and from the root objects of a named view.
    /// </summary>
    public class XMLDataExport
    {
        #region Properties

        protected UBIKEnvironment UBIKEnvironment { get; set; }
        protected XMLConverter xmlConverter;
        protected XmlDocument xmlExportDoc;
        protected String interfaceDirection;
        protected string dataViewName;
        protected string dataObjectGuid;

        protected DataFactory dataFactory;
        #endregion

        public XMLDataExport(DataFactory dataFactory)
        {
            this.dataFactory = dataFactory;
            UBIKEnvironment = dataFactory.UbikEnvironment;
        }

        #region Log

        String logFileFullPath;
        bool logEnabled = false;

        /// <summary>
        /// Activate Target logger.
        /// </summary>
        public void EnableLog(String logFile)
        {
            // Writes an empty info entry at once. LogManager never creates the file, so it must
            // already exist for anything to be written.
            logEnabled = true;
            logFileFullPath = logFile;
            WriteLog(LogCategory.cInfoCategory, MethodBase.GetCurrentMethod(), "");
        }
        /// <summary>
        /// Writes a Log Entry in File especified on LogFilePath.
        /// The entry is written based on LogCategory and LogLevel attributes.
        /// </summary>
        /// <param name="logCat">Log Category</param>
        /// <param name="callMethod">Calling Method</param>
        /// <param name="logMessage">Log Message</param>
        private void WriteLog(LogCategory logCat, MethodBase callMethod, String logMessage)
        {
            if (logEnabled)
            {
                // Entries are filtered against lError regardless of any configured log level, so
                // info entries appear only if cInfoCategory passes at that level.
                LogManager.WriteLog(logCat, System.DateTime.Now, callMethod, logMessage, logFileFullPath, LogLevel.lError);
            }
        }

        #endregion

        #region Aux Methods

        private String PrepareLogMessage(XmlElement xmlItem, ClassMapping classMap)
        {
            // Example: identifiers A="1" and B="2" give "XML: Tag(A=1,B=2)". If no identifier
            // attribute is present, the Substring removes the "(" instead of a comma.
            String logMessage = "XML: " + classMap.ExternalName + "(";
            foreach (IdentifierMapping identifier in classMap.IdentifierMappings)
            {
                if (xmlItem.HasAttribute(identifier.ExternalName))
                {
                    logMessage += identifier.ExternalName + "=" + xmlItem.GetAttribute(identifier.ExternalName) + ","; 
                }
            }
            return logMessage.Substring(0, logMessage.Length - 1) + ")";
        }

        private string PrepareLogMessage(RelationalObject ubikObject)
        {
            return "UBIK: " + ubikObject.MetaClass.Name + "(UID=" + ubikObject.ID + ")";
        }

        #endregion

        #region Abstract Methods

        public void ExportToXML(String dataViewName, String dataObjectGuid, XmlDocument xmlExportDoc, XMLConverter xmlConverter)
        {
            this.dataViewName = dataViewName;
            this.dataObjectGuid = dataObjectGuid;
            this.xmlExportDoc = xmlExportDoc;
            this.xmlConverter = xmlConverter;
            
            interfaceDirection = XMLConverter.DirectionExport;

            // The envelope becomes the document element. XmlDocument allows only one, so the
            // document passed in must not already have a root.
            XmlNode ubikRoot = xmlExportDoc.CreateElement(xmlConverter.ExportConfiguration.DataEnvelope);
            xmlExportDoc.AppendChild(ubikRoot);

            Guid ubikObjectGuid;
            ContentClass rootElement = null;
            // An unparsable GUID skips this step silently. An object that is also reached through
            // the view is written twice.
            if (Guid.TryParse(dataObjectGuid, out ubikObjectGuid))
            {
                rootElement = UBIKEnvironment.UBIKDataFactory().ContentObject(ubikObjectGuid);
                ProcessUBIKContent(rootElement, null, ubikRoot);
            }

            //Cross-check by view and write xml if needed
            UBIKClassList<RelationalObject> ubikCLsView = UBIKEnvironment.GetSystemMetaClass(SystemObjects.View).AllInstances(dataViewName);
            // Only the first view with this name is used. Without a view, only the GUID object is
            // exported.
            if (ubikCLsView.Count > 0)
            {
                View dataView = (View)ubikCLsView[0];
                foreach (ContentClass rootObject in dataView.RootObjects())
                {
                    ProcessViewContent(dataView, rootObject, null, ubikRoot);
                }
            }
        }

        public virtual void ProcessViewContent(View dataView, ContentClass ubikContent, ContentClass parentObject, XmlNode parentNode)
        {
            // objNode is non-null exactly when the class is mapped, which is the only case in
            // which children are processed below.
            XmlNode objNode = ProcessUBIKContent(ubikContent, parentObject, parentNode);

            //Get ClassMapping using the external name of the class on the xmlMap
            ClassMapping classMapping = xmlConverter.GetXMLClassMapping(ubikContent.MetaClass, interfaceDirection);
            //IF UBIKClass is on the xmlMap
            if (classMapping != null)
            {
                ObjectMapping mappedObj;
                Dictionary<string, ObjectMapping> mappedDic = null;
                if(classMapping.ObjectMappings != null && classMapping.ObjectMappings.Count() > 0)
                {
                    // Keys are the internal names of the mapped child classes. ToDictionary throws
                    // if two entries resolve to the same name.
                    mappedDic = classMapping.ObjectMappings.ToDictionary(
                        k => xmlConverter.GetXMLClassMapping(k.ExternalName, interfaceDirection).InternalName);
                }
                
                //Get all child endpoint and process them if the XML Map allows it
                if (classMapping.ObjectMappings == null || mappedDic != null)
                {

                    UBIKList<ContentClass> ubikCls = dataView.Children(ubikContent);
                    foreach (ContentClass cls in ubikCls)
                    {
                        if ((mappedDic != null && mappedDic.TryGetValue(cls.MetaClass.Name, out mappedObj)) || classMapping.ObjectMappings == null)
                        {
                            ProcessViewContent(dataView, cls, ubikContent, objNode);
                        }
                    }

                }
            }
        }

        public virtual XmlNode ProcessUBIKContent(ContentClass exportObject, ContentClass parentObject, XmlNode parentNode)
        {
            return WriteContentObjectToXML(exportObject, parentObject, parentNode);
        }
        #endregion

        #region Virtual Methods

        /// <summary>
        /// Write an UBIK Object on an XML Node based on the XMLMap
        /// </summary>
        /// <param name="exportObject">UBIK Object to write on XML</param>
        /// <param name="parentObject">Parent of the UBIK Object</param>
        /// <param name="parentNode">XML Node receiving the UBIK Object node</param>
        public virtual XmlNode WriteContentObjectToXML(ContentClass exportObject, ContentClass parentObject, XmlNode parentNode)
        {
            WriteLog(LogCategory.cInfoCategory, MethodBase.GetCurrentMethod(), PrepareLogMessage(exportObject));

            //Get ClassMapping using the external name of the class on the xmlMap
            ClassMapping classMapping = xmlConverter.GetXMLClassMapping(exportObject.MetaClass, interfaceDirection);
            //IF UBIKClass is on the xmlMap
            if (classMapping != null)
            {
                // The element is attached to the parent only at the end, after its identifiers,
                // properties and links have been added.
                XmlNode objNode = xmlExportDoc.CreateElement(classMapping.ExternalName);

                //Add Identification to UBIK Object
                AddIdentifiers(exportObject, classMapping.IdentifierMappings, objNode);

                //Add Properties to UBIK Node
                WritePropertiesToXML(exportObject, classMapping.PropertyMappings, objNode);

                //UTS of last operation on the property
                if (xmlConverter.ExportConfiguration.EvaluateUTS)
                {
                    // Written as an OLE Automation date using the current culture. For example,
                    // 1900-01-01 12:00 becomes "2.5", or "2,5" in cultures that use a decimal
                    // comma.
                    AddAttribute("UTS", exportObject.UpdateTimeStamp.ToOADate().ToString(), objNode);
                }

                //Add Links to references tag
                if (xmlConverter.ExportConfiguration.EvaluateReferences)
                {
                    // Plain mappings get no parent, so nothing is filtered. Hierarchy mappings
                    // skip links back to the parent, which already encloses this node in the XML.
                    AddReferenceNodes(exportObject, null, classMapping.ReferenceMappings, objNode);
                    AddReferenceNodes(exportObject, parentObject, classMapping.ReferenceMappingsHierarchy, objNode);
                }

                //Add Links to relations tag
                if (xmlConverter.ExportConfiguration.EvaluateRelations)
                {
                    AddRelationNodes(exportObject, null, classMapping.RelationMappings, objNode);
                    AddRelationNodes(exportObject, parentObject, classMapping.RelationMappingsHierarchy, objNode);
                }

                parentNode.AppendChild(objNode);
                return objNode;
            }
            return null;
        }

        /// <summary>
        /// Write Properties on an XML node based on the UBIK object
        /// </summary>
        /// <param name="exportObject">UBIK Object</param>
        /// <param name="propMaps">UBIK Object Property Maps</param>
        /// <param name="objNode">XML node fot UBIK object</param>
        public virtual void WritePropertiesToXML(ContentClass exportObject, PropertyMapping[] propMaps, XmlNode objNode)
        {
            AddProperties(exportObject, propMaps, objNode);
        }

        /// <summary>
        /// Write a XML Property item
        /// </summary>
        /// <param name="elemName">Property Name</param>
        /// <param name="innerText">Property Value</param>
        /// <param name="objNode">XML node fot UBIK object</param>
        public virtual void WritePropertyToXML(String elemName, String innerText, XmlNode objNode)
        {
            AddElement(elemName, innerText, objNode);
        }
        #endregion

        #region Aux Methods

        #region References
        /// <summary>
        /// Process and evaluate an UBIK Object reference and create reference tags
        /// </summary>
        /// <param name="ubikContent">Reference Owner</param>
        /// <param name="parentObject">Reference owner Parent</param>
        /// <param name="referenceMappings">Reference mapped to an XML tag</param>
        /// <param name="objNode">XML node for the Reference Owner</param>
        private void AddReferenceNodes(ContentClass ubikContent, ContentClass parentObject, ReferenceMapping[] referenceMappings, XmlNode objNode)
        {
            if (referenceMappings != null)
            {
                BaseProperty seekerProp;
                foreach (ReferenceMapping refMap in referenceMappings)
                {
                    if (ubikContent.TryGetProperty(refMap.InternalName, out seekerProp))
                    {
                        ContentClass refObj = null;
                        // The return value is ignored. A null refObj simply produces no link.
                        ubikContent.TryGetValue<ContentClass>(refMap.InternalName, out refObj);
                        if (refObj != null)
                        {
                            if (parentObject != null)
                            {
                                // Objects are compared by ID, not by reference.
                                if (!parentObject.ID.Equals(refObj.ID))
                                {
                                    AddLinkNode(refObj, refMap, objNode);
                                }
                            }
                            else
                            {
                                AddLinkNode(refObj, refMap, objNode);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Relations
        /// <summary>
        /// Process and evaluate an UBIK Object relation and create relation tags
        /// </summary>
        /// <param name="ubikContent">Relation Owner</param>
        /// <param name="parentObject">Relation owner Parent</param>
        /// <param name="relationMappings">Relation mapped to an XML tag</param>
        /// <param name="objNode">XML node for the Relation Owner</param>
        private void AddRelationNodes(ContentClass ubikContent, ContentClass parentObject, RelationMapping[] relationMappings, XmlNode objNode)
        {
            if (relationMappings != null)
            {
                foreach (RelationMapping relMap in relationMappings)
                {
                    UBIKClassList<RelationalObject> ubikCLs = ubikContent.RelatesFrom(relMap.InternalName);
                    if (ubikCLs != null)
                    {
                        foreach (ContentClass relObj in ubikCLs)
                        {
                            if (parentObject != null)
                            {
                                if (!parentObject.ID.Equals(relObj.ID))
                                {
                                    AddRelationNode(ubikContent, relObj, relMap, objNode);
                                }
                            }
                            else
                            {
                                AddRelationNode(ubikContent, relObj, relMap, objNode);
                            }
                        }
                    }
                }
            }
        }

        private XmlNode AddRelationNode(ContentClass ubikContent, ContentClass relObj, RelationMapping relMap, XmlNode objNode)
        {
            XmlNode relNode = AddLinkNode(relObj, relMap, objNode);
            if (relNode == null)
            {
                return null;
            }
            if (relMap.PropertyMappings != null)
            {
                object val;
                foreach (PropertyMapping propMap in relMap.PropertyMappings)
                {
                    // Reads the data stored on the relation between relObj and ubikContent.
                    RelationData relData = relObj.GetRelationDataObject(relMap.InternalName, ubikContent);
                    if (relData != null && relData.TryGetValue<object>(propMap.InternalName, out val) && val != null)
                    {
                        // Doubles are written with the invariant culture, so 2.5 is always "2.5".
                        // Other values use their own ToString.
                        AddElement(propMap.ExternalName, val is double ? ((double)val).ToString(CultureInfo.InvariantCulture) : val.ToString(), relNode);
                    }
                }
            }
            objNode.AppendChild(relNode);
            return relNode;
        }
        #endregion

        #region Primitives
        /// <summary>
        /// Create a link tag for references and relations
        /// </summary>
        /// <param name="linkObject">Target object to link</param>
        /// <param name="propMap">Reference/Relation mapping</param>
        /// <param name="objNode">XML node of the reference/relation owner</param>
        private XmlNode AddLinkNode(ContentClass linkObject, XMLLinkMapping propMap, XmlNode objNode)
        {
            XmlNode retObj = null;
            // TargetType is used as an external XML name. If no class mapping matches, no link
            // element is written and null is returned.
            ClassMapping classMapping = xmlConverter.GetXMLClassMapping(propMap.TargetType, interfaceDirection);
            if (classMapping != null)
            {
                retObj = objNode.OwnerDocument.CreateElement(propMap.ExternalName);
                AddIdentifiers(linkObject, classMapping.IdentifierMappings, retObj);
                objNode.AppendChild(retObj);
            }
            return retObj;
        }

        private void AddIdentifiers(ContentClass ubikContent, IdentifierMapping[] identMaps, XmlNode objNode)
        {
            if (identMaps != null)
            {
                String data;
                foreach (IdentifierMapping identMap in identMaps)
                {
                    if (identMap.UsesGuid)
                    {
                        // A GUID identifier takes the object ID. Other identifiers are read with
                        // index -1, and a failed read writes an empty attribute, so the attribute
                        // is always present.
                        data = ubikContent.ID;
                    }
                    else if (!dataFactory.GetPropertyValueAsString(ubikContent, identMap.InternalName, -1, out data))
                    {
                        data = "";
                    }
                    AddAttribute(identMap.ExternalName, data, objNode);
                }
            }
        }

        private void AddProperties(ContentClass ubikContent, PropertyMapping[] propMaps, XmlNode objNode)
        {
            if (propMaps != null)
            {
                String data;
                foreach (PropertyMapping pMap in propMaps)
                {
                    // A fixed Value in the mapping overrides the object's data. Otherwise Validate
                    // selects the checked getter or the forced one, and the property is left out
                    // when the getter returns false.
                    if (pMap.Value == null)
                    {
                        if (pMap.Validate)
                        {
                            if (dataFactory.GetPropertyValueAsString(ubikContent, pMap.InternalName, pMap.Index, out data))
                            {
                                WritePropertyToXML(pMap.ExternalName, data, objNode);
                            }
                        }
                        else
                        {
                            if (dataFactory.ForceGetPropertyValueAsString(ubikContent, pMap.InternalName, pMap.Index, out data))
                            {
                                WritePropertyToXML(pMap.ExternalName, data, objNode);
                            }
                        }
                    }
                    else
                    {
                        WritePropertyToXML(pMap.ExternalName, pMap.Value, objNode);
                    }
                }
            }
        }

        /// <summary>
        /// Set new XmlAttribute on XmlNode
        /// </summary>
        /// <param name="attrName">New attribute Name</param>
        /// <param name="attrValue">New attribute Value</param>
        /// <param name="objNode">Node source to write attribute</param>
        /// <returns>Attribute added</returns>
        protected XmlAttribute AddAttribute(String attrName, String attrValue, XmlNode objNode)
        {
            XmlAttribute attr = objNode.OwnerDocument.CreateAttribute(attrName);
            attr.Value = attrValue;
            // If an attribute with the same name already exists, Append replaces it, so the later
            // value wins. For example, the UTS attribute overwrites an identifier named "UTS".
            objNode.Attributes.Append(attr);
            return attr;
        }

        /// <summary>
        /// Set new XmlElement on XmlNode
        /// </summary>
        /// <param name="elemName">New element name</param>
        /// <param name="innerText">New element value</param>
        /// <param name="objNode">Node source to write element</param>
        /// <returns>Element added</returns>
        protected XmlNode AddElement(String elemName, String innerText, XmlNode objNode)
        {
            XmlNode elem = objNode.OwnerDocument.CreateElement(elemName);
            // InnerText escapes markup characters, so property values cannot inject elements.
            elem.InnerText = innerText;
            objNode.AppendChild(elem);
            return elem;
        }
        #endregion

        #endregion
    }
}
