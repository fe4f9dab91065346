using System.Windows.Controls;

namespace QualeTec
{
    /// <summary>
    /// The "My applications" tab: the installed apps of every family, its DataContext the views'
    /// Backend.
    /// </summary>
    public partial class InstalledPrograms : UserControl
    {
        public InstalledPrograms()
        {
            InitializeComponent();
        }
    }
}
