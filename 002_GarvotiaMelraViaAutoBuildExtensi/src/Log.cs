using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

using Garvotia.MelraVia.BuildControl;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// The AutoBuild log: the "Garvotia Autobuild" output pane, written from any thread. It is also
    /// the reporter handed to the build-control library. Warnings and errors start with "WARNING:"
    /// and "ERROR:", the shapes the output classifier colours.
    /// </summary>
    internal sealed class Log : IBuildControlReporter
    {
        readonly AutoBuildSettings m_settings;
        IVsOutputWindowPane? m_pane;

        public Log(AutoBuildSettings settings)
        {
            m_settings = settings;
        }

        /// <summary>
        /// Empties the pane and, when OpenOutputWindowAutomatically is set, brings it to the front.
        /// </summary>
        public async Task Clear()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var pane = GetPane();
            if (pane == null)
                return;
            pane.Clear();
            if (m_settings.OpenOutputWindowAutomatically)
                pane.Activate();
        }

        /// <summary>
        /// Without arguments the text is written as it is, so process output with braces is safe.
        /// </summary>
        public void AppendLine(string format, params object[] args)
        {
            string line = args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
            if (!m_settings.UseVisualStudioOutputLog)
            {
                Trace.WriteLine(line);
                return;
            }
            GetPane()?.OutputStringThreadSafe(line + Environment.NewLine);
        }

        public void ShowStatusMessage(string message)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (Package.GetGlobalService(typeof(SVsStatusbar)) is IVsStatusbar statusBar)
                    statusBar.SetText(message);
            }).Task.Watch();
        }

        public void FailedToLoadFile(string fileName)
        {
            AppendLine("ERROR: Failed to load file {0}", fileName);
        }

        public void FailedToLoadFile(string fileName, string reason)
        {
            AppendLine("ERROR: Failed to load file {0}: {1}", fileName, reason);
        }

        /// <summary>
        /// Verbose level 0 leaves out the library's plain progress lines; warnings and errors are
        /// always written.
        /// </summary>
        public void Report(string format, params object[] args)
        {
            if (m_settings.VerboseLevel > 0)
                AppendLine(format, args);
        }

        public void ReportWarning(string format, params object[] args)
        {
            AppendLine("WARNING: " + format, args);
        }

        public void ReportError(string format, params object[] args)
        {
            AppendLine("ERROR: " + format, args);
        }

        /// <summary>
        /// The pane is created by the package at start-up; it is looked up once, on the UI thread.
        /// </summary>
        IVsOutputWindowPane? GetPane()
        {
            if (m_pane == null)
            {
                ThreadHelper.JoinableTaskFactory.Run(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (Package.GetGlobalService(typeof(SVsOutputWindow)) is IVsOutputWindow outputWindow)
                    {
                        var guid = GuidList.guidOutputPane;
                        outputWindow.GetPane(ref guid, out m_pane);
                    }
                });
            }
            return m_pane;
        }
    }
}
