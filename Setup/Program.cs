using FTDILatencyAdjuster;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace Setup
{
	class Program
	{
		/// <summary>
		/// Returns null when the service does not exist, where ServiceController.Status throws
		/// InvalidOperationException.
		/// </summary>
		private static ServiceControllerStatus? GetServiceStatus()
		{
			ServiceController sc = null;
			try
			{
				sc = new ServiceController(FTDILatencyAdjusterService.SERVICE_NAME);
				return sc.Status;
			}
			catch (InvalidOperationException)
			{
				return null;
			}
			finally
			{
				if (sc != null) sc.Dispose();
			}
		}

		private static bool StartService()
		{
			using (ServiceController sc = new ServiceController(FTDILatencyAdjusterService.SERVICE_NAME))
			{
				try
				{
					sc.Start();
					return true;
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex.ToString());
					return false;
				}
			}
		}

		private static bool StopService()
		{
			using (ServiceController sc = new ServiceController(FTDILatencyAdjusterService.SERVICE_NAME))
			{
				try
				{
					sc.Stop();
					sc.WaitForStatus(ServiceControllerStatus.Stopped);
					return true;
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex.ToString());
					return false;
				}
			}
		}

		// ======================================================================

		private static string GetParentDirectory(string path)
		{
			// Returns null for drive roots such as "C:\"; otherwise keeps the trailing separator,
			// so "C:\a\b\" gives "C:\a\".
			if (path.Length <= 3 && path.IndexOf(':') >= 0) return null; // Probably a drive (C:\)

			char[] separators = new[] { '\\', '/' };

			if (path.LastIndexOfAny(separators) == path.Length - 1)
				path = path.Substring(0, path.Length - 1);

			return path.Substring(0, path.LastIndexOfAny(separators) + 1);
		}

		static int Main(string[] args)
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			string setupDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\FTDILatencyAdjuster";
			if (args.Length > 0)
				setupDir = args[0]; // Override for development

			// Read once before copying, because the service must be stopped first so its exe can
			// be overwritten; the same value later decides whether to register it.
			var serviceStatus = GetServiceStatus();
			if (serviceStatus != null && serviceStatus.Value != ServiceControllerStatus.Stopped)
			{
				Console.WriteLine("Stopping Service");
				if (!StopService())
				{
					Console.Error.WriteLine("Couldn't stop installed service");
					Console.WriteLine("\nPress any key to continue");
					Console.ReadKey(true);
					return 1;
				}
			}

			// Installed for convenience, then dynamically pass path to main service exe project
			var thisSetupLocation = typeof(Setup.Program).Assembly.Location;// FTDILatencyAdjusterService.exe\Setup\bin\Debug\Setup.exe
			// Deciding by whether this exe runs from a "\Program Files" path: anywhere else it
			// copies itself and the service exe into setupDir, otherwise setupDir becomes its own
			// folder.
			if (!thisSetupLocation.Contains("\\Program Files"))
			{
				var mainServiceLocation = typeof(FTDILatencyAdjusterService).Assembly.Location; // FTDILatencyAdjusterService.exe\FTDILatencyAdjusterService\bin\Debug\FTDILatencyAdjuster.exe

				while (true)
				{
					try
					{
						if (!Directory.Exists(setupDir))
							Directory.CreateDirectory(setupDir);

						File.Copy(thisSetupLocation, setupDir + "\\Setup.exe", true);
						File.Copy(mainServiceLocation, string.Format("{0}\\{1}.exe", setupDir, FTDILatencyAdjusterService.SERVICE_NAME), true);
					}
					catch (IOException ex)
					{
						// Only a sharing violation, found by its HResult (ERROR_SHARING_VIOLATION), is
						// retried; it retries every 200 ms with no limit, and any other
						// IOException is rethrown.
						if (ex.HResult == unchecked((int)0x80070020))
						{
							// For some reason doesn't get released even after process completes
							Thread.Sleep(200);
							Console.WriteLine("Did a sleep (200)");
							continue;
						}
						else
							throw ex;
					}
					break;
				}
			}
			else
			{
				// Setup has been installed, update setupDir to the right path
				setupDir = GetParentDirectory(thisSetupLocation);
				// Strips that trailing separator so setupDir has the same shape as the default
				// path.
				setupDir = setupDir.Substring(0, setupDir.Length - 1); // GetParentDirectory returns a string ending in \ (for convenience with paths)
			}

			// A null status means the service is not registered; an existing service is left as
			// registered and only restarted.
			if (serviceStatus == null)
			{
				Console.WriteLine("Service isn't yet installed");
				using (var p = new Process())
				{
					// sc.exe needs the space after each "key=". The service is created pointing at
					// "setupDir\FTDILatencyAdjuster.exe", the same name the copy step writes, its quotes
					// escaped so that they stay in the stored path, set to start automatically and
					// depending on LanmanWorkstation.
					p.StartInfo = new ProcessStartInfo("sc.exe", string.Format("create {0} binPath= \"\\\"{1}\\{0}.exe\\\"\" start= auto type= own depend= LanmanWorkstation DisplayName= \"FTDI Latency Adjuster\"", FTDILatencyAdjusterService.SERVICE_NAME, setupDir));
					p.Start();
					p.WaitForExit();

					Console.WriteLine("Service install finished ({0})", p.ExitCode);
					if (p.ExitCode != 0)
					{
						Console.Error.WriteLine("Couldn't install service");
						Console.WriteLine("\nPress any key to continue");
						Console.ReadKey(true);
						return 1;
					}
				}
			}

			Console.WriteLine("Starting Service");
			if (!StartService())
			{
				Console.Error.WriteLine("Couldn't start installed service");
				Console.WriteLine("\nPress any key to continue");
				Console.ReadKey(true);
				return 1;
			}

			Console.WriteLine("Service installed successfully");
			return 0;
		}

		/// <summary>
		/// Waits for a key before exiting with 1 so the error stays readable in a console window
		/// that would otherwise close.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Console.Error.WriteLine(e.ExceptionObject.ToString());
			Console.WriteLine("\nPress any key to continue");
			Console.ReadKey(true);
			Environment.Exit(1);
		}

	}
}
