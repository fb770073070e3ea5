/*
 * Stand-in for the product's installers: records in the registry what the build laid out in the
 * run folder, as the installers do: Component\SDK\Version for the host and
 * Component\<Name>\Version for each plug-in folder <Name> that holds API_<Name>.dll. As Windows
 * does at boot, it also records the BIOS product name, here from the device description.
 */
using System;
using System.IO;
using System.Reflection;
using CS_CommonAPI;

namespace Install
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            C_Registry.SetKeyValue(@"Component\SDK", "Version", AssemblyName.GetAssemblyName(Path.Combine(root, "PELRAVEL.CentralServer.exe")).Version.ToString());
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("PELRAVEL_DEVICE") ?? "stubs/device.ini"))
                if (line.StartsWith("Model=")) C_Registry.SetExternKeyValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", line.Substring(6));
            foreach (string folder in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(folder);
                string api = Path.Combine(folder, "API_" + name + ".dll");
                if (!File.Exists(api)) continue;
                C_Registry.SetKeyValue(@"Component\" + name, "Version", AssemblyName.GetAssemblyName(api).Version.ToString());
                Console.WriteLine("Installed " + name);
            }
        }
    }
}
