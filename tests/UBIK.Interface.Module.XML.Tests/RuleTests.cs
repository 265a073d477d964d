/*
 * Tests the rules the module applies around a job. These cover what happens to the data file,
 * which log entries a log level lets through, and how an export honours validation, fixed values,
 * time stamps, hierarchy and object mappings. Further tests cover how an import matches existing
 * objects by id or key, how DataFactory converts typed values to and from text, and how the
 * mapping parser sorts and drops entries. As elsewhere, each test uses object codes of its own in
 * the shared environment.
 */
using System;
using System.IO;
using System.Xml;

using UBIK.Interface.Module.XML.Tools;
using UBIK.Kernel;
using Xunit;

namespace UBIK.Interface.Module.XML.Tests
{
    public class RuleTests
    {
        [Fact]
        public void DataFileIsMovedOnlyWithDeleteFileAndOnlyAReadableFileIsImported()
        {
            // Without DeleteFile the data file stays in its folder.
            string kept = Host.Import("<Vendor Code='V10' />");
            Assert.True(File.Exists(Path.Combine(kept, "data.xml")));
            // With DeleteFile=1, data.xml is no longer in the folder afterwards, yet its vendor is
            // still imported.
            string moved = Host.Import("<Vendor Code='V11' />", Host.Mapping, "DeleteFile=1");
            Assert.False(File.Exists(Path.Combine(moved, "data.xml")));
            Assert.Single(Host.Find("Vendor", "V11"));

            // This count is taken before the two failing runs, so the check below can show that
            // neither of them saved a vendor.
            int vendors = Host.Find("Vendor").Count;
            string folder = Host.NewFolder();
            // A data file that does not exist ends the run without an exception. This call passes
            // no log parameters.
            Host.Run("import", folder, Host.Mapping, "DataFile=" + Path.Combine(folder, "missing.xml"));
            // Text that is not XML makes Run throw XmlException. The ERROR entry checked below is
            // already in run.log when that happens.
            Assert.Throws<XmlException>(() => Host.Run("import", folder, Host.Mapping, "DataFile=" + Host.Write(folder, "text.xml", "Vendor V12"), "LogFolder=" + folder, "LogFile=run.log"));
            Assert.Equal(vendors, Host.Find("Vendor").Count);
            Assert.Contains("\tERROR\t", File.ReadAllText(Path.Combine(folder, "run.log")));
        }

        [Fact]
        public void InfoEntriesAreLoggedOnlyFromLogLevel20()
        {
            // LogLevel=20 lets INFO entries through. LogLevel=0 still writes SYSTEM entries but
            // leaves INFO out.
            string info = Host.Import("<Vendor Code='V13' />", Host.Mapping, "LogLevel=20");
            string errors = Host.Import("<Vendor Code='V14' />", Host.Mapping, "LogLevel=0");
            Assert.Contains("\tINFO\t", File.ReadAllText(Path.Combine(info, "run.log")));
            string errorLog = File.ReadAllText(Path.Combine(errors, "run.log"));
            Assert.Contains("\tSYSTEM\t", errorLog);
            Assert.DoesNotContain("\tINFO\t", errorLog);
        }

        [Fact]
        public void ExportFollowsValidationFixedValuesTimeStampsHierarchyAndObjectMappings()
        {
            // Pieces comes in through the Validate='0' mapping, so its value is saved as not
            // valid. The second export below depends on this.
            Host.Import("<Vendor Code='V8' /><Plant Code='P8'><Name>Plant eight</Name><Unit Code='U8'><Name>Press</Name><Pieces>3</Pieces><Manufacturer Code='V8' /><MaintainedBy Code='V8'><Contract>C-8</Contract></MaintainedBy></Unit></Plant>");
            RelationalObject plant = Host.One("Plant", "P8");
            RelationalObject unit = Host.One("Unit", "U8");

            XmlDocument export = Host.Export(Host.Mapping, "DataObject=" + unit.ID);
            // The unit exported at the root carries its UseHierarchy Plant reference, but its copy
            // nested in the plant leaves that reference out.
            Assert.Equal(plant.ID, ((XmlElement)export.SelectSingleNode("/UbikXMLData/Unit[Code='U8']/Plant")).GetAttribute("ID"));
            Assert.NotNull(export.SelectSingleNode("/UbikXMLData/Plant[Code='P8']/Unit[Code='U8']"));
            Assert.Null(export.SelectSingleNode("/UbikXMLData/Plant[Code='P8']/Unit[Code='U8']/Plant"));

            // In this mapping, EvaluateUTS='1' adds a UTS attribute, and Kind writes the fixed
            // Value 'site' in place of the Name property. Plant's Object list names only Vendor.
            // No class mapping is named Supplier.
            export = Host.Export(@"<UbikXMLMap><Export EvaluateUTS='1'>
  <Plant MetaClass='Plant'><Property><Code Validate='0'>Code</Code><Kind Value='site'>Name</Kind></Property><Object><Vendor /></Object></Plant>
  <Vendor MetaClass='Vendor' />
  <Unit MetaClass='Unit'><Property><Code Validate='0'>Code</Code><Name>Name</Name><Pieces>Pieces</Pieces></Property>
    <Reference><Manufacturer TargetType='Supplier'>Manufacturer</Manufacturer></Reference>
    <Relation><MaintainedBy TargetType='Supplier' Name='Maintains'><Property><Contract>Contract</Contract></Property></MaintainedBy></Relation></Unit>
</Export></UbikXMLMap>", "DataObject=" + unit.ID);
            XmlElement exportedPlant = (XmlElement)export.SelectSingleNode("/UbikXMLData/Plant[Code='P8']");
            // UTS is the update time stamp as an OLE Automation date, written with the double's
            // default ToString.
            Assert.Equal(plant.UpdateTimeStamp.ToOADate().ToString(), exportedPlant.GetAttribute("UTS"));
            Assert.Equal("site", exportedPlant.SelectSingleNode("Kind").InnerText);
            // Unit is not in Plant's Object list, so no unit is nested under the plant.
            Assert.Null(exportedPlant.SelectSingleNode("Unit"));
            XmlNode exportedUnit = export.SelectSingleNode("/UbikXMLData/Unit[Code='U8']");
            Assert.Equal("Press", exportedUnit.SelectSingleNode("Name").InnerText);
            // Pieces is mapped here but left out. Its value was saved as not valid, and this
            // mapping has no Validate='0' for it.
            Assert.Null(exportedUnit.SelectSingleNode("Pieces"));
            // Both target Supplier, which has no class mapping in this export, so neither element
            // is written.
            Assert.Null(exportedUnit.SelectSingleNode("Manufacturer"));
            Assert.Null(exportedUnit.SelectSingleNode("MaintainedBy"));
        }

        [Fact]
        public void ImportFindsByGuidOrByEitherKeyWritesIndexedAndUnvalidatedValuesAndReverseRelations()
        {
            Host.Import("<Vendor Code='V9' TaxNo='T9' /><Plant Code='P9'><Unit Code='U9'><Tag>north</Tag><Pieces>4</Pieces><ServicedBy Code='V9'><Shift>Night</Shift></ServicedBy></Unit></Plant>");
            RelationalObject vendor = Host.One("Vendor", "V9");
            RelationalObject unit = Host.One("Unit", "U9");
            // Both records carry new Codes, yet they update the objects saved above. The vendor
            // matches by TaxNo, because LogicalAND='0' lets one key suffice. The unit matches by
            // its ID through UseGuid='1'.
            Host.Import("<Vendor Code='V9-other' TaxNo='T9'><Name>By tax number</Name></Vendor><Unit ID='" + unit.ID + "' Code='U9-other'><Name>By id</Name></Unit>");

            Assert.Equal("By tax number", Host.Value(vendor, "Name"));
            Assert.Empty(Host.Find("Vendor", "V9-other"));
            Assert.Equal("By id", Host.Value(unit, "Name"));
            Assert.Empty(Host.Find("Unit", "U9-other"));
            // Tag has Index='1', so the value lands at index 1 of Tags and index 0 stays empty.
            Assert.Null(Host.Value(unit, "Tags", 0));
            Assert.Equal("north", Host.Value(unit, "Tags", 1));
            BaseProperty pieces;
            int value;
            Assert.True(unit.TryGetProperty("Pieces", out pieces));
            Assert.True(unit.TryGetValue<int>("Pieces", out value));
            Assert.Equal(4, value);
            // The value is saved and reads back as 4, but Validate='0' leaves it marked not valid.
            Assert.False(pieces.ValueIsValid);
            // Reverse='1' turns the direction around compared with MaintainedBy. The vendor lists
            // the unit, the unit lists nothing, and the Shift data is reached from the unit side.
            Assert.Same(unit, Assert.Single(vendor.RelatesFrom("Services")));
            Assert.Empty(unit.RelatesFrom("Services"));
            Assert.Equal("Night", Host.Value(unit.GetRelationDataObject("Services", vendor), "Shift"));

            // A unit whose ID is not a Guid is rejected and logged as an error. Its sibling U17 is
            // still imported.
            string folder = Host.Import("<Plant Code='P16'><Unit ID='not-a-guid' Code='U16' /><Unit Code='U17' /></Plant>");
            Assert.Empty(Host.Find("Unit", "U16"));
            Assert.Single(Host.Find("Unit", "U17"));
            Assert.Contains("\tERROR\t", File.ReadAllText(Path.Combine(folder, "run.log")));
        }

        [Fact]
        public void DataFactoryWritesAndReadsTypedValues()
        {
            DataFactory factory = new DataFactory(Host.Environment);
            RelationalObject unit = Host.MetaClass("Unit").CreateNewInstance(null, true);
            Func<string, string, string> roundTrip = (propertyName, text) =>
            {
                BaseProperty property;
                string result;
                unit.TryGetProperty(propertyName, out property);
                // If SetPropertyValue fails, && skips the read and null is returned. Index -1 is
                // passed to both calls.
                return factory.SetPropertyValue(unit, property, text, -1) && factory.ForceGetPropertyValueAsString(unit, propertyName, -1, out result) ? result : null;
            };

            // Each case writes text and reads it back. Getting the same text back means the
            // conversion kept the value, and null means the text was rejected.
            Assert.Equal("1", roundTrip("Running", "1"));
            Assert.Equal("0", roundTrip("Running", "0"));
            Assert.Equal("2020-03-04", roundTrip("Commissioned", "2020-03-04"));
            Assert.Null(roundTrip("Pieces", "many"));
            // Location takes two numbers separated by ';' and rejects a plain word.
            Assert.Equal("48.5;16.25", roundTrip("Location", "48.5;16.25"));
            Assert.Null(roundTrip("Location", "north"));
        }

        [Fact]
        public void MappingDropsNamelessRelationsSortsHierarchyLinksAndResolvesDefaultsAndClassIds()
        {
            string mappingFile = Host.Write(Host.NewFolder(), "mapping.xml", @"<UbikXMLMap>
  <Import DataEnvelope=''>
    <Pump MetaClass='UID:5a0c7e21-9b3d-4c1a-8e6f-2d4b7a9c0e03'>
      <Reference><Site TargetType='Works' UseHierarchy='1'>Plant</Site></Reference>
      <Relation><Keeper TargetType='Supplier' Name='Maintains' UseHierarchy='1' /><Nameless TargetType='Supplier' /></Relation>
    </Pump>
  </Import>
</UbikXMLMap>");
            XMLConverter converter = new XMLConverter(new DataFactory(Host.Environment));
            converter.InitXMLMapping(mappingFile);
            ClassMapping pump = converter.GetXMLClassMapping("Pump", XMLConverter.DirectionImport);

            // A DataEnvelope attribute with no text leaves the default
            // XMLConstants.XMLDataEnvelope.
            Assert.Equal(XMLConstants.XMLDataEnvelope, converter.ImportConfiguration.DataEnvelope);
            // The MetaClass attribute in UID: form resolves to the meta class by its id, and
            // InternalName holds that class's name.
            Assert.Equal("Unit", pump.InternalName);
            // Site has UseHierarchy='1', so it is kept only in ReferenceMappingsHierarchy.
            Assert.Empty(pump.ReferenceMappings);
            Assert.Equal("Site", Assert.Single(pump.ReferenceMappingsHierarchy).ExternalName);
            // Nameless has no Name and is dropped. Keeper, which has UseHierarchy, goes to
            // RelationMappingsHierarchy, so RelationMappings ends up empty.
            Assert.Empty(pump.RelationMappings);
            Assert.Equal("Keeper", Assert.Single(pump.RelationMappingsHierarchy).ExternalName);
        }
    }
}
