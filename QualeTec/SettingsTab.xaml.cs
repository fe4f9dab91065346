using System.Windows.Controls;

namespace QualeTec
{
    /// <summary>
    /// The "Licensing &amp; Settings" tab: the licence state of the views' Backend and the licence
    /// and settings commands. Its DataContext is MainWindow.
    /// </summary>
    public partial class SettingsTab : UserControl
    {
        public SettingsTab()
        {
            InitializeComponent();
        }
    }
}
