/*
 * Stand-in for the product's privileged Windows service behind NamedPipeClientLib: serves the pipe
 * that the setting PELRAVEL_SERVICE_PIPE names (default "PELRAVEL_Service"), runs the program it is
 * asked to run and answers the process ID, reads or deletes the registry value it is asked for.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;

namespace PipeService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string name = Environment.GetEnvironmentVariable("PELRAVEL_SERVICE_PIPE") ?? "PELRAVEL_Service";
            while (true)
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
                {
                    pipe.WaitForConnection();
                    try
                    {
                        BinaryReader reader = new BinaryReader(pipe);
                        string[] fields = new string[reader.ReadInt32()];
                        for (int i = 0; i < fields.Length; i++) fields[i] = reader.ReadString();
                        bool success = true;
                        string reply;
                        try { reply = Answer(fields); }
                        catch (Exception ex) { success = false; reply = ex.Message; }
                        BinaryWriter writer = new BinaryWriter(pipe);
                        writer.Write(success);
                        writer.Write(reply ?? "");
                        writer.Flush();
                    }
                    catch (IOException) { }
                }
            }
        }

        private static RegistryKey Hive(string Root)
        {
            switch (Root)
            {
                case "HKEY_CLASSES_ROOT": return Registry.ClassesRoot;
                case "HKEY_CURRENT_USER": return Registry.CurrentUser;
                case "HKEY_USERS": return Registry.Users;
                default: return Registry.LocalMachine;
            }
        }

        private static string Answer(string[] Fields)
        {
            switch (Fields[0])
            {
                case "Run":
                    string file = Path.DirectorySeparatorChar == '/' ? Fields[1].Replace('\\', '/') : Fields[1];
                    ProcessStartInfo start = new ProcessStartInfo(file, Fields[2]) { UseShellExecute = false, WorkingDirectory = Fields[3] };
                    return Process.Start(start).Id.ToString();
                case "ReadRegistry":
                    using (RegistryKey key = Hive(Fields[1]).OpenSubKey(Fields[2]))
                    {
                        object value = key == null ? null : key.GetValue(Fields[3]);
                        if (value == null) throw new InvalidOperationException("No value " + Fields[2] + "\\" + Fields[3]);
                        return Convert.ToString(value);
                    }
                case "DeleteRegistry":
                    using (RegistryKey key = Hive(Fields[1]).OpenSubKey(Fields[2], true))
                    {
                        if (key == null || key.GetValue(Fields[3]) == null) throw new InvalidOperationException("No value " + Fields[2] + "\\" + Fields[3]);
                        key.DeleteValue(Fields[3]);
                        return "";
                    }
            }
            throw new InvalidOperationException("Unknown request " + Fields[0]);
        }
    }
}
