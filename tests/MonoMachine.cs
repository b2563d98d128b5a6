/*
 * Gives tests a private Mono machine: the static constructor fixes process-wide settings once,
 * each instance points TMPDIR, the event log and an emptied SYSTEM tree at its own folder, helpers
 * seed and read FTDI latency values, run programs and poll /proc, and Dispose kills the processes
 * its lock files name before removing the folder.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Gives each test its own temp and event-log folders, and an emptied registry: Mono reads
    /// MONO_REGISTRY_PATH once a process, so that folder is one for the whole run (a new one each run).
    /// Child processes inherit them, with stubs/ on PATH; services a test started are stopped after it.
    /// </summary>
    public abstract class MonoMachine : IDisposable
    {
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// New each run; xUnit makes a new instance for each test, so Dir is new for each test.
        /// </summary>
        private static readonly string TempRoot = Path.Combine(Bin, "machine", Guid.NewGuid().ToString("N"));
        protected readonly string Dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));

        static MonoMachine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TempRoot, "registry"));
            // Lets Mono map Windows-style paths, with backslashes and any letter case, onto Unix
            // files.
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            // Prepended so the stubs win over programs of the same name; ':' is the Unix PATH
            // separator.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Bin, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        protected MonoMachine()
        {
            Directory.CreateDirectory(Dir);
            // Path.GetTempPath reads TMPDIR on Unix, so the service stub's lock files land under
            // Dir, where Dispose finds them.
            Environment.SetEnvironmentVariable("TMPDIR", Dir);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Dir, "log"));
            // With false, there is no error when SYSTEM is absent.
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
        }

        /// <summary>
        /// An int is stored as a DWORD value and a string as a string value, so tests can seed
        /// either type.
        /// </summary>
        protected static void Seed(string controlSet, string device, object latency)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Instance(controlSet, device) + "\\Device Parameters"))
                key.SetValue("LatencyTimer", latency);
        }

        protected static string Instance(string controlSet, string device)
        {
            return "SYSTEM\\" + controlSet + "\\Enum\\FTDIBUS\\" + device + "\\0000";
        }

        /// <summary>
        /// Returned boxed as stored, so the int 2 doesn't equal a string "2".
        /// </summary>
        protected static object Latency(string controlSet, string device)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Instance(controlSet, device) + "\\Device Parameters"))
                return key.GetValue("LatencyTimer");
        }

        /// <summary>The messages of the Application log's entries.</summary>
        protected static string[] Log()
        {
            if (!EventLog.Exists("Application"))
                return new string[0];
            using (var log = new EventLog("Application"))
                return log.Entries.Cast<EventLogEntry>().Select(entry => entry.Message).ToArray();
        }

        protected static string Run(string file, string arguments, out int exitCode)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                // Closed so a child that reads input sees its end instead of waiting.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                exitCode = p.ExitCode;
                return output;
            }
        }

        protected static bool Alive(string lockFile)
        {
            try
            {
                // In stat the state follows the parenthesised command name, so ") Z " marks a
                // zombie; a missing lock file or process throws IOException and counts as dead.
                return !File.ReadAllText("/proc/" + File.ReadAllText(lockFile).Trim() + "/stat").Contains(") Z ");
            }
            catch (IOException)
            {
                return false;
            }
        }

        protected static bool WaitFor(Func<bool> condition)
        {
            // About 15 seconds of 100 ms polls; the last check runs again so a success after the
            // final sleep still counts.
            for (int i = 0; i < 150 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            foreach (string lockFile in Directory.GetFiles(Dir, "*.lock", SearchOption.AllDirectories))
            {
                Run("kill", File.ReadAllText(lockFile).Trim(), out int _);
                WaitFor(() => !Alive(lockFile));
            }
            Directory.Delete(Dir, true);
        }
    }
}
