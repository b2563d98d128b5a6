/*
 * Runs as a Windows service that checks every 20 seconds that each FTDIBUS device under three HKLM
 * control sets has a "Device Parameters" LatencyTimer value of 2, and writes 2 wherever it differs
 * or is missing. A thread-pool timer calls SetupECGDrivers through tmrPoll_Tick, and a flag skips
 * a tick while the previous one is still running. Any unhandled exception is written to the
 * Application event log and ends the process with exit code 1. An access or security failure
 * inside the walk is logged and makes SetupECGDrivers return false, which the tick ignores.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Threading;

namespace FTDILatencyAdjuster
{
    public class FTDILatencyAdjusterService : ServiceBase
    {
        public const string SERVICE_NAME = "FTDILatencyAdjuster";
        /// <summary>
        /// Created in OnStart; holding it in a field keeps the timer referenced so it is not
        /// garbage collected while the service runs.
        /// </summary>
        public System.Threading.Timer tmrPoll;

        /// <summary>
        /// Creates the event source on first use; a null log name registers it under the
        /// Application log. The entry is then written to the Application log on the local machine.
        /// </summary>
        private static void WriteToEventLog(String text, EventLogEntryType type)
        {
            if (!EventLog.SourceExists(SERVICE_NAME))
            {
                EventLog.CreateEventSource(SERVICE_NAME, null);
            }
            using (EventLog eventLog = new EventLog("Application", ".", "FTDILatencyAdjusterService"))
            {
                eventLog.WriteEntry(text, type);
            }
        }

        public FTDILatencyAdjusterService()
        {
            // Hooked before InitializeComponent so failures on any thread, including timer
            // callbacks, are logged before the process exits.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            InitializeComponent();
        }

        /// <summary>
        /// The timer fires again on a thread-pool thread even if the last callback has not
        /// returned, so a walk taking over 20 seconds would otherwise run twice at once.
        /// </summary>
        private bool TickStillHappening = false;

        private void tmrPoll_Tick(object state)
        {
            if (TickStillHappening) return;
            TickStillHappening = true;
            try
            {
                SetupECGDrivers();
            }
            catch (Exception ex)
            {
                WriteToEventLog(ex.ToString(), EventLogEntryType.Error);
                // Ending the whole process stops the service, so the flag is never reset on this
                // path.
                Environment.Exit(1);
            }
            // Reached after a normal return, including when SetupECGDrivers returns false, so the
            // next tick runs again.
            TickStillHappening = false;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            WriteToEventLog(e.ExceptionObject.ToString(), EventLogEntryType.Error);
            Environment.Exit(1);
        }

        protected override void OnStart(string[] args)
        {
            // Due time 0 runs the first check at once; period 20000 ms repeats it every 20
            // seconds.
            tmrPoll = new Timer(tmrPoll_Tick, null, 0, 20000);
        }

        protected override void OnStop()
        {
        }

        /// <summary>
        /// Sets up the key in the LOCAL MACHINE node of the registry that adjusts the value of the LatencyTimer to the
        /// value 2 milliseconds. The idea is that it does this automatically as this is the required value for the ECG
        /// RJ and may not be the default LatencyTimer for Windows.
        /// </summary>
        public static bool SetupECGDrivers()
        {
            // to be honest don't know if we need to go through these extra loops - but no harm in being rigorous.
            string[] keyStrings = new String[] { "SYSTEM\\CurrentControlSet\\Enum\\FTDIBUS", "SYSTEM\\ControlSet001\\Enum\\FTDIBUS", "SYSTEM\\ControlSet002\\Enum\\FTDIBUS" };

            // A control set that lacks an FTDIBUS key opens as null and is skipped.
            for (int i = 0; i < keyStrings.Length; i++)
            {
                using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(keyStrings[i]))
                {
                    if (rootKey != null)
                    {
                        String[] rootSubKeys = rootKey.GetSubKeyNames();

                        for (int j = 0; j < rootSubKeys.Length; j++)
                        {
                            using (RegistryKey lvl2Keys = rootKey.OpenSubKey(rootSubKeys[j]))
                            {
                                if (lvl2Keys != null)
                                {
                                    String[] subSubKeys = lvl2Keys.GetSubKeyNames();

                                    // Each third-level subkey is probed for a "Device Parameters"
                                    // child; those without one are skipped.
                                    for (int k = 0; k < subSubKeys.Length; k++)
                                    {
                                        RegistryKey params_ = null;

                                        try
                                        {
                                            String regString = subSubKeys[k] + @"\Device Parameters";
                                            params_ = lvl2Keys.OpenSubKey(regString);

                                            if (params_ != null)
                                            {
                                                Object result = params_.GetValue("LatencyTimer");
                                                // A DWORD comes back as a boxed int, so a stored 2
                                                // matches and nothing is written. A value of 16, a
                                                // missing value (null) or a string "2" fails the
                                                // match and is rewritten.
                                                if (!Equals(result, 2))
                                                {
                                                    // The key is opened read-only first and reopened
                                                    // writable only when a change is needed. The
                                                    // read-only handle is disposed before params_ is
                                                    // overwritten.
                                                    params_.Dispose();
                                                    params_ = lvl2Keys.OpenSubKey(regString, true);
                                                    if (params_ != null)
                                                    {
                                                        // An int argument writes a REG_DWORD, and each write
                                                        // logs one Information entry.
                                                        params_.SetValue("LatencyTimer", 2);
                                                        WriteToEventLog("Latency for FTDI set to 2.", EventLogEntryType.Information);
                                                    }
                                                }
                                            }
                                        }
                                        catch (System.Security.SecurityException ex)
                                        {
                                            WriteToEventLog(ex.ToString(), EventLogEntryType.Error);
                                            // The first denied key aborts the whole walk, leaving
                                            // later devices and control sets unchecked.
                                            return false;
                                        }
                                        catch (UnauthorizedAccessException ex)
                                        {
                                            WriteToEventLog(ex.ToString(), EventLogEntryType.Error);
                                            return false;
                                        }
                                        finally
                                        {
                                            // Disposes whichever handle params_ holds, read-only
                                            // or writable, including on the early returns above.
                                            if (params_ != null)
                                                params_.Dispose();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }
            // True means the walk finished without an access error, even if nothing was changed or
            // no FTDIBUS key existed.
            return true;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Called last so the base class releases its own resources after this class.
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "FTDILatencyAdjusterService";
        }
    }
}
