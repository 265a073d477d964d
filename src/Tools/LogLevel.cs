/*
 * Log levels numbered from -1 to 40, matching the LogCategory values.
 */
namespace UBIK.Interface.Module.XML.Tools
{
    public enum LogLevel
    {
        lSystem = -1,
        lError = 0,
        lWarning = 10,
        lInfo = 20,
        lInfoDeep = 25,
        lDebug = 30,
        lTrace = 40
    }
}
