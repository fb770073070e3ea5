/*
 * Stand-in for the product's installers: records in the registry what the build laid out in the
 * run folder, as the installers do: Component\SDK\Version for the host and
 * Component\<Name>\Version for each plug-in folder <Name> that holds API_<Name>.dll. As Windows
 * does at boot, it also records the BIOS product name, here from the device description. With
 * the arguments <Name> <Version> it is the installer of one package: it records that version.
 */
using System;
using System.IO;
using System.Reflection;
using CS_CommonAPI;
using Microsoft.Win32;

namespace Install
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 2) InstallPackage(args[0], args[1]);
            else RecordLayout();
        }

        /// <summary>Run as a downloaded package, away from the host's libraries: the registry is written directly.</summary>
        private static void InstallPackage(string Name, string Version)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(C_Registry_Root + @"\Component\" + Name))
            {
                key.SetValue("Version", Version);
            }
            Console.WriteLine("Installed " + Name + " " + Version);
        }

        private const string C_Registry_Root = @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center";

        private static void RecordLayout()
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
