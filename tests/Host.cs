/*
 * Runs the host as the start command does, from a copy of the run folder of its own: its registry,
 * device description, command port and stand-ins, and sends it commands through C_Client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CS_CommonAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs one isolated host. The constructor copies the run folder, creates the registry and
    /// events folders, starts the update server unless told not to, starts PipeService and waits
    /// for Install.exe; Start then launches the host and waits for an answer, and Dispose kills
    /// every process it started and deletes Folder.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Three levels above the test binaries' folder; the out and stubs folders are looked up
        /// under it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
        /// <summary>
        /// Start takes a reply equal to this command as the sign that the host is ready.
        /// </summary>
        public static readonly byte[] AliveStatus = { 5, 3, 1, 8, 0, 0, 0, 1 };

        /// <summary>
        /// A new GUID gives each Host its own folder under the temporary path.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pelravel-test-" + Guid.NewGuid().ToString("N"));
        public readonly string App;
        /// <summary>
        /// The system picks this port and it is released again at once; the host gets it through
        /// PELRAVEL_PORT.
        /// </summary>
        public readonly int Port = FreePort();
        private readonly StringBuilder Output = new StringBuilder();

        /// <summary>What the host has written to its console so far.</summary>
        public string OutputText
        {
            get { lock (Output) return Output.ToString(); }
        }
        public Process Process;
        private Process Server;
        private Process Explorer;
        private Process Service;

        /// <summary>A run folder with the device description; the update server stand-in unless WithServer is false.</summary>
        public Host(string Device = "device-desktop.ini", bool WithServer = true)
        {
            App = Path.Combine(Folder, "app");
            // Data, Log, Download, Update and PreInstall are left out, so no such folder from out
            // reaches a run.
            Copy(Path.Combine(Root, "out"), App, "Data", "Log", "Download", "Update", "PreInstall");
            Directory.CreateDirectory(Path.Combine(Folder, "registry"));
            Directory.CreateDirectory(Path.Combine(Folder, "events"));
            File.Copy(Path.Combine(Root, "stubs", Device), Path.Combine(Folder, "device.ini"));
            // Set in the test process itself, not only for the programs it starts; since these
            // settings are process-wide, the assembly attribute above keeps tests from running in
            // parallel.
            Environment.SetEnvironmentVariable("PELRAVEL_PORT", Port.ToString());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            // The explorer program from out is started only when no process named explorer exists,
            // and Dispose kills only one that was started here.
            if (System.Diagnostics.Process.GetProcessesByName("explorer").Length == 0)
                Explorer = System.Diagnostics.Process.Start(new ProcessStartInfo(Path.Combine(Root, "out", "explorer")) { UseShellExecute = false, RedirectStandardOutput = true });
            if (WithServer) StartServer();
            // PipeService is started first and left running, while Install.exe is waited on before
            // the constructor returns.
            Service = Run("", "PipeService.exe");
            Run("", "Install.exe").WaitForExit();
        }

        /// <summary>Copies a folder, less the folders named in Skip at its top.</summary>
        private static void Copy(string From, string To, params string[] Skip)
        {
            Directory.CreateDirectory(To);
            foreach (string file in Directory.GetFiles(From)) File.Copy(file, Path.Combine(To, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(From))
                if (!Skip.Contains(Path.GetFileName(dir))) Copy(dir, Path.Combine(To, Path.GetFileName(dir)));
        }

        private static int FreePort()
        {
            // Port 0 asks the system for any free port; the listener is only used to read that
            // number.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Used while no server has been started; StartServer replaces it with the server's own
        /// address.
        /// </summary>
        public string Website = "http://127.0.0.1:9/liveupdate.example";

        /// <summary>The update server's folder of this run, a copy of stubs/update-server/www.</summary>
        public string Www
        {
            get { return Path.Combine(Folder, "www"); }
        }

        /// <summary>The record of the programs that jobs started, as their stand-ins keep it.</summary>
        public string Programs
        {
            get { return Path.Combine(Folder, "programs.txt"); }
        }

        public void StartServer()
        {
            int port = FreePort();
            // www is copied only once per Folder, so a restarted server keeps edits a test made,
            // such as the changed Define_Base.dat.
            if (!Directory.Exists(Www)) Copy(Path.Combine(Root, "stubs", "update-server", "www"), Www);
            // The HTTPS side's certificate, trusted by mono through the user store of the HOME the host runs with.
            if (!File.Exists(Path.Combine(Folder, "cert.pem")))
            {
                // Certificate and key are made once per Folder; Shell runs with HOME set to
                // Folder, the HOME that Run gives the host, so cert-sync adds the certificate to
                // this run's user store.
                Shell("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -days 2");
                Shell("cert-sync", "--quiet --user cert.pem");
            }
            // The server gets its port, the posts folder for request bodies, the www folder, a
            // second free port and the certificate and key files, all relative to Folder.
            Server = System.Diagnostics.Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\" \"{3}\" {4} cert.pem key.pem",
                Path.Combine(Root, "stubs", "update-server", "server.py"), port, Path.Combine(Folder, "posts"), Www, FreePort())) { UseShellExecute = false, WorkingDirectory = Folder });
            Website = "http://127.0.0.1:" + port + "/liveupdate.example";
            // Polls for up to 10 seconds until a TCP connection to the port succeeds; a connection
            // that fails counts as not ready yet.
            Assert.True(Wait(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch { return false; } }, 10));
        }

        private void Shell(string Program, string Arguments)
        {
            // Output is captured and discarded; HOME points at the run folder so the tools act on
            // this run's user settings.
            ProcessStartInfo start = new ProcessStartInfo(Program, Arguments) { UseShellExecute = false, WorkingDirectory = Folder, RedirectStandardError = true, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = Folder;
            using (Process process = System.Diagnostics.Process.Start(start))
            {
                process.StandardError.ReadToEnd();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        public void StopServer()
        {
            // Server stays null after this, so a second call does nothing.
            if (Server != null && !Server.HasExited) Server.Kill();
            Server = null;
        }

        /// <summary>Runs PELRAVEL.CentralServer (or another program of the run folder) with the arguments, under the settings the start command gives.</summary>
        public Process Run(string Arguments = "", string Program = "PELRAVEL.CentralServer.exe")
        {
            string launcher = Path.Combine(App, "PELRAVEL.CentralServer");
            // A copy of mono-sgen under the host's name; it is made only once per run folder.
            if (!File.Exists(launcher)) File.Copy("/usr/bin/mono-sgen", launcher);
            // Only the host runs under the launcher, which gives it its process name.
            ProcessStartInfo start = new ProcessStartInfo(Program == "PELRAVEL.CentralServer.exe" ? launcher : "mono", "\"" + Path.Combine(App, Program) + "\" " + Arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // MONO_IOMAP=all makes mono match file paths without regard to case or separator, as
            // Windows would.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            start.EnvironmentVariables["PELRAVEL_DEVICE"] = Path.Combine(Folder, "device.ini");
            start.EnvironmentVariables["PELRAVEL_PORT"] = Port.ToString();
            // The assembly-qualified name of the task service type the host loads instead of the
            // Windows service.
            start.EnvironmentVariables["PELRAVEL_TASK_SERVICE"] = "TaskSchedulerStandIn.TaskService, TaskSchedulerStandIn";
            start.EnvironmentVariables["PELRAVEL_WEBSITE"] = Website;
            start.EnvironmentVariables["PELRAVEL_WMI_EVENTS"] = Path.Combine(Folder, "events");
            start.EnvironmentVariables["HOME"] = Folder;
            start.EnvironmentVariables["PELRAVEL_RESTORE_STORE"] = Path.Combine(Folder, "restore-points.txt");
            // The pipe name carries the port, so every run uses its own pipe.
            start.EnvironmentVariables["PELRAVEL_SERVICE_PIPE"] = "PELRAVEL_Service_" + Port;
            start.EnvironmentVariables["PELRAVEL_PROGRAM_RECORD"] = Programs;
            start.EnvironmentVariables["windir"] = Path.Combine(App, "Windows");
            // The run folder's Windows\System32 is put ahead of the usual PATH, so programs found
            // there are picked first.
            start.EnvironmentVariables["PATH"] = Path.Combine(App, "Windows", "System32") + ":" + Environment.GetEnvironmentVariable("PATH");
            Process process = System.Diagnostics.Process.Start(start);
            // The event fires on another thread, so lines are appended under the same lock that
            // OutputText reads under.
            process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>Starts the host and waits until it answers; Ready: until AliveStatus gives the ready echo.</summary>
        public Host Start(bool Ready = true)
        {
            Process = Run();
            // Polls for up to 60 seconds: with Ready the reply must equal AliveStatus, otherwise
            // any reply longer than one byte will do; on timeout every process is stopped and the
            // test fails.
            if (!Wait(() => Ready ? Send(9999, AliveStatus).SequenceEqual(AliveStatus) : Send(9999, AliveStatus).Length > 1, 60))
            {
                Dispose();
                Assert.Fail("the host did not answer");
            }
            return this;
        }

        public byte[] Send(int ID, byte[] Command, string Text = "")
        {
            // The payload is the command bytes followed directly by the UTF-8 bytes of Text.
            return C_Client.SendData(ID, Command.Concat(Encoding.UTF8.GetBytes(Text)).ToArray());
        }

        public string SendText(int ID, byte[] Command, string Text = "")
        {
            return Encoding.UTF8.GetString(Send(ID, Command, Text));
        }

        public string Log
        {
            // All files of the log folder joined together; GetFiles throws if the folder does not
            // exist yet.
            get { return string.Concat(Directory.GetFiles(Path.Combine(App, "Log", "One Dragon Center")).Select(File.ReadAllText)); }
        }

        private string ValuesFile(string Key)
        {
            // Each key is a folder, for example SOFTWARE\Foo becomes
            // registry/LocalMachine/software/foo/values.xml.
            return Path.Combine(Folder, "registry", "LocalMachine", Key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        /// <summary>A value of HKEY_LOCAL_MACHINE\Key as mono keeps it on disk; null when it is missing.</summary>
        public string Registry(string Key, string Name)
        {
            try
            {
                // A missing file or folder raises an IOException, and unreadable XML an
                // XmlException; both are answered with null, just as a missing name is.
                XElement value = XElement.Load(ValuesFile(Key)).Elements("value").FirstOrDefault(x => (string)x.Attribute("name") == Name);
                return value == null ? null : value.Value;
            }
            catch (IOException) { return null; }
            catch (System.Xml.XmlException) { return null; }
        }

        /// <summary>Writes a string or int value of HKEY_LOCAL_MACHINE\Key while the host is not running.</summary>
        public void SetRegistry(string Key, string Name, object Value)
        {
            string file = ValuesFile(Key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Any entry of that name is removed first, so a value is never written twice; an int
            // is stored as int, and any other value as the string from ToString.
            values.Elements("value").Where(x => (string)x.Attribute("name") == Name).Remove();
            values.Add(new XElement("value", new XAttribute("name", Name), new XAttribute("type", Value is int ? "int" : "string"), Value.ToString()));
            values.Save(file);
        }

        public static bool Wait(Func<bool> Condition, int Seconds)
        {
            // Returns true as soon as Condition does, or false after the timeout; an exception
            // thrown by Condition is not caught and ends the wait.
            return SpinWait.SpinUntil(Condition, Seconds * 1000);
        }

        public void Dispose()
        {
            // Service is always set by the constructor, so it needs no null check; an error while
            // deleting Folder is ignored.
            if (Process != null && !Process.HasExited) Process.Kill();
            StopServer();
            if (!Service.HasExited) Service.Kill();
            if (Explorer != null) Explorer.Kill();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
