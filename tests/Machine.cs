using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A stand-in Windows machine in a folder of its own, also the user's home, with the programs
    /// started on it through stubs/run as the README starts them, and their windows answered
    /// through xdotool.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public const string Title = "Example Printer Driver Uninstaller";
        public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Bin = Path.Combine(Repo, "bin");
        public readonly string Root = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid().ToString("N"));

        private readonly System.Collections.Generic.List<Process> started = new System.Collections.Generic.List<Process>();
        private readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

        public Machine()
        {
            Directory.CreateDirectory(Root);
        }

        public string this[string path] { get { return Path.Combine(Root, path); } }

        public Process Start(string program, string arguments = "", string user = null)
        {
            string run = Path.Combine(Repo, "stubs", "run");
            ProcessStartInfo info = user == null
                ? new ProcessStartInfo(run, program + " " + arguments)
                : new ProcessStartInfo("setpriv", "--reuid=" + user + " --regid=" + user + " --clear-groups " + run + " " + program + " " + arguments);
            info.UseShellExecute = false;
            info.EnvironmentVariables["STANDIN_MACHINE"] = Root;
            info.EnvironmentVariables["HOME"] = Root;
            info.EnvironmentVariables["MONO_ENV_OPTIONS"] = "--trace=M:System.Windows.Forms.MessageBox:Show";
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            started.Add(process);
            return process;
        }

        /// <summary>
        /// What the programs started here printed, once they have all ended: Mono traces each
        /// MessageBox.Show into it with its text.
        /// </summary>
        public string Output()
        {
            foreach (Process process in started) process.WaitForExit();
            lock (output) return output.ToString();
        }

        /// <summary>Runs the program to its end and gives its exit code.</summary>
        public int Run(string program, string arguments = "")
        {
            Process process = Start(program, arguments);
            Assert.True(process.WaitForExit(60000), program + " did not exit");
            return process.ExitCode;
        }

        /// <summary>Setup.exe Install from bin/, then the example driver's stand-in installer.</summary>
        public Machine WithDriver()
        {
            Run(Path.Combine(Bin, "Setup.exe"), "Install");
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Repo, "stubs", "install-driver")) { UseShellExecute = false };
            info.EnvironmentVariables["STANDIN_MACHINE"] = Root;
            Process.Start(info).WaitForExit();
            return this;
        }

        /// <summary>
        /// Waits for the newest of at least <paramref name="windows"/> shown windows with this
        /// title and presses the key in it.
        /// </summary>
        public static void Press(string title, string key, int windows = 1)
        {
            for (int i = 0; i < 600; i++)
            {
                string[] ids = Shell("xdotool", "search --onlyvisible --name \"^" + title + "$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (ids.Length >= windows)
                {
                    Thread.Sleep(500);
                    Shell("xdotool", "windowfocus --sync " + ids.Last() + " key " + key);
                    return;
                }
                Thread.Sleep(200);
            }
            Assert.Fail("no window \"" + title + "\"");
        }

        /// <summary>Waits until no program started from this machine's folder is running.</summary>
        public void WaitForPrograms()
        {
            for (int i = 0; i < 600 && Directory.GetDirectories("/proc").Any(RunsHere); i++)
            {
                Thread.Sleep(200);
            }
            Assert.False(Directory.GetDirectories("/proc").Any(RunsHere), "a program is still running");
        }

        /// <summary>The values of a key under HKEY_LOCAL_MACHINE as "type:value", or null when it is missing.</summary>
        public System.Collections.Generic.Dictionary<string, string> Registry(string key)
        {
            string folder = Path.Combine(this["Registry/LocalMachine"], key.Replace('\\', '/').ToLowerInvariant());
            if (!Directory.Exists(folder)) return null;
            return XDocument.Load(Path.Combine(folder, "values.xml")).Root.Elements("value")
                .ToDictionary(v => (string)v.Attribute("name"), v => (string)v.Attribute("type") + ":" + v.Value);
        }

        public static string Shell(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) info.EnvironmentVariables["DISPLAY"] = ":99";
            Process p = Process.Start(info);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            Shell("pkill", "-f " + Root);
            Shell("cancel", "-a");
            Shell("lpadmin", "-x Example_Printer_1");
            Shell("lpadmin", "-x Example_Printer_2");
            Directory.Delete(Root, true);
        }

        private bool RunsHere(string proc)
        {
            try { return Path.GetFileName(proc).All(char.IsDigit) && File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(Root); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static string FindRepo(string folder)
        {
            while (!File.Exists(Path.Combine(folder, "WindowsDriverSetup.sln"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
