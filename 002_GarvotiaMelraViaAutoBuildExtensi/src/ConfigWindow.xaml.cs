using System.Windows;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// The AutoBuild settings window; its DataContext is a ConfigWindowVM.
    /// </summary>
    public partial class ConfigWindow : Window
    {
        public ConfigWindow()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
