using System;
using System.Collections.Generic;

using UBIK.Interface.Module.XML;
using UBIK.Kernel;

namespace XmlInterfaceHost
{
    /// <summary>
    /// Does the UBIK host's part for one run: loads the environment from the store file, hands it and the parameters
    /// to the module, starts the import or the export, then saves the environment back to the store file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[1] != "import" && args[1] != "export"))
            {
                Console.Error.WriteLine("usage: XmlInterfaceHost <store.xml> import|export Key=Value ...");
                return 2;
            }
            UBIKEnvironment environment = UBIKEnvironment.Load(args[0]);
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            for (int i = 2; i < args.Length; i++)
            {
                int separator = args[i].IndexOf('=');
                parameters[args[i].Substring(0, separator)] = args[i].Substring(separator + 1);
            }

            XMLDataInterface module = new XMLDataInterface();
            module.IsInitialized(environment);
            module.Init(parameters);
            if (args[1] == "import")
            {
                module.StartImport();
            }
            else
            {
                module.StartExport();
            }
            environment.Save(args[0]);
            return 0;
        }
    }
}
