/*
 * Shows the caller's title, description and install types, and records the type the user picks.
 * The caller should read Result only after ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using QualeTec.Logic;

namespace QualeTec
{
    /// <summary>
    /// Lets the user pick one of an app's install types; Result stays null when cancelled.
    /// </summary>
    public partial class InstallTypeSelectionDialog : Window
    {
        public InstallTypeSelectionDialog(string title, string description, IEnumerable<InstallType> installTypes)
        {
            InitializeComponent();
            Title = title;
            this.description.Text = description;
            this.installTypes.ItemsSource = installTypes;
        }

        public InstallType Result { get; private set; }

        private void SelectInstallType_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Requiring an InstallType parameter ensures the cast in the Execute handler cannot
            // fail.
            e.CanExecute = e.Parameter is InstallType;
        }

        private void SelectInstallType_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Result = (InstallType)e.Parameter;
            // Setting DialogResult closes the modal dialog, and ShowDialog returns true.
            DialogResult = true;
        }
    }
}
