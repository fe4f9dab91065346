using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QualeTec.Views;

namespace QualeTec
{
    /// <summary>
    /// Edits a copy of the views' Settings; Save stores it, hands it to the Backend and closes with
    /// true, Cancel leaves the Backend's settings as they were.
    /// </summary>
    public partial class Settings : Window
    {
        private readonly Backend backend;

        private readonly Views.Settings settings;

        public Settings(Backend backend, SoftwareLicenseUpdateHandler handler)
        {
            this.backend = backend;
            settings = backend.Settings.CreateCopy();
            InitializeComponent();
            DataContext = settings.Internal;
        }

        /// <summary>
        /// The parameter is the TextBox that holds the folder; the chosen folder goes into it.
        /// </summary>
        private void BrowseFolder_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var textBox = (TextBox)e.Parameter;
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = textBox.Text })
            {
                if (dialog.ShowDialog(new WindowWrapper(this)) == System.Windows.Forms.DialogResult.OK)
                {
                    textBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            settings.Save();
            backend.Settings = settings;
            DialogResult = true;
        }
    }
}
