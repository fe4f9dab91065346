/*
 * Binds the given versions to the list and records the one the Install command is run for. The
 * caller should read SelectedVersion only after ShowDialog returns true; otherwise it stays null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Version = QualeTec.Logic.Version;

namespace QualeTec
{
    /// <summary>
    /// Lets the user pick one of the given versions of an app.
    /// </summary>
    public partial class SelectVersionToInstallDialog : Window
    {
        public SelectVersionToInstallDialog(IEnumerable<Version> versions)
        {
            InitializeComponent();
            this.versions.ItemsSource = versions;
        }

        public Version SelectedVersion { get; private set; }

        private void Install_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The type check ensures the cast in Install_Execute cannot fail.
            e.CanExecute = e.Parameter is Version;
        }

        private void Install_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            SelectedVersion = (Version)e.Parameter;
            // Closes the modal dialog, and ShowDialog returns true.
            DialogResult = true;
        }
    }
}
