using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// MSBuild logger that records the warnings and errors of a component's build, with stage
    /// Build, in the component's warning log. ComponentFile.Build passes its parameters as
    /// "logfile;component;subsystem;module".
    /// </summary>
    public class WarningLogger : Logger
    {
        private string m_logFile;
        private ErrorStats m_errorStats;

        /// <summary>
        /// Reads the parameters, keeps the entries of other stages already in the log and listens
        /// for warnings and errors.
        /// </summary>
        public override void Initialize(IEventSource eventSource)
        {
            var parameters = Parameters.Split(';');
            m_logFile = parameters[0];
            m_errorStats = new ErrorStats(parameters[2], parameters[3], parameters[1]);

            var logFile = new FileInfo(m_logFile);
            if (logFile.Exists)
            {
                foreach (var entry in ErrorStats.LoadFromFile(logFile).GetWarnings())
                {
                    if (entry.Stage != ErrorEntryStage.Build)
                        m_errorStats.AddEntry(entry);
                }
            }

            eventSource.WarningRaised += (sender, e) => m_errorStats.AddWarning(ErrorEntryStage.Build, e.ProjectFile, e.File, e.LineNumber, e.ColumnNumber, e.Code, e.Message);
            eventSource.ErrorRaised += (sender, e) => m_errorStats.AddError(ErrorEntryStage.Build, e.ProjectFile, e.File, e.LineNumber, e.ColumnNumber, e.Code, e.Message);
        }

        /// <summary>
        /// Writes the log file.
        /// </summary>
        public override void Shutdown()
        {
            m_errorStats.SaveToDisk(m_logFile);
        }
    }
}
