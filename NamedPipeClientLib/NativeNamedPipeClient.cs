/*
 * Client of the product's privileged service over its named pipe (the setting
 * PELRAVEL_SERVICE_PIPE, default "PELRAVEL_Service"). A request is a command and its text fields;
 * the service answers whether it succeeded and a text (a process ID or a registry value).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace NamedPipeClientLib
{
    public static class NativeNamedPipeClient
    {
        public enum RegistryRoot
        {
            HKEY_CLASSES_ROOT,
            HKEY_CURRENT_USER,
            HKEY_LOCAL_MACHINE,
            HKEY_USERS
        }

        public static string PipeName
        {
            get { return Environment.GetEnvironmentVariable("PELRAVEL_SERVICE_PIPE") ?? "PELRAVEL_Service"; }
        }

        /// <summary>The service starts the program as StartInfo describes it; ProcessID is that of the started process.</summary>
        public static void RunExecutableByService(ProcessStartInfo StartInfo, out int ProcessID, out bool Success)
        {
            string reply = Request(out Success, "Run", StartInfo.FileName, StartInfo.Arguments ?? "", StartInfo.WorkingDirectory ?? "");
            if (!Success || !int.TryParse(reply, out ProcessID)) ProcessID = -1;
        }

        public static string ReadRegistry(RegistryRoot Root, string Path, string Name, out bool Success)
        {
            return Request(out Success, "ReadRegistry", Root.ToString(), Path, Name);
        }

        public static bool DeleteRegistry(RegistryRoot Root, string Path, string Name)
        {
            bool success;
            Request(out success, "DeleteRegistry", Root.ToString(), Path, Name);
            return success;
        }

        private static string Request(out bool Success, params string[] Fields)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(5000);
                    BinaryWriter writer = new BinaryWriter(pipe);
                    writer.Write(Fields.Length);
                    foreach (string field in Fields) writer.Write(field);
                    writer.Flush();
                    BinaryReader reader = new BinaryReader(pipe);
                    Success = reader.ReadBoolean();
                    return reader.ReadString();
                }
            }
            catch (Exception)
            {
                Success = false;
                return "";
            }
        }
    }
}
