using System.Windows;
using Microsoft.Win32;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// View model of the config window. It edits a copy of the settings; the copy replaces the
    /// settings only when saved.
    /// </summary>
    class ConfigWindowVM
    {
        readonly RegistryKey m_registryRoot;
        readonly BrineRexPackage m_package;

        public ConfigWindowVM(AutoBuildSettings settings, RegistryKey registryRoot, BrineRexPackage package)
        {
            Settings = settings.Clone();
            m_registryRoot = registryRoot;
            m_package = package;
        }

        public AutoBuildSettings Settings { get; }

        /// <summary>
        /// Saves the copy and closes the window it is given; after a failed save (which the
        /// package has reported) the window stays open.
        /// </summary>
        public RelayCommand<Window> SaveCommand => new RelayCommand<Window>(window =>
        {
            m_package.SaveSettings(Settings, m_registryRoot, out bool hasModifiedSettings);
            if (!hasModifiedSettings)
                window.Close();
        });
    }
}
