/*
 * Shuts down running product services and processes before a cleanup. It stops two Windows
 * services, then kills every process whose name starts with "Garvotia"; if anything throws along
 * the way, it falls back to running the command-line kill tool shipped beside the SDK and logs its
 * result.
 */
using Garvotia.MelraVia.BuildControl;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	internal static class ProcessKiller
	{

		public static async Task TerminateDestinationProcesses(DirectoryInfo sdkDir, Log log)
		{
			Process[]? processes = null;
			try
			{
				await StopService("GarvotiaAppLogService", log);
				await StopService("GarvotiaAccessServer", log);
				log.AppendLine("Stopping GARVOTIA processes...");
				processes = Process.GetProcesses();
				foreach (var proc in processes)
				{
					// Matches processes whose name starts with "Garvotia", case-sensitively.
					if (proc.ProcessName.StartsWith("Garvotia"))
					{
						proc.Kill();
					}
					proc.Dispose();
				}
			}
			catch (System.Exception ex)
			{
				// Any failure, including a kill refused for one process, abandons the loop and
				// falls back to the kill tool for the rest; the process objects are disposed all the same.
				foreach (var proc in processes ?? System.Array.Empty<Process>())
					proc.Dispose();
				log.AppendLine(
					"WARNING: Killing GARVOTIA processes failed, trying to stop them using GarvotiaKill instead... ({0})",
					ex.Message);

				await TerminateDestinationProcessesWithGarvotiaKill(sdkDir, log);
			}
		}

		/// <summary>
		/// Stops one service if it is running and waits up to four seconds for it to stop. A
		/// service that is absent, which makes the first status query throw
		/// InvalidOperationException, or already stopped is skipped silently; other non-running
		/// states are left alone.
		/// </summary>
		private static async Task StopService(string serviceName, Log log)
		{
			ServiceController? serviceController = null;
			try
			{
				serviceController = new ServiceController(serviceName);
				if (serviceController.Status == ServiceControllerStatus.Stopped)
				{
					serviceController.Dispose();
					return;
				}
			}
			catch (System.InvalidOperationException)
			{
				serviceController?.Dispose();
				return;
			}

			using (serviceController)
			{
				if (serviceController.Status != ServiceControllerStatus.Running)
					return;

				log.AppendLine("Stopping service {0}...", serviceController.DisplayName);

				// The stop request and the wait run on a pool thread so the awaiting caller is not
				// blocked for up to four seconds.
				await Task.Run(() =>
				{
					var maxSeconds = System.TimeSpan.FromSeconds(4);
					serviceController.Stop();
					serviceController.WaitForStatus(ServiceControllerStatus.Stopped, maxSeconds);
				});
				if (serviceController.Status != ServiceControllerStatus.Stopped)
				{
					log.AppendLine("WARNING: Service '{0}' failed to stop in time, the cleanup may fail", serviceController.DisplayName);
				}
			}
		}

		/// <summary>
		/// Locates the kill tool by stripping the last three characters, meant as "SDK", from the
		/// SDK folder name and looking in a sibling folder: "C:\X\FooSDK" leads to
		/// "C:\X\Foo\bin\GarvotiaKill.exe". The folder name needs at least three characters and a
		/// parent folder.
		/// </summary>
		internal static async Task TerminateDestinationProcessesWithGarvotiaKill(DirectoryInfo sdkDir, Log log)
		{
			var productName = sdkDir.Name.Substring(0, sdkDir.Name.Length - "SDK".Length);
			var baseDir = sdkDir.Parent;

			var nmxkill = Path.Combine(baseDir.FullName, productName, "bin", "GarvotiaKill.exe");

			if (File.Exists(nmxkill))
			{
				log.AppendLine("Terminating running GARVOTIA processes...");
				// The tool is run with its own folder as the working directory and a ten-second
				// limit; a timeout or cancellation only produces a warning.
				var res = await Task.Run(() => CommandLineProgramProcess.RunProgram(
					nmxkill,
					Path.GetDirectoryName(nmxkill)!,
					"-kill * -stopAppLog -quiet",
					System.TimeSpan.FromSeconds(10)));
				if (res.HasTimedOut || res.WasCancelled)
				{
					log.AppendLine("WARNING: GarvotiaKill failed to complete in time. If there are GARVOTIA processes running, the cleanup may fail");
				}
				else
				{
					if (res.ExitCode != 0)
					{
						log.AppendLine("WARNING: GarvotiaKill exited with status code {0}", res.ExitCode);
						if (!string.IsNullOrEmpty(res.StandardError))
						{
							log.AppendLine(res.StandardError);
						}
					}
					log.AppendLine(res.StandardOutput);
				}
			}
			else
			{
				log.AppendLine("WARNING: GarvotiaKill not available. Cannot terminate GARVOTIA processes");
			}
		}
	}
}
