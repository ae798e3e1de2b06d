using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Window = EnvDTE.Window;
using System.ComponentModel.Design;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the 
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell.
    /// </summary>
    // This attribute is used to register the information needed to show this package in the Help/About dialog of Visual Studio.
    [InstalledProductRegistration("#110", "#112", "1.7.0.2", IconResourceID = 400)]

    // This attribute is used to register the information needed to show the context menues from this package.
    [ProvideMenuResource("Menus.ctmenu", 1)]

    // Used to determine the lifetime of the package.
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]

    // This attribute is used to register the information needed to show the tool window in Visual Studio's Tools/Other windows menu.
    [ProvideToolWindow(typeof(AutoBuildToolWindow))]

    [Guid(GuidList.guidBrineRexPkgString)]

    [ProvideAutoLoad("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}", PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideBindingPath] // Definition dll needed by VSIP.Used to load native resources like .bpl, .dll
    [ProvideAppCommandLine("DebugProcess", typeof(BrineRexPackage), Arguments = "1", DemandLoad = 1)]

    public sealed class BrineRexPackage : AsyncPackage
    {
        internal static BrineRexPackage Instance { get; private set; }
        DTE m_dte;
        ConfigWindow m_configWindow;

        // Debug monitoring state
        private CancellationTokenSource? m_debugMonitorCts;
        private bool m_isDebugMonitoringActive;

        // Help window management
        HelpWindow? m_helpWindow;

        // Event to notify UI of debug monitor status changes
        public event EventHandler? DebugMonitorStatusChanged;

        /// <summary>
        /// Default constructor of the package.
        /// Inside this method you can place any initialization code that does not require 
        /// any Visual Studio service because at this point the package object is created but 
        /// not sited yet inside Visual Studio environment. The place to do all the other 
        /// initialization is the Initialize method.
        /// </summary>
        public BrineRexPackage()
        {
            Instance = this;
        }

        /////////////////////////////////////////////////////////////////////////////
        // Overridden Package Implementation

        #region Package Members

        /// <summary>
        /// This function is called when the user clicks the menu item that shows the 
        /// tool window. See the Initialize method to see how the menu item is associated to 
        /// this function using the OleMenuCommandService service and the MenuCommand class.
        /// </summary>
        public void ShowToolWindow()
        {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowToolWindow));
			ToolWindowPane window = GetOrCreateMainWindow();
            var windowFrame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }

        private AutoBuildToolWindow GetOrCreateMainWindow()
        {
            // create is true, so a null result means the shell could not create the tool window at
            // all.
            var window = FindToolWindow(typeof(AutoBuildToolWindow), 0, true);
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }

            return (AutoBuildToolWindow)window;

        }

        internal object? GetVsService(Type serviceType)
        {
            return GetService(serviceType);
        }

        internal void ShowConfigWindow()
        {
            // Only one config window at a time: while it is open, calling this again just brings
            // it to the front. The Closed handler clears the field so a new window can be created
            // later.
            if (m_configWindow == null)
            {
                m_configWindow = new ConfigWindow();
                var vm = new ConfigWindowVM(AutoBuildSettings.Settings , UserRegistryRoot, this);
                m_configWindow.DataContext = vm;
                m_configWindow.Closed += ConfigWindow_Closed;
                m_configWindow.Show();
            }
            m_configWindow.Activate();
        }

        internal void ShowHelpWindow()
        {
            if (m_helpWindow == null)
            {
                m_helpWindow = new HelpWindow();
                m_helpWindow.Closed += HelpWindow_Closed;
                m_helpWindow.Show();
            }
            m_helpWindow.Activate();
        }

        internal void SaveSettings(AutoBuildSettings settings, Microsoft.Win32.RegistryKey registryRoot, out bool hasModifiedSettings)
        {
            // The global settings take the edited values even if the registry write then fails;
            // hasModifiedSettings reports whether they still need saving.
            AutoBuildSettings.Settings.LoadFromCopy(settings);
            // save configuration values
            try
            {
                // The same "BrineRex" subkey under UserRegistryRoot is read in InitializeAsync, so
                // both names must match.
                using (var key = registryRoot.CreateSubKey("BrineRex"))
                {
                    AutoBuildSettings.Settings.SaveToRegistry(key);
                }
                hasModifiedSettings = false;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to save settings to registry: {ex.Message}", "Save failed",System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                hasModifiedSettings = true;
            }

        }

        internal void SaveSettings()
        {
            SaveSettings(AutoBuildSettings.Settings, UserRegistryRoot, out _);
        }

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {

            // When initialized asynchronously, the current thread may be a background thread at this point.
            // Do any initialization that requires the UI thread after switching to the UI thread.

            await base.InitializeAsync(cancellationToken, progress).ConfigureAwait(false);

            // config data

            using (var key = UserRegistryRoot.CreateSubKey("BrineRex"))
            {
                // Settings are loaded from the registry before the UI thread switch and before any
                // command is registered, so handlers always see the saved values.
                AutoBuildSettings.Settings.LoadFromRegistry(key);
            }

            // Adding commands to the command service must happen on the UI thread.
            await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken); // CreateMenuCommand : "Call the 'Add' method of the command service while on the UI thread."

            // Add the command handler when menu item is clicked.
            if (await GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService mcs)
            {
                var cmdId = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidAutoBuildToolWindow);
                var menuItem = new MenuCommand(ShowToolWindow_MenuItemSelected, cmdId);
                mcs.AddCommand(menuItem);

                cmdId = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidConfigAutoBuild);
                menuItem = new MenuCommand(ShowConfigWindow_MenuItemSelected, cmdId);
                mcs.AddCommand(menuItem);

                cmdId = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidAutoBuildHelp);
                menuItem = new MenuCommand(ShowHelpWindow_MenuItemSelected, cmdId);
                mcs.AddCommand(menuItem);

                cmdId = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidBuildToEnd);
                menuItem = new MenuCommand(BuildToEnd_MenuItemSelected, cmdId);
                mcs.AddCommand(menuItem);

                cmdId = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidBuildCurrentSolution);
                OleMenuCommand oleMenuItem = new OleMenuCommand(BuildCurrentSolution_MenuItemSelected, cmdId);
                // The enabled state is worked out again at every status query.
                // RequeryCommandStatus forces this refresh after a solution opens or closes.
                oleMenuItem.BeforeQueryStatus += (s, e) => ((OleMenuCommand)s).Enabled = HasSolutionLoaded;
                mcs.AddCommand(oleMenuItem);

                cmdId = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidBuildActiveComponent);
                oleMenuItem = new OleMenuCommand(BuildActiveComponent_MenuItemSelected, cmdId);
                oleMenuItem.BeforeQueryStatus += (s, e) => ((OleMenuCommand)s).Enabled = HasSolutionLoaded;
                mcs.AddCommand(oleMenuItem);

                cmdId = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidSelectActiveComponent);
                oleMenuItem = new OleMenuCommand(SelectActiveComponent_MenuItemSelected, cmdId);
                oleMenuItem.BeforeQueryStatus += (s, e) => ((OleMenuCommand)s).Enabled = HasSolutionLoaded;
                mcs.AddCommand(oleMenuItem);
            }

            // troubleshoot cmd line
            var cmdline = (IVsAppCommandLine)await GetServiceAsync(typeof(SVsAppCommandLine));
            if (cmdline != null)
            {

                cmdline.GetOption("DebugProcess", out var isPresent, out var optionValue);
                // The command line value is taken as a decimal pid. A value that does not parse is
                // ignored without any message.
                if (isPresent != 0 && int.TryParse(optionValue, out var pid))
                {
                    // Watch observes the task without awaiting it, so package initialization does
                    // not wait for the attach.
                    DebugProcess(pid).Watch();
                }
            }

            // setup the output window
            await InitializeOutputWindow();
        }

        private async Task InitializeOutputWindow()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var guidGeneral = GuidList.guidOutputPane;

            // The following code adds an item to the Output window Window. 
            if (await GetServiceAsync(typeof(SVsOutputWindow)) is IVsOutputWindow outputSvc)
            {
                // The pane is created visible and not cleared when a solution closes.
                outputSvc.CreatePane(ref guidGeneral, "Garvotia Autobuild", Convert.ToInt32(true), Convert.ToInt32(false));
            }
        }


        #endregion


        public bool HasSolutionLoaded
        {
            get
            {
				ThreadHelper.ThrowIfNotOnUIThread(nameof(HasSolutionLoaded));
                var solution = GetDTE().Solution;
                return solution != null && solution.IsOpen;
            }
        }

        public void RequeryCommandStatus()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RequeryCommandStatus));
            if (GetService(typeof(SVsUIShell)) is IVsUIShell shell)
            {
                // Passing 0 asks for an asynchronous command UI update rather than an immediate
                // one.
                shell.UpdateCommandUI(0);
            }
        }

        public DTE GetDTE()
        {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(GetDTE));
			// The DTE is cached after the first lookup; a null result is not cached and is looked
			// up again on the next call.
			return m_dte ?? (m_dte = (DTE)GetService(typeof(SDTE)));
        }

        public async Task<DTE?> GetDTEAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            m_dte ??= (DTE?)await GetServiceAsync(typeof(SDTE));
            return m_dte;
        }

        /////////////////////////////////////////////////////////////////////////////
        // Command functions

        /// <summary>
        /// This function is the callback used to execute the command when the menu item is clicked.
        /// See the Initialize method to see how the menu item is associated to this function using
        /// the OleMenuCommandService service and the MenuCommand class.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        void ShowToolWindow_MenuItemSelected(object? sender, EventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowToolWindow_MenuItemSelected));
			ShowToolWindow();
        }

        void ShowConfigWindow_MenuItemSelected(object? sender, EventArgs e)
        {
            ShowConfigWindow();
        }

        void ShowHelpWindow_MenuItemSelected(object? sender, EventArgs e)
        {
            ShowHelpWindow();
        }

        void BuildCurrentSolution_MenuItemSelected(object? sender, EventArgs e)
        {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(BuildCurrentSolution_MenuItemSelected));
			var window = GetOrCreateMainWindow();
            window.BuildCurrentSolution();
        }

        void BuildActiveComponent_MenuItemSelected(object? sender, EventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(BuildActiveComponent_MenuItemSelected));
			var window = GetOrCreateMainWindow();
            window.BuildCurrentComponent();
        }

        void SelectActiveComponent_MenuItemSelected(object? sender, EventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(SelectActiveComponent_MenuItemSelected));
			var window = GetOrCreateMainWindow();
            window.NavigateToCurrentComponent();
        }

        void BuildToEnd_MenuItemSelected(object? sender, EventArgs e)
        {
            var window = GetOrCreateMainWindow();
            window.BuildToEnd();
        }

        public void ShowOutputWindow()
        {
			ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowOutputWindow));
			DTE? dte = GetDTE();
            if (dte == null) return;
            Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindOutput);
            window.Activate();

            // Only the pane GUID must match the one used in InitializeOutputWindow; the name
            // passed here differs slightly.
            IVsOutputWindowPane? outputPane = GetOutputPane(GuidList.guidOutputPane, "Garvotia AutoBuild");
            outputPane?.Activate();
        }

        public bool IsVisualStudioLoaded
        {
            get
            {
				ThreadHelper.ThrowIfNotOnUIThread(nameof(IsVisualStudioLoaded));
				DTE? dte = GetDTE();
                if (dte == null) return false;
                // The DTE can exist without a main window, for example when Visual Studio runs as
                // a command line build.
                try
                {
                    if (dte.MainWindow == null) return false;
                }
                catch (NullReferenceException)
                {
                    // This happens in "build mode"
                    return false;
                }
                return true;
            }

        }


        public async Task StartDebugMonitoring()
        {
            // Guards against starting a second pipe. The flag and token source are reset in
            // finally, so monitoring can be started again after a stop or failure.
            if (IsDebugMonitoringActive) return;

            try
            {
                IsDebugMonitoringActive = true;
                m_debugMonitorCts = new CancellationTokenSource();

                // Start the debug pipe with cancellation support
                await Task.Run(() => DebugPipe(m_debugMonitorCts.Token));
            }
            catch (OperationCanceledException)
            {
                // Expected when cancelled
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Debug monitoring error: {ex.Message}");
            }
            finally
            {
                m_debugMonitorCts = null;
                IsDebugMonitoringActive = false;
            }
        }

        public void StopDebugMonitoring()
        {
            // Does nothing when monitoring is not running, because m_debugMonitorCts is null then.
            m_debugMonitorCts?.Cancel();
        }

        public bool IsDebugMonitoringActive
        {
            get => m_isDebugMonitoringActive;
            set
            {
                // Listeners only hear about real transitions; setting the same value again raises
                // no event.
                if (m_isDebugMonitoringActive == value) return;
                m_isDebugMonitoringActive = value;
                OnDebugMonitorStatusChanged();
            }
        }

        private void OnDebugMonitorStatusChanged()
        {
            // Notify listeners
            try
            {
                // A throwing listener must not break Start or Stop, which set this flag inside
                // their own try/finally.
                DebugMonitorStatusChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // Ignore exceptions in event handlers
            }
        }

        private async Task DebugProcess(int pid)
        {
            // this is better than working with BLAST/NST since we then don't have any dependency on release artifacts
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            try
            {
                // A pid of zero or less is ignored without any log entry.
                if (pid > 0)
                {

                    var dte = await GetDTEAsync();
                    if (dte == null) return;

                    // GetDTEAsync may resume off the UI thread, so this switches back before DTE
                    // debugger objects are used.
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                    var p = dte.Debugger.LocalProcesses.OfType<EnvDTE.Process>().FirstOrDefault(x => x.ProcessID == pid);
                    if (p != null)
                    {

                        // At most four attach attempts. Each failure that is not a COMException
                        // waits 100 ms first; a COMException with any other code is retried
                        // straight away.
                        int retries = 4;
                        while (retries > 0)
                        {
                            try
                            {
                                p.Attach();
                                break;
                            }
                            catch (COMException ex)
                            {
                                // 0x80040039 is treated as final: no further retries, and no Break
                                // is issued.
                                if (ex.ErrorCode == unchecked((int)0x80040039))
                                {
                                    // Need admin rights to attach, debugging will continue in a new process
                                    Diagnostics.LogWarningMessage($"Admin rights needed to attach to process {pid}");
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                Diagnostics.LogException($"Failed to attach to process {pid}", ex);
                                await Task.Delay(100);
                            }
                            retries--;

                        }

                        // Break is reached both after a successful attach and after all retries
                        // fail, and any exception it throws goes to the outer catch.
                        p.Break();
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics.LogException($"StartDebugger failed for pid {pid}", ex);

            }
        }

        /// <summary>
        /// Pipe to listen to messages from other processes that want to debug things
        /// </summary>
        /// <returns></returns>
        private async Task DebugPipe(CancellationToken cancellationToken)
        {
            try
            {
                var ps = new PipeSecurity();
                using (var currentIdentity = WindowsIdentity.GetCurrent())
                {
                    // Only the current user's account gets read/write access, so other local users
                    // cannot ask this debugger to attach to their processes.
                    ps.AddAccessRule(new PipeAccessRule(currentIdentity.User, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                }
                // Network logons are denied explicitly, so the pipe only serves local processes
                // even if some other rule would have allowed them.
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
                // Only one client at a time: maxNumberOfServerInstances is 1, and each client is
                // disconnected before the next wait, so requests are served one after another.
                using var pipe = new NamedPipeServerStream(@"BrineRex", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4, 1, ps);
                // Zombied ends the loop once the package is being torn down. It is only checked
                // between clients, so a pending wait ends only through the token.
                while (!Zombied && !cancellationToken.IsCancellationRequested)
                {
                    await pipe.WaitForConnectionAsync(cancellationToken);

                    try
                    {
                        int pid = 0;
                        // Protocol: the client sends the target process id as 4 bytes in machine
                        // byte order (little endian on x86/x64), for example 34 12 00 00 for pid
                        // 4660. The reply is one byte, 1 when an attach is attempted and 0
                        // otherwise.
                        var spid = BitConverter.GetBytes(pid);
                        var bytesRead = await pipe.ReadAsync(spid, 0, spid.Length, cancellationToken);
                        if (bytesRead > 0)
                        {
                            // A short read (1 to 3 bytes) still decodes, with the unread bytes
                            // left at zero from the initial pid of 0.
                            pid = BitConverter.ToInt32(spid, 0);
                            if (pid > 0)
                            {
                                // The acknowledgement is written before the attach, so the client
                                // is not held up by the retries in DebugProcess.
                                pipe.WriteByte(1);
                                await DebugProcess(pid).ConfigureAwait(false);
                            }
                            else
                            {
                                pipe.WriteByte(0);
                            }
                        }
                        else
                        {
                            pipe.WriteByte(0);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation must escape the per-client handler so the outer catch ends
                        // the loop instead of answering 0 and waiting again.
                        throw; // Re-throw to exit the loop
                    }
                    catch (Exception ex)
                    {
                        // Continue listening
                        pipe.WriteByte(0);
                    }

                    // Disconnect makes the single server instance available again for the next
                    // WaitForConnectionAsync.
                    pipe.Disconnect();
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancelled - just exit
            }
            catch (Exception ex)
            {
            }
        }

        private void ConfigWindow_Closed(object? s, EventArgs e)
        {
            m_configWindow.Closed -= ConfigWindow_Closed;
            m_configWindow = null!;
        }

        private void HelpWindow_Closed(object? s, EventArgs e)
        {
            m_helpWindow.Closed -= HelpWindow_Closed;
            m_helpWindow = null!;
        }
    }

    // This is a hack since we cant bind with property path filename.line
    // since we need to combine them
    public class ShortFileNameConverter : global::System.Windows.Data.IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns null for anything that is not an ErrorEntry or has no file name, so the
            // bound text shows empty.
            if (value is not Garvotia.MelraVia.BuildControl.ErrorEntry ee) return null;
            if (string.IsNullOrWhiteSpace(ee.Filename)) return null;
            var filename = System.IO.Path.GetFileName(ee.Filename);
            // A line of 0 means there is no position, so only the file name is shown; otherwise
            // "a.cs" with line 12, column 5 becomes "a.cs(12,5)".
            if (ee.Line != 0)
            {
                filename += $"({ee.Line},{ee.Column})";
            }
            return filename;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding is one way only.
            throw new NotSupportedException();
        }
    }

}
