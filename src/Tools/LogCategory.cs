/*
 * Defines log categories as severity numbers where several names share one value, such as Debug
 * and Assertion at 30.
 */
namespace UBIK.Interface.Module.XML.Tools
{
    public enum LogCategory
    {
        cSystemCategory = -1,
        cErrorCategory = 0,
        cWarningCategory = 10,
        cInfoCategory = 20,
        cInfoDeepCategory = 25,
        cDebugCategory = 30,
        cAssertionCategory = 30,

        cTraceCategory = 40,
        cServiceCategory = 40,
        cSQLCategory = 40
    }
}
