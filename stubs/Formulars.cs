// Plain in-memory stand-in for the UBIK host's kernel, written from this module's calls; it is not UBIK's own code.
using System.Collections.Generic;

namespace UBIK.Kernel
{
    /// <summary>
    /// A module that the host starts to import data.
    /// </summary>
    public interface IUBIKImport
    {
        void StartImport();
        void FinishImport();
    }

    /// <summary>
    /// A module that the host starts to export data.
    /// </summary>
    public interface IUBIKExport
    {
        void StartExport();
        void FinishExport();
    }
}

namespace UBIK.Kernel.Formulars
{
    /// <summary>
    /// Base of the interface modules: the host hands them its environment and their parameters.
    /// </summary>
    public abstract class UBIKInterfaceBase
    {
        public abstract void Init(Dictionary<string, string> parameters);

        public abstract bool IsInitialized(UBIKEnvironment ubikEnvironment);

        public abstract string ConnectString { get; }

        public abstract bool LiveMode { get; }

        public abstract int RecordLifeTime { get; }

        public abstract void CleanUp();
    }

    /// <summary>
    /// The parameters that the host passes to every interface module: the name, and what it means.
    /// </summary>
    public static class InterfaceManager
    {
        public static readonly KeyValuePair<string, string> DEFAULT_PARAM_SERVER = new KeyValuePair<string, string>("Server", "database server");
        public static readonly KeyValuePair<string, string> DEFAULT_PARAM_INSTANCE = new KeyValuePair<string, string>("Instance", "database catalog");
        public static readonly KeyValuePair<string, string> DEFAULT_PARAM_USER = new KeyValuePair<string, string>("User", "database user");
        public static readonly KeyValuePair<string, string> DEFAULT_PARAM_PASSWORD = new KeyValuePair<string, string>("Password", "database password");
    }
}
