/*
 * Tests the module end to end through Host. Imports are read back with queries and compared object
 * by object, and exports are parsed and checked with XPath. The converter and DataFactory are also
 * called directly to test mapping lookups, key searches and relations. Every test uses vendor,
 * plant and unit codes of its own (V1, P1, U1 and so on), because all tests write into the one
 * shared environment and nothing is cleaned up.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

using UBIK.Interface.Module.XML.Tools;
using UBIK.Kernel;
using Xunit;

namespace UBIK.Interface.Module.XML.Tests
{
    public class JobTests
    {
        [Fact]
        public void ImportCreatesObjectsValuesAndLinksAndUpdatesThemOnTheNextImport()
        {
            // {0} takes the unit name, so both imports carry the same objects and keys and differ
            // in that one value. Nesting the unit in the plant is what fills its UseHierarchy
            // Plant reference.
            string data = @"<!-- vendors first --><Vendor Code='V1'><Name>Vendor one</Name></Vendor>
<Plant Code='P1'><Name>Plant one</Name>
  <Unit Code='U1'><Name>{0}</Name><Manufacturer Code='V1' /><MaintainedBy Code='V1'><Contract>C-1</Contract></MaintainedBy></Unit>
</Plant>";
            Host.Import(string.Format(data, "Pump"));
            // The second run has to find U1 by its Code and overwrite Name. If it created a second
            // object instead, the Host.One calls below fail.
            Host.Import(string.Format(data, "Feed pump"));

            RelationalObject vendor = Host.One("Vendor", "V1");
            RelationalObject plant = Host.One("Plant", "P1");
            RelationalObject unit = Host.One("Unit", "U1");
            BaseProperty name;
            Assert.True(unit.TryGetProperty("Name", out name));
            // The Name mapping has no Validate='0', so the imported value is saved as valid.
            Assert.True(name.ValueIsValid);
            Assert.Equal("Feed pump", Host.Value(unit, "Name"));
            Assert.Equal("Plant one", Host.Value(plant, "Name"));
            BaseClass reference;
            Assert.True(unit.TryGetValue<BaseClass>("Plant", out reference));
            // Assert.Same checks that the reference resolves to the very object the query returns.
            Assert.Same(plant, reference);
            Assert.True(unit.TryGetValue<BaseClass>("Manufacturer", out reference));
            Assert.Same(vendor, reference);
            // MaintainedBy, named Maintains, makes the vendor the entry in the unit's RelatesFrom.
            // The relation's Contract field sits on the data object reached from the vendor side.
            Assert.Same(vendor, Assert.Single(unit.RelatesFrom("Maintains")));
            Assert.Equal("C-1", Host.Value(vendor.GetRelationDataObject("Maintains", unit), "Contract"));
        }

        [Fact]
        public void ExportWritesTheViewAndTheDataObject()
        {
            // numbers in the files are written with a dot, also where the machine's own culture writes a comma
            CultureInfo culture = CultureInfo.CurrentCulture;
            // InvariantCulture is read-only, so a clone is changed instead. With ',' as the
            // decimal separator and '.' as the group separator, a parse of 12.5 or 0.75 that
            // depends on the current culture would yield other numbers.
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            RelationalObject vendor, unit;
            XmlDocument export;
            try
            {
                Host.Import(@"<Vendor Code='V2' /><Plant Code='P2'><Name>Plant two</Name>
  <Unit Code='U2'><Name>Mixer</Name><Capacity>12.5</Capacity><Manufacturer Code='V2' /><MaintainedBy Code='V2'><Contract>C-2</Contract><Rate>0.75</Rate></MaintainedBy></Unit>
</Plant>");
                vendor = Host.One("Vendor", "V2");
                unit = Host.One("Unit", "U2");
                // DataObject names the vendor while DataView stays Plants. The checks below expect
                // the vendor at the root, and the plant with its unit nested inside it.
                export = Host.Export(Host.Mapping, "DataObject=" + vendor.ID);
            }
            finally
            {
                // Restored in finally, so a failing job does not leave the comma culture in place
                // for later tests.
                CultureInfo.CurrentCulture = culture;
            }

            // The ID attribute comes from the export Identifier with UseGuid='1', and Code comes
            // from its Validate='0' property.
            Assert.Equal("V2", export.SelectSingleNode("/UbikXMLData/Vendor[@ID='" + vendor.ID + "']/Code").InnerText);
            XmlElement plant = (XmlElement)export.SelectSingleNode("/UbikXMLData/Plant[Code='P2']");
            Assert.Equal(Host.One("Plant", "P2").ID, plant.GetAttribute("ID"));
            Assert.Equal("Plant two", plant.SelectSingleNode("Name").InnerText);
            XmlElement exportedUnit = (XmlElement)plant.SelectSingleNode("Unit[Code='U2']");
            Assert.Equal(unit.ID, exportedUnit.GetAttribute("ID"));
            Assert.Equal("Mixer", exportedUnit.SelectSingleNode("Name").InnerText);
            Assert.Equal("12.5", exportedUnit.SelectSingleNode("Capacity").InnerText);
            // References and relations are written as elements carrying the target's ID attribute.
            // A relation's data fields become its child elements.
            Assert.Equal(vendor.ID, ((XmlElement)exportedUnit.SelectSingleNode("Manufacturer")).GetAttribute("ID"));
            Assert.Equal(vendor.ID, ((XmlElement)exportedUnit.SelectSingleNode("MaintainedBy")).GetAttribute("ID"));
            Assert.Equal("C-2", exportedUnit.SelectSingleNode("MaintainedBy/Contract").InnerText);
            Assert.Equal("0.75", exportedUnit.SelectSingleNode("MaintainedBy/Rate").InnerText);
        }

        [Fact]
        public void InitFillsTheConnectStringAndLogsIntoTheLogFolder()
        {
            string folder = Host.NewFolder();
            // With a null job only Init runs, so in.xml is never opened.
            XMLDataInterface module = Host.Run(null, folder, Host.Mapping, "Server=db1", "Instance=ubik", "User=sa", "Password=secret",
                "DataFile=in.xml", "LogFolder=" + folder, "LogFile=init.log");

            // Server, Instance, User and Password are assembled into a single connect string.
            Assert.Equal("Data Source=db1;Initial Catalog=ubik;Persist Security Info=True;User ID=sa;Password=secret", module.ConnectString);
            string log = File.ReadAllText(Path.Combine(folder, "init.log"));
            Assert.Contains("ConnectString=Data Source=db1;", log);
            Assert.Contains("DataFile=in.xml", log);
        }

        [Fact]
        public void MappingAnswersItsLookups()
        {
            // Every external name here differs from the class or property it maps to, so each
            // lookup below shows which way it translates.
            string mappingFile = Host.Write(Host.NewFolder(), "mapping.xml", @"<UbikXMLMap>
  <Import>
    <Pump MetaClass='Unit'>
      <Property><Label>Name</Label></Property>
      <Reference><Site TargetType='Works'>Plant</Site></Reference>
      <Relation><Keeper TargetType='Supplier' Name='Maintains'><Property><Deal>Contract</Deal></Property></Keeper></Relation>
    </Pump>
    <Works MetaClass='Plant' />
    <Supplier MetaClass='Vendor' />
  </Import>
  <Export><Equipment MetaClass='Unit' /></Export>
</UbikXMLMap>");
            // Built directly over the shared environment, without a module.
            XMLConverter converter = new XMLConverter(new DataFactory(Host.Environment));
            converter.InitXMLMapping(mappingFile);
            string import = XMLConverter.DirectionImport, export = XMLConverter.DirectionExport;

            Assert.Equal("Unit", converter.GetUBIKMetaClassName("Pump", import));
            Assert.Equal("Unit", converter.GetUBIKMetaClassName("Equipment", export));
            ClassMapping pump = converter.GetXMLClassMapping("Pump", import);
            Assert.Equal("Equipment", converter.GetXMLClassMapping("Equipment", export).ExternalName);
            // A lookup by meta class returns the same ClassMapping instance as a lookup by
            // external name.
            Assert.Same(pump, converter.GetXMLClassMapping(Host.MetaClass("Unit"), import));
            Assert.Equal("Equipment", converter.GetXMLClassMapping(Host.MetaClass("Unit"), export).ExternalName);
            MetaClass metaClass;
            Assert.True(converter.GetUBIKMetaClass(pump, out metaClass));
            Assert.Same(Host.MetaClass("Unit"), metaClass);

            Assert.Equal("Name", converter.GetUBIKMetaPropertyName(pump, "Label"));
            Assert.Equal("Name", converter.GetXMLPropertyMapping(pump, "Label").InternalName);
            Assert.Equal("Plant", converter.GetXMLReferenceMapping(pump, "Site").InternalName);
            // Reference and relation mappings can also be found through the class mapping of their
            // target. Works and Supplier are mapped within the same Import section.
            Assert.Equal("Site", converter.GetXMLReferenceMapping(pump, converter.GetXMLClassMapping("Works", import)).ExternalName);
            Assert.Equal("Maintains", converter.GetXMLRelationMapping(pump, "Keeper").InternalName);
            RelationMapping keeper = converter.GetXMLRelationMapping(pump, converter.GetXMLClassMapping("Supplier", import));
            Assert.Equal("Contract", Assert.Single(keeper.PropertyMappings).InternalName);
        }

        [Fact]
        public void DataFactoryFindsObjectsAndAddsAndRemovesRelations()
        {
            Host.Import("<Vendor Code='V5' /><Vendor Code='V6' /><Plant Code='P5' />");
            DataFactory factory = new DataFactory(Host.Environment);
            MetaClass vendorClass = Host.MetaClass("Vendor");

            // Property names, values and flags are passed as parallel arrays, one entry per key.
            // Here there is a single Code key.
            RelationalObject vendor = factory.GetObjectByUID(new[] { "Code" }, new[] { "V5" }, new[] { true }, vendorClass);
            Assert.Same(Host.One("Vendor", "V5"), vendor);
            Assert.Same(Host.One("Vendor", "V6"), factory.GetObjectByUID(new[] { "Code" }, new[] { "V6" }, new[] { true }, vendorClass));
            // V7 was never imported, so the search returns null.
            Assert.Null(factory.GetObjectByUID(new[] { "Code" }, new[] { "V7" }, new[] { true }, vendorClass));
            Assert.Same(vendor, factory.GetObjectByUID(Guid.Parse(vendor.ID), vendorClass));

            RelationalObject plant = Host.One("Plant", "P5");
            // Afterwards the plant lists the vendor in RelatesFrom. RemoveRelation then clears it,
            // and both calls report true.
            Assert.True(factory.UpdateOrCreateRelation(plant, vendor, "Maintains"));
            Assert.Same(vendor, Assert.Single(plant.RelatesFrom("Maintains")));
            Assert.True(factory.RemoveRelation(plant, vendor, "Maintains"));
            Assert.Empty(plant.RelatesFrom("Maintains"));
        }
    }
}
