/*
 * Keeps the build tree loaded from a root file up to date. The constructor does a forced first
 * load, and a file-system watcher then reports writes to *.abc files anywhere under the root
 * file's folder. Each write stamps a request time, and at most one background task at a time waits
 * for writes to settle, reloads, and raises RootLoaded if any pass replaced the tree. m_lock
 * guards the request time and the processing flag, which are shared between watcher threads and
 * that task. Reload lets callers load on demand; unless forced, the load is skipped when the
 * current root reports the file as already loaded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    sealed class RootFileLoader : IDisposable
    {
        readonly IBuildTool m_tool;
        readonly IBuildControlReporter m_log;
        readonly FileSystemWatcher m_rootFileWatcher;
        readonly object m_lock = new object();
        RootVM m_root;
        /// <summary>
        /// Environment.TickCount in milliseconds of the latest change notification. It is compared
        /// with the current tick count to decide whether changes have settled, and with a saved
        /// copy to detect changes that arrived during a reload.
        /// </summary>
        int m_lastRootFileReloadRequest;
        /// <summary>
        /// True while a reload task runs, so further notifications only update the request time
        /// instead of starting another task.
        /// </summary>
        bool m_isProcessingFileReloadRequest;
        
        public event EventHandler<EventArgs> RootLoaded;


        public RootFileLoader(string rootFile, IBuildTool tool)
        {
            RootFile = rootFile;
            m_tool = tool;
            m_log = tool.BuildControlReporter;
            m_rootFileWatcher = SetupWatcher();
            LoadBuildTree(force: true);
            // Change events are enabled even when the first load failed while reading, so a later
            // edit to the file still triggers a reload.
            m_rootFileWatcher.EnableRaisingEvents = true;
        }

        public string RootFile { get; }
        public RootVM Root => m_root;

        FileSystemWatcher SetupWatcher()
        {
            var watcher = new FileSystemWatcher
            {
                NotifyFilter = NotifyFilters.LastWrite,
                Filter = "*.abc",
                IncludeSubdirectories = true,
                EnableRaisingEvents = false,
                Path = Path.GetDirectoryName(RootFile)
            };
            watcher.Changed += AbcFileChanged;
            return watcher;
        }

        void AbcFileChanged(object sender, FileSystemEventArgs e)
        {
            RequestRootFileReload();
        }

        void RequestRootFileReload()
        {
            lock (m_lock)
            {
                // Every notification refreshes the stamp. When a task is already processing, it
                // will see the newer stamp and loop again, so no second task is started.
                m_lastRootFileReloadRequest = Environment.TickCount;
                if (m_isProcessingFileReloadRequest)
                    return;
            }

            // Nothing awaits the reload task, so Watch is what logs its exceptions.
            Task.Run(ProcessRootFileReloadRequest).Watch();
        }

        async Task ProcessRootFileReloadRequest()
        {
            int savedLastReloadRequest;
            lock (m_lock)
            {
                // Checked again under the lock, because two notifications can both pass the check
                // in RequestRootFileReload before either task sets the flag.
                if (m_isProcessingFileReloadRequest)
                    return;

                m_isProcessingFileReloadRequest = true;
                savedLastReloadRequest = m_lastRootFileReloadRequest;
            }
            try
            {
                var wasLoaded = false;

                do
                {
                    // Waits until no change has arrived for 500 ms and no Git operation is
                    // running (known once a root is loaded), so a burst of writes causes a single reload.
                    while (Environment.TickCount - m_lastRootFileReloadRequest < 500 || (Root != null && GitUtils.IsOperationOngoing(Root.RootFile)))
                    {
                        Thread.Sleep(300);
                    }

                    // Records which request this pass covers. For example, if the stamp saved here
                    // is 10000 and another write stamps 10200 during the load, then 10200 > 10000
                    // and the loop waits and reloads again.
                    savedLastReloadRequest = m_lastRootFileReloadRequest;
                    await m_tool.Log.Clear();
                    m_log.Report("{0} Reloading root file because it changed on disk", DateTime.Now.ToString("T", CultureInfo.CurrentCulture));
                    // wasLoaded stays true once any pass replaced the tree, so RootLoaded is
                    // raised once at the end even if a later pass found nothing new.
                    wasLoaded |= LoadBuildTree(force: false);
                }
                while (m_lastRootFileReloadRequest > savedLastReloadRequest);

                if (wasLoaded)
                {
                    RaiseRootLoaded();
                }
            }
            finally
            {
                // Always cleared, even on exceptions, so later changes can start a new reload; a
                // change that came while the flag was still set starts one now.
                lock (m_lock)
                    m_isProcessingFileReloadRequest = false;
                if (m_lastRootFileReloadRequest != savedLastReloadRequest)
                    RequestRootFileReload();
            }
        }

        /// <summary>
        /// A throwing subscriber is logged here instead of surfacing as a failure of the reload
        /// task.
        /// </summary>
        private void RaiseRootLoaded()
        {
            try
            {
                RootLoaded?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Diagnostics.LogException(ex);
            }
        }

        public bool Reload(bool force = false)
        {
            return LoadBuildTree(force);
        }

        /// <summary>
        /// Returns true only when a new tree replaced m_root. It returns false when skipped as
        /// already loaded, when reading throws, or when the new root did not load correctly.
        /// </summary>
        bool LoadBuildTree(bool force)
        {
            if (!force)
            {
                if (m_root?.IsFileAlreadyLoaded(RootFile) == true)
                    return false;
            }

            m_log.Report("Using root file {0}", RootFile);
            // The static counters are reset here and reported only after a successful load, so the
            // counts start from zero for this load.
            ComponentVM.Count = SubsystemVM.Count = ModuleVM.Count = 0;
            var rootFile = new RootFile();

            try
            {
                if (!m_tool.Settings.GetVersionFromWixFile || m_root?.RootFile.TryGetVersionFromWixFile() == null)
                    new VersionHelper();
                rootFile.Read(Path.GetDirectoryName(this.RootFile), Path.GetFileName(this.RootFile), m_log);
            }
            catch (Exception ex)
            {
                m_log.Report("Error loading root file: {0}", ex.Message);
                return false;
            }

            var rootVm = new RootVM(rootFile, m_tool);
            m_rootFileWatcher.EnableRaisingEvents = true;
            // On failure m_root still points to the old root, which stays active.
            if (!rootVm.LoadedCorrectly)
            {
                m_log.ReportError("Root file could not be loaded. Reason: {0}", rootFile.ErrorReason);
                return false;
            }

            m_log.Report("Root file successfully loaded.");
            m_log.Report("Subsystems: {0}, Modules: {1}, Components: {2}", SubsystemVM.Count, ModuleVM.Count,
                ComponentVM.Count);
            // The previous tree is shut down only when the new one has loaded, so a read or load
            // error keeps the old root active.
            m_root?.Shutdown();
            m_root = rootVm;
            return true;
        }

        public void Dispose()
        {
            // Only stops change notifications; a reload task already running is not cancelled, and
            // m_root is not shut down here.
            m_rootFileWatcher.Dispose();
        }
    }
}
