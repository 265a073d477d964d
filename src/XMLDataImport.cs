/*
 * Reads an XML file and writes its data into the UBIK environment, using an XMLConverter mapping
 * to turn XML elements into UBIK objects. ImportFromXML loads the file and takes each element
 * under the configured data envelope. ProcessXMLData then works through them recursively. For each
 * element, ProcessXMLNode finds the meta class, UpdateOrCreateContentObject finds or creates the
 * object, and UpdateDataOnObject copies properties, references and relations. ImportFromXML must
 * run before the other methods, because it sets the shared xmlConverter and interfaceDirection
 * fields they read. Logging stays off unless EnableLog is called.
 */
using System;
using System.Linq;
using System.Xml;
using System.Reflection;

using UBIK.Kernel;
using UBIK.Content;
using UBIK.Content.ACM;
using UBIK.Interface.Module.XML.Tools;

namespace UBIK.Interface.Module.XML
{
    public class XMLDataImport
    {
        #region Properties
        protected UBIKEnvironment UbikEnvironment { get; set; }

        protected String dataFileName;
        protected XMLConverter xmlConverter;
        protected DataFactory dataFactory;
        public DataFactory DataFactory
        {
            get
            {
                return dataFactory;
            }
        }
        #endregion

        /// <summary>
        /// The environment is read from the factory here, so passing a null factory throws a
        /// NullReferenceException at construction.
        /// </summary>
        public XMLDataImport(DataFactory dataFactory)
        {
            this.dataFactory = dataFactory;
            UbikEnvironment = dataFactory.UbikEnvironment;
        }

        /// <summary>
        /// Set to the import direction by ImportFromXML and passed to converter lookups; several
        /// link lookups below pass XMLConverter.DirectionImport directly instead.
        /// </summary>
        protected String interfaceDirection;

        #region Log

        bool logEnabled = false;
        /// <summary>
        /// Handed to LogManager as it is on every entry; this class never inspects it.
        /// </summary>
        object logClient;

        /// <summary>
        /// Activate Target logger.
        /// </summary>
        public void EnableLog(object logger)
        {
            // The flag is set before the first WriteLog call so that the activation entry itself
            // is written.
            logEnabled = true;
            logClient = logger;
            WriteLog(LogCategory.cInfoCategory, MethodBase.GetCurrentMethod(), "");
        }
        /// <summary>
        /// Writes a Log Entry in Trace Log Listener.
        /// The entry is written based on LogCategory and LogLevel attributes.
        /// </summary>
        /// <param name="logCat">Log Category</param>
        /// <param name="callMethod">Calling Method</param>
        /// <param name="logMessage">Log Message</param>
        private void WriteLog(LogCategory logCat, MethodBase callMethod, String logMessage)
        {
            // All logging goes through this check, so call sites can log without testing whether
            // logging is on.
            if (logEnabled)
            {
                LogManager.WriteLog(logClient, logCat, System.DateTime.Now, callMethod, logMessage);
            }
        }

        #endregion

        #region Aux Methods

        /// <summary>
        /// Builds the element's class name followed by its identifier attributes, then swaps the
        /// final character for ")". For example, ExternalName "Pump" with attribute Tag="P1" builds
        /// "XML: Pump(Tag=P1," and returns "XML: Pump(Tag=P1)".
        /// </summary>
        private String PrepareLogMessage(XmlElement xmlItem, ClassMapping classMap)
        {
            String logMessage = "XML: " + classMap.ExternalName + "(";
            if (classMap.IdentifierMappings != null)
            {
                foreach (IdentifierMapping identifier in classMap.IdentifierMappings)
                {
                    if (xmlItem.HasAttribute(identifier.ExternalName))
                    {
                        logMessage += identifier.ExternalName + "=" + xmlItem.GetAttribute(identifier.ExternalName) + ",";
                    }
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

        /// <summary>
        /// Processes XML file and import its data to the Ubik environment
        /// </summary>
        /// <param name="dataFileName">Path to XML file</param>
        /// <param name="xmlConverter">XML mapping converter</param>
        public void ImportFromXML(String dataFileName, XMLConverter xmlConverter)
        {
            // These fields are shared with every method below, so a later import replaces the
            // converter used by the methods that follow.
            this.dataFileName = dataFileName;
            this.xmlConverter = xmlConverter;

            interfaceDirection = XMLConverter.DirectionImport;
            XmlDocument xmlInDoc = new XmlDocument();
            // A file that cannot be loaded or parsed is logged and rethrown unchanged, so nothing
            // is imported and the caller sees the original exception.
            try
            {
                xmlInDoc.Load(dataFileName);
            }
            catch (Exception e)
            {
                WriteLog(LogCategory.cErrorCategory, MethodBase.GetCurrentMethod(), e.Message);
                throw;
            }
            // Only top-level nodes named like the configured envelope are processed; other
            // top-level nodes, such as the declaration or comments, are ignored.
            foreach (XmlNode node in xmlInDoc.ChildNodes)
            {
                if (node.Name.Equals(xmlConverter.ImportConfiguration.DataEnvelope))
                {
                    // OfType skips the envelope's text and comment children, so the cast to
                    // XmlElement in ProcessXMLData always holds.
                    foreach (XmlElement elem in node.ChildNodes.OfType<XmlElement>())
                    {
                        ProcessXMLData(elem, "/" + xmlConverter.ImportConfiguration.DataEnvelope + "/" + elem.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Processes an element and then, for each ObjectMapping of its class, recurses into the
        /// child elements with that mapping's external name. Because ProcessXMLNode saves the
        /// parent before this loop, the parent already exists in UBIK when its children look up
        /// their ancestors. A null mapping, meaning the element is not mapped, stops descent into
        /// that branch.
        /// </summary>
        protected void ProcessXMLData(XmlElement xmlElem, String xmlXPath)
        {
            ClassMapping parentMap = ProcessXMLNode(xmlElem, xmlXPath);
            if (parentMap != null)
            {
                if (parentMap.ObjectMappings != null)
                {
                    foreach (ObjectMapping objMap in parentMap.ObjectMappings)
                    {
                        // The external name is used as a relative XPath, so only matching direct
                        // children are selected.
                        foreach (XmlElement newItem in xmlElem.SelectNodes(objMap.ExternalName))
                        {
                            // The recursive call passes only the mapping's external name as the
                            // path, not the full path from the envelope.
                            ProcessXMLData(newItem, objMap.ExternalName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks up from the item's parent until it reaches an element named linkTagName or the
        /// envelope, then resolves that ancestor to a UBIK object. For example, for Pump under
        /// /Env/Plant/Unit with linkTagName "Plant", the walk checks Unit and then Plant, and finds
        /// it. If the envelope is reached first, the method returns null.
        /// </summary>
        protected virtual RelationalObject GetLinkObjectFromXMLHierarchy(XmlElement xmlItem, String interfaceDirection, String linkTagName)
        {
            RelationalObject linkObj = null;
            Boolean found = xmlItem.ParentNode.Name == linkTagName;
            XmlElement parEl = (XmlElement)xmlItem.ParentNode;
            while (!found && parEl.Name != xmlConverter.ImportConfiguration.DataEnvelope)
            {
                parEl = (XmlElement)parEl.ParentNode;
                found = parEl.Name == linkTagName;
            }
            if (found)
            {
                // Passing null for the meta class and the mapping leaves the converter to resolve
                // the ancestor from the element alone.
                linkObj = xmlConverter.GetContentObject(parEl, interfaceDirection, null, null);
            }
            return linkObj;
        }

        /// <summary>
        /// Resolves the object a link element points to by looking up the target type's class
        /// mapping and matching the element against it; the import direction is always used,
        /// whatever direction is passed in.
        /// </summary>
        protected virtual RelationalObject GetLinkObjectFromXMLLink(XmlNode elemNode, String interfaceDirection, String linkTagName)
        {
            ClassMapping targetMap = xmlConverter.GetXMLClassMapping(linkTagName, XMLConverter.DirectionImport);
            return xmlConverter.GetContentObject((XmlElement)elemNode, XMLConverter.DirectionImport, null, targetMap);
        }

        /// <summary>
        /// Copies values from child elements of the link element into the relation data object that
        /// joins the two objects. Properties without a matching child element, or missing from the
        /// relation data, are left unchanged. If the mapping has no property mappings, nothing
        /// happens.
        /// </summary>
        private void UpdateRelationData(RelationalObject ubikContent, RelationalObject ubikLinkObject, XmlElement xmlItem, RelationMapping relMap, String xmlXPath)
        {
            if (relMap.PropertyMappings != null && relMap.PropertyMappings.Count() > 0)
            {
                RelationData relData = ubikLinkObject.GetRelationDataObject(relMap.InternalName, ubikContent);
                if (relData != null)
                {
                    foreach (PropertyMapping relPropMap in relMap.PropertyMappings)
                    {
                        XmlNode relProp = xmlItem.SelectSingleNode(relPropMap.ExternalName);
                        if (relProp != null)
                        {
                            String data = relProp.InnerText;
                            BaseProperty seekerBaseProp;
                            if (relData.TryGetProperty(relPropMap.InternalName, out seekerBaseProp))
                            {
                                dataFactory.SetPropertyValue(relData, seekerBaseProp, data, -1);
                            }
                        }
                    }
                    // Saves only unsaved relation data, so an unchanged record is not written
                    // again.
                    if (!relData.IsSaved())
                    {
                        relData.ShallowSave();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the class mapping even when the object could not be created or updated, so
        /// ProcessXMLData still descends into the element's children; a null return means the
        /// element's class is not mapped.
        /// </summary>
        protected virtual ClassMapping ProcessXMLNode(XmlElement xmlItem, String xPath)
        {
            ClassMapping retVal;
            MetaClass metaClass;
            if (xmlConverter.GetUBIKMetaClass(xmlItem, interfaceDirection, out metaClass, out retVal))
            {
                RelationalObject ubikObject = UpdateOrCreateContentObject(xmlItem, metaClass, retVal, xPath);
                if (ubikObject != null && xmlConverter.ImportConfiguration.EvaluateReferences && retVal.ReferenceMappingsHierarchy != null && retVal.ReferenceMappingsHierarchy.Count() > 0)
                {
                    foreach (ReferenceMapping refMap in retVal.ReferenceMappingsHierarchy)
                    {
                        // refObj is null when no ancestor with the target type's tag exists, and
                        // it is passed on to UpdateOrCreateReference in that case too.
                        RelationalObject refObj = GetLinkObjectFromXMLHierarchy(xmlItem, interfaceDirection, refMap.TargetType);
                        dataFactory.UpdateOrCreateReference(ubikObject, refObj, refMap.InternalName);
                    }

                }
                if (ubikObject != null && xmlConverter.ImportConfiguration.EvaluateRelations && retVal.RelationMappingsHierarchy != null && retVal.RelationMappingsHierarchy.Count() > 0)
                {
                    foreach (RelationMapping relMap in retVal.RelationMappingsHierarchy)
                    {
                        RelationalObject relObj = GetLinkObjectFromXMLHierarchy(xmlItem, interfaceDirection, relMap.TargetType);
                        // Unlike references, a hierarchy relation is skipped when no matching
                        // ancestor is found.
                        if (relObj != null)
                        {
                            dataFactory.UpdateOrCreateRelation(ubikObject, relObj, relMap.InternalName, relMap.Reverse);
                            // Relation data for a hierarchy relation comes from a child element
                            // named by the relation's external name, if one is present.
                            XmlNode relObjNode = xmlItem.SelectSingleNode(relMap.ExternalName);
                            if (relObjNode != null)
                            {
                                UpdateRelationData(ubikObject, relObj, (XmlElement)relObjNode, relMap, xPath + "/" + relMap.ExternalName);
                            }
                        }
                    }
                }
                // The object is saved once, after its properties, references and relations have
                // all been set.
                if (ubikObject != null && !ubikObject.IsSaved())
                {
                    ubikObject.ShallowSave();
                }
                return retVal;
            }
            return null;
        }

        /// <summary>
        /// Update on Ubik an object from its XML data
        /// </summary>
        /// <param name="ubikObject">Data owner</param>
        /// <param name="data">XML node containing the data</param>
        /// <param name="classMap">XML class mapping</param>
        /// <param name="xmlXPath"></param>
        /// <returns></returns>
        protected virtual bool UpdateDataOnObject(RelationalObject ubikObject, XmlElement data, ClassMapping classMap, String xmlXPath)
        {
            WriteLog(LogCategory.cInfoCategory, MethodBase.GetCurrentMethod(), PrepareLogMessage(ubikObject));

            // Returns false when either argument is null, which makes UpdateOrCreateContentObject
            // return null.
            if (ubikObject != null && data != null)
            {
                XmlNode dataProp;
                if (classMap.PropertyMappings != null)
                {
                    foreach (PropertyMapping propMap in classMap.PropertyMappings)
                    {
                        // setSucceded stays false unless a set is attempted and succeeds; only
                        // then are the log entry and validation stamp applied.
                        Boolean setSucceded = false;
                        dataProp = data.SelectSingleNode(propMap.ExternalName);
                        String valueToSet = "";
                        BaseProperty seekerBaseProp;
                        if (dataProp != null)
                        {
                            if (ubikObject.TryGetProperty(propMap.InternalName, out seekerBaseProp))
                            {
                                valueToSet = dataProp.InnerText;
                                // A fixed Value in the mapping overrides the XML text; for
                                // example, Value "A" with <Status>B</Status> sets "A".
                                if (propMap.Value != null)
                                    valueToSet = propMap.Value;
                                setSucceded = dataFactory.SetPropertyValue(ubikObject, seekerBaseProp, valueToSet, propMap.Index);
                            }
                        }
                        else
                        {
                            if (ubikObject.TryGetProperty(propMap.InternalName, out seekerBaseProp))
                            {
                                // When the XML has no element for the property, only a fixed
                                // mapping Value is written; otherwise the property keeps its
                                // current value.
                                if (propMap.Value != null)
                                {
                                    valueToSet = propMap.Value;
                                    setSucceded = dataFactory.SetPropertyValue(ubikObject, seekerBaseProp, valueToSet, propMap.Index);
                                }
                            }
                        }

                        if (setSucceded)
                        {
                            WriteLog(LogCategory.cInfoDeepCategory, MethodBase.GetCurrentMethod(), String.Format("Set property {0}={1}", seekerBaseProp.Name, valueToSet));
                        }

                        if (setSucceded && propMap.Validate)
                        {
                            // Validation is stamped only after a successful set, with no login
                            // attached.
                            seekerBaseProp.StampValidation((Login)null);
                            WriteLog(LogCategory.cInfoDeepCategory, MethodBase.GetCurrentMethod(), String.Format("Validated property {0}", seekerBaseProp.Name));
                        }
                    }
                }
                if (xmlConverter.ImportConfiguration.EvaluateReferences && classMap.ReferenceMappings != null)
                {
                    //GRANTING THAT THE FINAL OBJECT IS ON UBIK BASE
                    foreach (ReferenceMapping refMap in classMap.ReferenceMappings)
                    {
                        RelationalObject linkObject = null;
                        // Only references whose link element is present are touched; linkObject
                        // may still be null when no target is found.
                        dataProp = data.SelectSingleNode(refMap.ExternalName);
                        if (dataProp != null)
                        {
                            linkObject = GetLinkObjectFromXMLLink(dataProp, XMLConverter.DirectionImport, refMap.TargetType);

                            if (dataFactory.UpdateOrCreateReference(ubikObject, linkObject, refMap.InternalName))
                            {
                                WriteLog(LogCategory.cInfoDeepCategory, MethodBase.GetCurrentMethod(), String.Format("Updated/Created reference {0}={1}", refMap.InternalName, linkObject.ID));
                            }
                        }
                    }
                }
                if (xmlConverter.ImportConfiguration.EvaluateRelations && classMap.RelationMappings != null)
                {
                    //GRANTING THAT THE FINAL OBJECT IS ON UBIK BASE
                    foreach (RelationMapping relMap in classMap.RelationMappings)
                    {
                        RelationalObject linkObject = null;
                        dataProp = data.SelectSingleNode(relMap.ExternalName);
                        if (dataProp != null)
                        {
                            linkObject = GetLinkObjectFromXMLLink(dataProp, XMLConverter.DirectionImport, relMap.TargetType);

                            // A relation needs a resolved target object; its relation data is then
                            // read from the same link element.
                            if (linkObject != null)
                            {
                                if (dataFactory.UpdateOrCreateRelation(ubikObject, linkObject, relMap.InternalName, relMap.Reverse))
                                {
                                    WriteLog(LogCategory.cInfoDeepCategory, MethodBase.GetCurrentMethod(), String.Format("Updated/Created relation {0}({1},{2},{3})", relMap.InternalName, linkObject.ID, ubikObject.ID, relMap.Reverse.ToString()));
                                }
                                UpdateRelationData(ubikObject, linkObject, (XmlElement)dataProp, relMap, xmlXPath + "/" + relMap.ExternalName);
                            }
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the existing object by its identifier attributes or, if none is found, creates a
        /// new instance and copies the non-GUID identifiers into its key properties. A mapping with
        /// no identifiers creates nothing and returns null. The object is not saved here;
        /// ProcessXMLNode does that.
        /// </summary>
        protected virtual RelationalObject UpdateOrCreateContentObject(XmlElement data, MetaClass mClass, ClassMapping classMap, String xmlXPath)
        {
            WriteLog(LogCategory.cInfoCategory, MethodBase.GetCurrentMethod(), PrepareLogMessage(data, classMap));

            if (mClass != null && data != null)
            {
                try
                {
                    BaseClass ubikObject = null;
                    if (classMap.IdentifierMappings != null && classMap.IdentifierMappings.Count() > 0)
                    {
                        ubikObject = xmlConverter.GetContentObject(data, XMLConverter.DirectionImport, mClass, classMap);
                        if (ubikObject == null)
                        {
                            WriteLog(LogCategory.cInfoDeepCategory, MethodBase.GetCurrentMethod(), PrepareLogMessage(data, classMap));

                            ubikObject = mClass.CreateNewInstance(null, true);
                            if (ubikObject != null)
                            {
                                foreach (IdentifierMapping idMapping in classMap.IdentifierMappings)
                                {
                                    // GUID identifiers are not copied, so the new instance keeps
                                    // the ID it was created with.
                                    if (!idMapping.UsesGuid)
                                    {
                                        String newIDValue = "";
                                        // A missing identifier attribute leaves that key property
                                        // unset on the new object.
                                        if (data.HasAttribute(idMapping.ExternalName))
                                        {
                                            newIDValue = data.GetAttribute(idMapping.ExternalName);
                                            BaseProperty seekerBaseProp;
                                            if (ubikObject.TryGetProperty(idMapping.InternalName, out seekerBaseProp))
                                            {
                                                dataFactory.SetPropertyValue((RelationalObject)ubikObject, seekerBaseProp, newIDValue, -1);
                                                WriteLog(LogCategory.cInfoDeepCategory, MethodBase.GetCurrentMethod(), String.Format("Set key property {0}={1}", seekerBaseProp.Name, newIDValue));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The object is returned only when the data update reports success; otherwise
                    // the method falls through to null.
                    if (ubikObject != null && UpdateDataOnObject((RelationalObject)ubikObject, data, classMap, xmlXPath))
                    {
                        return (RelationalObject)ubikObject;
                    }
                }
                catch (Exception e)
                {
                    // Any exception is logged and printed, and null is returned, so one failing
                    // element does not stop the rest of the import.
                    WriteLog(LogCategory.cErrorCategory, MethodBase.GetCurrentMethod(), e.Message);
                    Console.WriteLine(e.Message);
                }
            }
            return null;
        }
        #endregion
    }
}
