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

		public ServiceController(string name)
		{
			this.name = name;
			record = Path.Combine(Path.GetTempPath(), "sc", name);
			lockFile = record + ".lock";
		}

		/// <summary>
		/// Running from when mono-service, past the service's OnStart, catches SIGTERM until its process
		/// ends, else Stopped; throws InvalidOperationException for a service sc.exe didn't record.
		/// </summary>
		public ServiceControllerStatus Status
		{
			get
			{
				if (!File.Exists(record))
					throw new InvalidOperationException("Service " + name + " was not found");
				return Runs() ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
			}
		}

		private bool Runs()
		{
			try
			{
				string[] status = File.ReadAllLines("/proc/" + File.ReadAllText(lockFile).Trim() + "/status");
				string caught = status.First(line => line.StartsWith("SigCgt:")).Substring(7).Trim();
				return !status.Any(line => line.StartsWith("State:\tZ")) && (Convert.ToUInt64(caught, 16) & 0x4000) != 0;
			}
			catch (IOException)
			{
				return false;
			}
		}

		public void Start()
		{
			if (Status == ServiceControllerStatus.Running)
				throw new InvalidOperationException("Service " + name + " is already running");
			string binPath = File.ReadAllText(record).Trim();
			if (!File.Exists(binPath))
				throw new InvalidOperationException("Service " + name + " has no binary at " + binPath);
			using (Process p = Process.Start("mono-service", string.Format("-l:{0} \"{1}\"", lockFile, binPath)))
				p.WaitForExit();
			WaitFor(true);
		}

		/// <summary>
		/// Sends SIGTERM, on which mono-service calls OnStop, and returns once it has ended and let go
		/// of its lock file.
		/// </summary>
		public void Stop()
		{
			if (Status != ServiceControllerStatus.Running)
				throw new InvalidOperationException("Service " + name + " is not running");
			using (Process p = Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()))
				p.WaitForExit();
			WaitFor(false);
		}

		private void WaitFor(bool running)
		{
			for (int i = 0; Runs() != running; i++)
			{
				if (i == 150)
					throw new InvalidOperationException("Service " + name + " did not " + (running ? "start" : "stop"));
				Thread.Sleep(100);
			}
		}

		public void Dispose()
		{
		}
	}
}
