/*
 * Keeps an editable copy of the licence sources, loaded once when the window is built and bound to
 * the list. Add, Edit, Remove and the two Move commands change only that copy, each enabled by
 * checks on the selected index and the trimmed text box. Nothing is written until OK hands the
 * whole list to LicenseSources.Save; if that throws, the message is shown and the window stays
 * open with the edits intact. The connection test runs in a WaitingDialog with a five-second
 * timeout.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using QualeTec.Views;

namespace QualeTec
{
    /// <summary>
    /// Edits the licence sources the Flexera client reads for the pribedex vendor (licence files
    /// and port@host servers, in search order). The text box below the list holds the entry to
    /// add, or the new text of the selected one. OK stores the list where the client reads it and
    /// closes with true.
    /// </summary>
    public partial class FlexeraSettings : Window
    {
        /// <summary>
        /// Owned by this window; changes reach the client's settings only through OK.
        /// </summary>
        private readonly ObservableCollection<string> entries;

        public FlexeraSettings()
        {
            // Read once, so a change made elsewhere while the window is open is not seen.
            entries = new ObservableCollection<string>(LicenseSources.Load());
            InitializeComponent();
            sources.ItemsSource = entries;
        }

        /// <summary>
        /// Trimmed, so text of only spaces counts as empty and disables Add and Edit.
        /// </summary>
        private string SourceText => source.Text.Trim();

        private void AddLicenseMap_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = SourceText.Length != 0;
        }

        private void AddLicenseMap_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Duplicates are accepted: adding the same server twice leaves two entries.
            entries.Add(SourceText);
            sources.SelectedIndex = entries.Count - 1;
        }

        private void EditLicenseMap_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = sources.SelectedIndex >= 0 && SourceText.Length != 0;
        }

        private void EditLicenseMap_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var index = sources.SelectedIndex;
            // Replacing the selected item can clear the list's selection, so the next line puts it
            // back.
            entries[index] = SourceText;
            sources.SelectedIndex = index;
        }

        private void HasSelection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = sources.SelectedIndex >= 0;
        }

        private void RemoveLicenseMap_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            entries.RemoveAt(sources.SelectedIndex);
        }

        private void MoveLicenseMapUp_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Index 0 is already first, and -1 means nothing is selected.
            e.CanExecute = sources.SelectedIndex > 0;
        }

        private void MoveLicenseMapUp_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Move(-1);
        }

        private void MoveLicenseMapDown_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // With three entries, index 2 is last and cannot move down.
            e.CanExecute = sources.SelectedIndex >= 0 && sources.SelectedIndex < entries.Count - 1;
        }

        private void MoveLicenseMapDown_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Move(1);
        }

        /// <summary>
        /// The CanExecute checks keep index + by within the list. For example, Up on index 1 moves
        /// that entry to 0 and selects 0, so a repeated Up moves the same entry again.
        /// </summary>
        private void Move(int by)
        {
            var index = sources.SelectedIndex;
            entries.Move(index, index + by);
            sources.SelectedIndex = index + by;
        }

        private void TestServerConnection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            string host;
            int port;
            // Only the bool matters; host and port are discarded. Entries that do not parse as
            // servers, such as licence files, cannot be tested.
            e.CanExecute = sources.SelectedItem is string selected && LicenseSources.TryParseServer(selected, out host, out port);
        }

        /// <summary>
        /// The waiting dialog shows the error when the server can't be reached.
        /// </summary>
        private void TestServerConnection_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            var server = (string)sources.SelectedItem;
            // WaitingDialog returns true only if the test returned without throwing.
            var dialog = new WaitingDialog(
                "Test connection",
                $"Connecting to {server}, please wait",
                () => LicenseSources.TestServerConnection(server, TimeSpan.FromSeconds(5)))
                {
                    Owner = this
                };

            // False or null means the error was already shown by the waiting dialog, so only
            // success gets a message here.
            if (dialog.ShowDialog() == true)
            {
                MessageBox.Show(this, $"{server} accepts connections.", "Test connection", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OK_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // DialogResult is set only after Save succeeds, so a failure keeps the window open
                // for a retry or Cancel.
                LicenseSources.Save(entries);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Unable to save the license sources", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
