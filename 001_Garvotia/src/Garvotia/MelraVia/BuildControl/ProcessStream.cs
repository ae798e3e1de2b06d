using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// Reads the standard output and error of a started process in the background, so that a
    /// full pipe cannot block the process.
    /// </summary>
    public class ProcessStream
    {
        readonly StringBuilder m_standardOutput = new StringBuilder();
        readonly StringBuilder m_standardError = new StringBuilder();
        Task m_outputReader;
        Task m_errorReader;
        Process m_process;

        public string StandardOutput
        {
            get { lock (m_standardOutput) return m_standardOutput.ToString(); }
        }

        public string StandardError
        {
            get { lock (m_standardError) return m_standardError.ToString(); }
        }

        /// <summary>
        /// Starts reading both streams of the process.
        /// </summary>
        public void Read(Process process)
        {
            m_process = process;
            m_outputReader = Task.Run(() => Copy(process.StandardOutput, m_standardOutput));
            m_errorReader = Task.Run(() => Copy(process.StandardError, m_standardError));
        }

        /// <summary>
        /// Once the process has exited, waits until the readers have drained the streams; while it
        /// still runs (a time-out) it returns at once. May be called more than once.
        /// </summary>
        public void Stop()
        {
            if (m_process == null || !m_process.HasExited)
                return;
            try
            {
                // A child process that inherited the pipes may keep them open after the exit.
                Task.WaitAll(new[] { m_outputReader, m_errorReader }, 10000);
            }
            catch (System.AggregateException)
            {
                // A stream closed by a killed process ends its reader.
            }
        }

        static void Copy(System.IO.StreamReader reader, StringBuilder target)
        {
            var buffer = new char[4096];
            int count;
            while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (target)
                    target.Append(buffer, 0, count);
            }
        }
    }
}
