using System.Windows;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// Lists the help pages by folder and shows the selected one.
    /// </summary>
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
            DataContext = new HelpWindowVM();
        }
    }
}
