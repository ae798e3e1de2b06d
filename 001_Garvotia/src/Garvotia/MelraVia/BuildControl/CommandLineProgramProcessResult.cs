/*
 * Holds the outcome of one process run as filled in by CommandLineProgramProcess.RunProgram:
 * seconds from process start to exit, trimmed standard output and error, exit code, whether the
 * timeout or the cancellation token fired, and the encoding used for standard input, all set once
 * by the internal constructor.
 */
using System.Text;

namespace Garvotia.MelraVia.BuildControl
{
    public class CommandLineProgramProcessResult
    {
        internal CommandLineProgramProcessResult(float executionTime,
          string stdout, string stderr, int exitCode, bool timedOut, bool wasCancelled, Encoding standardInputEncoding)
        {
            ExecutionTime = executionTime;
            StandardOutput = stdout;
            StandardError = stderr;
            ExitCode = exitCode;
            HasTimedOut = timedOut;
            StandardInputEncoding = standardInputEncoding;
            WasCancelled = wasCancelled;
        }

        public float ExecutionTime { get; }
        public string StandardOutput { get; }
        public string StandardError { get; }
        public Encoding StandardInputEncoding { get; }
        public int ExitCode { get; }
        public bool HasTimedOut { get; }
        public bool WasCancelled { get; }
    }

}
