/*
 * Sets up and drives the XML module for the tests. Each run gets a new temporary folder that
 * receives the mapping, the data file and the log. Run hands the folder and the Key=Value
 * parameters to a fresh XMLDataInterface bound to the one shared environment, and Import and
 * Export wrap Run for the two jobs. The query helpers then read back what a job saved, by meta
 * class and Code. Because all state lives in Environment, every test picks object codes of its
 * own, and the assembly attribute below runs the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using UBIK.Kernel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UBIK.Interface.Module.XML.Tests
{
    /// <summary>
    /// Does the host's part as the host example does. XMLConverter keeps the meta classes it has looked up for the
    /// life of the process, so all tests share one environment, each with object codes of its own.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Loaded once, from store.xml in the test output folder. Every module, factory and query
        /// in the tests works on this instance, so objects saved by one test stay visible to later
        /// tests.
        /// </summary>
        internal static readonly UBIKEnvironment Environment = UBIKEnvironment.Load(Path.Combine(AppContext.BaseDirectory, "store.xml"));

        /// <summary>
        /// The mapping of most tests; its XML comments, at every level, are passed over.
        /// </summary>
        internal const string Mapping = @"<UbikXMLMap>
  <!-- the import -->
  <Import>
    <!-- a class map per record type -->
    <Vendor MetaClass='Vendor'>
      <!-- keys -->
      <Identifier><!-- by id --><ID UseGuid='1' /><Code>Code</Code><TaxNo LogicalAND='0'>TaxNo</TaxNo></Identifier>
      <Property><Name>Name</Name></Property>
    </Vendor>
    <Plant MetaClass='Plant'>
      <Identifier><ID UseGuid='1' /><Code>Code</Code></Identifier>
      <Property><Name>Name</Name></Property>
      <Object><!-- units --><Unit /></Object>
    </Plant>
    <Unit MetaClass='Unit'>
      <Identifier><ID UseGuid='1' /><Code>Code</Code></Identifier>
      <Property><!-- values --><Name>Name</Name><Capacity>Capacity</Capacity><Tag Index='1'>Tags</Tag><Pieces Validate='0'>Pieces</Pieces></Property>
      <Reference><!-- links --><Plant TargetType='Plant' UseHierarchy='1'>Plant</Plant><Manufacturer TargetType='Vendor'>Manufacturer</Manufacturer></Reference>
      <Relation>
        <!-- relations -->
        <MaintainedBy TargetType='Vendor' Name='Maintains'><!-- data --><Property><!-- fields --><Contract>Contract</Contract><Rate>Rate</Rate></Property></MaintainedBy>
        <ServicedBy TargetType='Vendor' Name='Services' Reverse='1'><Property><Shift>Shift</Shift></Property></ServicedBy>
      </Relation>
    </Unit>
  </Import>
  <Export><!-- the export -->
    <Vendor MetaClass='Vendor'><Identifier><ID UseGuid='1' /></Identifier><Property><Code Validate='0'>Code</Code></Property></Vendor>
    <Plant MetaClass='Plant'><Identifier><ID UseGuid='1' /></Identifier><Property><Code Validate='0'>Code</Code><Name>Name</Name></Property></Plant>
    <Unit MetaClass='Unit'>
      <Identifier><ID UseGuid='1' /></Identifier>
      <Property><Code Validate='0'>Code</Code><Name>Name</Name><Capacity>Capacity</Capacity></Property>
      <Reference><Plant TargetType='Plant' UseHierarchy='1'>Plant</Plant><Manufacturer TargetType='Vendor'>Manufacturer</Manufacturer></Reference>
      <Relation><MaintainedBy TargetType='Vendor' Name='Maintains'><Property><Contract>Contract</Contract><Rate>Rate</Rate></Property></MaintainedBy></Relation>
    </Unit>
  </Export>
</UbikXMLMap>";

        internal static string NewFolder()
        {
            // The Guid in "N" form gives each call a folder name of its own. The folders are never
            // removed.
            string folder = Path.Combine(Path.GetTempPath(), "ubik-xml-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            // Replaces any existing file and returns the full path, so the path can be passed on
            // as a parameter value.
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Hands the environment and the parameters (Key=Value) to a new module and starts the job, if one is given.
        /// </summary>
        internal static XMLDataInterface Run(string job, string folder, string mapping, params string[] parameters)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            // These two are set before the parameters are applied, so a parameter with the same
            // key replaces them.
            values["WorkingFolder"] = folder;
            values["DataMappingFile"] = Write(folder, "mapping.xml", mapping);
            foreach (string parameter in parameters)
            {
                // The value is split at the first '=', so a value may itself contain '='. A
                // parameter with no '=' gives -1 here, and Substring then throws.
                int separator = parameter.IndexOf('=');
                // The indexer overwrites, so for a repeated key the last one wins. Import and
                // Export rely on this: they put the caller's parameters after their own defaults.
                values[parameter.Substring(0, separator)] = parameter.Substring(separator + 1);
            }
            XMLDataInterface module = new XMLDataInterface();
            module.IsInitialized(Environment);
            module.Init(values);
            // Any other job, null included, leaves the module initialized but idle. The Init test
            // uses this to check ConnectString and the log without importing.
            if (job == "import")
            {
                module.StartImport();
            }
            else if (job == "export")
            {
                module.StartExport();
            }
            return module;
        }

        /// <summary>
        /// Imports the elements given as a data file; returns the folder, which holds data.xml and the log run.log.
        /// </summary>
        internal static string Import(string elements, string mapping = Mapping, params string[] parameters)
        {
            string folder = NewFolder();
            // Callers pass a fragment, and it is wrapped in the root here. For example, "<Vendor
            // Code='V1' />" is written as "<UbikXMLData><Vendor Code='V1' /></UbikXMLData>".
            string dataFile = Write(folder, "data.xml", "<UbikXMLData>" + elements + "</UbikXMLData>");
            // The log goes into the same folder as run.log. Parameters added after these can
            // override DataFile, LogFolder or LogFile.
            List<string> all = new List<string> { "DataFile=" + dataFile, "LogFolder=" + folder, "LogFile=run.log" };
            all.AddRange(parameters);
            Run("import", folder, mapping, all.ToArray());
            return folder;
        }

        internal static XmlDocument Export(string mapping, params string[] parameters)
        {
            string folder = NewFolder();
            string exportFile = Path.Combine(folder, "export.xml");
            // An export sets no log parameters, and DataView defaults to Plants unless a parameter
            // replaces it.
            List<string> all = new List<string> { "DataFile=" + exportFile, "DataView=Plants" };
            all.AddRange(parameters);
            Run("export", folder, mapping, all.ToArray());
            XmlDocument document = new XmlDocument();
            // Load throws if the export wrote no file, so a failed export fails the test here.
            document.Load(exportFile);
            return document;
        }

        internal static MetaClass MetaClass(string name)
        {
            // Takes the first meta class the factory returns for the name.
            return Environment.UBIKDataFactory().MetaClasses(name)[0];
        }

        /// <summary>
        /// The saved objects of the class, all of them or those with the code given.
        /// </summary>
        internal static UBIKClassList<BaseClass> Find(string metaClassName, string code = null)
        {
            Query query = Query.CreateTemporaryInstance(Environment, MetaClass(metaClassName));
            // With a null code no criterion is added, so the query returns every saved object of
            // the class.
            if (code != null)
            {
                query.AddSearchCriterion<string>("Code", -1, code, QuerySearchItemOperator.qeiEqual, true);
            }
            return query.Evaluate();
        }

        internal static RelationalObject One(string metaClassName, string code)
        {
            // Assert.Single fails when the query finds no object or more than one. That is how
            // tests check that a repeated import updated an object rather than adding a second
            // one.
            return (RelationalObject)Assert.Single(Find(metaClassName, code));
        }

        internal static string Value(BaseClass ubikObject, string propertyName, int index = 0)
        {
            string value;
            // The success flag is ignored. For a missing value the result is whatever TryGetValue
            // leaves in value, which the tests expect to be null.
            ubikObject.TryGetValue<string>(propertyName, index, out value);
            return value;
        }
    }
}
