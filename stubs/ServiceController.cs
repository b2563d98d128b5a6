// Stand-in for the Windows Service Control Manager's ServiceController, compiled into Setup off Windows
// only, since Mono's own is not implemented on Unix. It serves the members Setup calls, for the services
// that stubs/sc.exe recorded in $TMPDIR/sc, and runs each under mono-service, which keeps its pid in
// $TMPDIR/sc/NAME.lock while it runs.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
	public class ServiceController : IDisposable
	{
		private readonly string name;
		private readonly string record;
		private readonly string lockFile;
		private readonly string stopping;

		public ServiceController(string name)
		{
			this.name = name;
			record = Path.Combine(Path.GetTempPath(), "sc", name);
			lockFile = record + ".lock";
			stopping = record + ".stopping";
		}

		/// <summary>
		/// StartPending until mono-service, past the service's OnStart, catches SIGTERM, then Running, and
		/// StopPending from Stop until its process ends, else Stopped; throws InvalidOperationException for
		/// a service sc.exe didn't record.
		/// </summary>
		public ServiceControllerStatus Status
		{
			get
			{
				if (!File.Exists(record))
					throw new InvalidOperationException("Service " + name + " was not found");
				try
				{
					string[] status = File.ReadAllLines("/proc/" + File.ReadAllText(lockFile).Trim() + "/status");
					string caught = status.First(line => line.StartsWith("SigCgt:")).Substring(7).Trim();
					if (status.Any(line => line.StartsWith("State:\tZ")))
						return ServiceControllerStatus.Stopped;
					if (File.Exists(stopping))
						return ServiceControllerStatus.StopPending;
					return (Convert.ToUInt64(caught, 16) & 0x4000) != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
				}
				catch (IOException)
				{
					return ServiceControllerStatus.Stopped;
				}
			}
		}

		/// <summary>
		/// Runs the image path sc.exe recorded, quoted or bare, from its folder, since mono-service takes
		/// no path with a space, and returns once the service is Running.
		/// </summary>
		public void Start()
		{
			if (Status != ServiceControllerStatus.Stopped)
				throw new InvalidOperationException("An instance of service " + name + " is already running");
			string binPath = File.ReadAllText(record).Trim().Trim('"');
			if (!File.Exists(binPath))
				throw new InvalidOperationException("Service " + name + " has no binary at " + binPath);
			File.Delete(stopping);
			var info = new ProcessStartInfo("mono-service", string.Format("-l:{0} \"{1}\"", lockFile, Path.GetFileName(binPath))) { WorkingDirectory = Path.GetDirectoryName(binPath) };
			using (Process p = Process.Start(info))
				p.WaitForExit();
			WaitForStatus(ServiceControllerStatus.Running, 150);
		}

		/// <summary>
		/// Sends SIGTERM, on which mono-service calls OnStop, and returns at once: the service is
		/// StopPending until its process ends.
		/// </summary>
		public void Stop()
		{
			if (Status != ServiceControllerStatus.Running)
				throw new InvalidOperationException("Service " + name + " is not running");
			File.WriteAllText(stopping, "");
			using (Process p = Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()))
				p.WaitForExit();
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus)
		{
			WaitForStatus(desiredStatus, int.MaxValue);
		}

		private void WaitForStatus(ServiceControllerStatus desiredStatus, int tries)
		{
			for (int i = 0; Status != desiredStatus; i++)
			{
				if (i == tries)
					throw new InvalidOperationException("Service " + name + " did not reach " + desiredStatus);
				Thread.Sleep(100);
			}
		}

		public void Dispose()
		{
		}
	}
}
