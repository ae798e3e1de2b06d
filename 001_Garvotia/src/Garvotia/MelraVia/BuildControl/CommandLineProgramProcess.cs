using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Text;
using System;
using System.IO;

namespace Garvotia.MelraVia.BuildControl
{
    // ReSharper disable InconsistentNaming

    public class CommandLineProgramProcess
    {
        /// <summary>
        /// Static helpers only.
        /// </summary>
        private CommandLineProgramProcess() { }

        /// <summary>
        /// Runs the program.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="workingDirectory">The working directory - if null Environment.CurrentDirectory is used</param>
        /// <param name="args">The args.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        public static CommandLineProgramProcessResult RunProgram(string command, string workingDirectory, string args, CancellationToken cancellationToken)
        {
            // TimeSpan.MaxValue is clamped to int.MaxValue milliseconds below, about 24.8 days.
            return RunProgram(command, workingDirectory, args, TimeSpan.MaxValue, cancellationToken);
        }

        /// <summary>
        /// Runs an process and waits until it is finished, but with a timout timespan
        /// </summary>
        /// <param name="command">The commandline.</param>
        /// <param name="workingDirectory">The working directory - if null Environment.CurrentDirectory is used</param>
        /// <param name="args">The arguments.</param>
        /// <param name="timeout">Maximum time to wait before killing the process completely.</param>
        /// <returns></returns>
        public static CommandLineProgramProcessResult RunProgram(string command, string workingDirectory, string args, TimeSpan timeout)
        {
            return RunProgram(command, workingDirectory, args, timeout, CancellationToken.None);
        }

        /// <summary>
        /// Runs the program.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="workingDirectory">The working directory - if null Environment.CurrentDirectory is used</param>
        /// <param name="args">The args.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        public static CommandLineProgramProcessResult RunProgram(string command, string workingDirectory, string args, TimeSpan timeout,
          CancellationToken cancellationToken)
        {
            return RunProgram(command, workingDirectory, args, timeout, cancellationToken, null, null);
        }

        /// <summary>
        /// Runs the program.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="workingDirectory">The working directory - if null Environment.CurrentDirectory is used</param>
        /// <param name="args">The args.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="input">Optional standard input</param>
        /// <param name="inputEncoding">Encoding to use standard input.  Only used if input is specified.</param>
        /// <returns></returns>
        public static CommandLineProgramProcessResult RunProgram(string command, string workingDirectory, string args, TimeSpan timeout,
          CancellationToken cancellationToken, string input, Encoding inputEncoding = null)
        {
            bool hasTimedOut = false;
            ProcessStartInfo psi = new ProcessStartInfo(command)
            {
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // All three streams are redirected; stdin is closed after the input is written so the
            // child does not wait on it. The process is disposed when the method returns or throws.
            using Process process = Process.Start(psi);
            Debug.Assert(process != null, "Process.Start failed");

            IDisposable cancellationTokenRegistration = null;
            if (cancellationToken.CanBeCanceled)
            {
                // Cancellation kills the whole process tree, not only the direct child.
                cancellationTokenRegistration = cancellationToken.Register(() => TryKillProcess(process));
            }

            // Throws if the process has already exited.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (InvalidOperationException) { }

            ProcessStream outputBuffer = new ProcessStream();

            StreamWriter stdin;
            if (inputEncoding == null)
            {
                stdin = process.StandardInput;
            }
            else
            {
                // Wraps the raw stream to write input in the requested encoding.
                stdin = new StreamWriter(process.StandardInput.BaseStream, inputEncoding);
            }

            var encoding = stdin.Encoding;

            #region Read/Write process streams
            try
            {
                if (!string.IsNullOrEmpty(input))
                    stdin.Write(input);
                stdin.Close();

                // Output is read asynchronously, so a chatty child cannot block on a full pipe.
                outputBuffer.Read(process);

                // restrict timeout to int.MaxValue milliseconds
                int timeoutMs = int.MaxValue;
                // WaitForExit takes int milliseconds; larger spans would overflow the cast.
                if (timeout.TotalMilliseconds < int.MaxValue)
                    timeoutMs = (int)timeout.TotalMilliseconds;
                process.WaitForExit(timeoutMs);

                outputBuffer.Stop();

                //detekce neukonceneho procesu a jeho odklizeni
                if (!process.HasExited)
                {
                    hasTimedOut = true;
                    try
                    {
                        // It is possible that the process stopped since the HasExited call.
                        // As on cancellation, the whole process tree is killed.
                        TryKillProcess(process);
                        outputBuffer.Stop();
                    }
                    catch
                    {
                    }
                    process.WaitForExit();
                }
            }
            catch (Exception)
            {
                // TryKillProcess ignores a process that already exited, so the original
                // exception is rethrown.
                TryKillProcess(process);
                outputBuffer.Stop();
                throw;
            }
            finally
            {
                outputBuffer.Stop();          //we really should get rid of all unmanaged resources associated with this

                // ReSharper disable once PossibleNullReferenceException
                cancellationTokenRegistration?.Dispose();
            }

            #endregion

            // Valid only after exit, which the code above waits for.
            TimeSpan processTimeSpan = process.ExitTime - process.StartTime;
            float execTimeSec = (float)processTimeSpan.TotalSeconds;
            // Cancelled is taken from the token, so a run that ended normally just before cancel
            // reports cancelled.
            return new CommandLineProgramProcessResult(execTimeSec, outputBuffer.StandardOutput.Trim(),
                outputBuffer.StandardError.Trim(), process.ExitCode, hasTimedOut, cancellationToken.IsCancellationRequested, encoding);
        }


        /// <summary>
        /// Tries the kill process.
        /// </summary>
        /// <param name="proc">The process.</param>
        public static void TryKillProcess(Process proc)
        {
            try
            {
                if (proc == null) return;
                // Only a live process is killed, and any error is ignored.
                if (proc.HasExited) return;

                KillProcessTree(proc.Id);
            }
            catch (Exception)
            {
                // Without WMI (as on Mono) the children cannot be listed: the process itself is
                // still killed.
                try { proc.Kill(); } catch (Exception) { }
            }
        }


        /// <summary>
        /// Kills the process tree.
        /// </summary>
        /// <param name="pid">The pid.</param>
        private static void KillProcessTree(int pid)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
            ManagementObjectCollection moc = searcher.Get();
            foreach (ManagementBaseObject mo in moc)
            {
                KillProcessTree(Convert.ToInt32(mo["ProcessID"]));
            }

            try
            {
                Process proc = Process.GetProcessById(pid);
                proc.Kill();
            }
            catch (ArgumentException)
            {  // Process already exited.
            }
        }
        // ReSharper restore InconsistentNaming
    }
}
