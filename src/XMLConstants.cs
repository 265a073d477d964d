/*
 * Supplies the fixed element names of the data envelope and the mapping file's root, exposed
 * read-only through properties.
 */
namespace UBIK.Interface.Module.XML
{
    public static class XMLConstants
    {
        private static string TAG_DATAENVELOPE = "UbikXMLData";
        private static string TAG_MAPPINGENVELOPE = "UbikXMLMap";

        public static string XMLDataEnvelope
        {
            get { return TAG_DATAENVELOPE; }
        }

        public static string XMLMappingEnvelope
        {
            get { return TAG_MAPPINGENVELOPE; }
        }
    }
}
