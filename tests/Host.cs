/*
 * Runs the host as the start command does, in a folder of its own: its registry, device
 * description, command port and stand-ins, and sends it commands through C_Client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CS_CommonAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class Host : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
        public static readonly string Out = Path.Combine(Root, "out");
        public static readonly byte[] AliveStatus = { 5, 3, 1, 8, 0, 0, 0, 1 };

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pelravel-test-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public Process Process;

        public Host(string Device = "device-desktop.ini")
        {
            Directory.CreateDirectory(Path.Combine(Folder, "registry"));
            File.Copy(Path.Combine(Root, "stubs", Device), Path.Combine(Folder, "device.ini"));
            Environment.SetEnvironmentVariable("PELRAVEL_PORT", Port.ToString());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            if (System.Diagnostics.Process.GetProcessesByName("explorer").Length == 0)
                System.Diagnostics.Process.Start(Path.Combine(Out, "explorer"));
        }

        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Runs PELRAVEL.CentralServer with the arguments, under the settings the start command gives.</summary>
        public Process Run(string Arguments = "")
        {
            string launcher = Path.Combine(Out, "PELRAVEL.CentralServer");
            if (!File.Exists(launcher)) File.Copy("/usr/bin/mono-sgen", launcher);
            ProcessStartInfo start = new ProcessStartInfo(launcher, "\"" + Path.Combine(Out, "PELRAVEL.CentralServer.exe") + "\" " + Arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            start.EnvironmentVariables["PELRAVEL_DEVICE"] = Path.Combine(Folder, "device.ini");
            start.EnvironmentVariables["PELRAVEL_PORT"] = Port.ToString();
            start.EnvironmentVariables["PELRAVEL_TASK_SERVICE"] = "TaskSchedulerStandIn.TaskService, TaskSchedulerStandIn";
            start.EnvironmentVariables["PELRAVEL_WEBSITE"] = Environment.GetEnvironmentVariable("PELRAVEL_WEBSITE") ?? "http://127.0.0.1:9/ODC";
            Process process = System.Diagnostics.Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            return process;
        }

        public Host Start()
        {
            Process = Run();
            if (!Wait(() => Send(9999, AliveStatus).Length > 1, 60))
            {
                Dispose();
                Assert.Fail("the host did not answer");
            }
            return this;
        }

        public byte[] Send(int ID, byte[] Command, string Text = "")
        {
            return C_Client.SendData(ID, Command.Concat(Encoding.UTF8.GetBytes(Text)).ToArray());
        }

        public string SendText(int ID, byte[] Command, string Text = "")
        {
            return Encoding.UTF8.GetString(Send(ID, Command, Text));
        }

        public static bool Wait(Func<bool> Condition, int Seconds)
        {
            return SpinWait.SpinUntil(Condition, Seconds * 1000);
        }

        public void Dispose()
        {
            if (Process != null && !Process.HasExited) Process.Kill();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
