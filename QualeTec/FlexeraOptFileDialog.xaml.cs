using System;
using System.Windows;
using Pribedex.Core.Wpf;
using Pribedex.License.Data;
using QualeTec.Views;

namespace QualeTec
{
    /// <summary>
    /// Shows and sets the licence server's options file (its status and the borrow hours). Save
    /// writes it, then asks the licence service to reread the licence, and closes with true.
    /// </summary>
    public partial class FlexeraOptFileDialog : Window
    {
        private readonly SoftwareLicenseUpdateHandler handler;

        private readonly FlexeraOptFile optFile = new FlexeraOptFile();

        public FlexeraOptFileDialog(SoftwareLicenseUpdateHandler handler)
        {
            this.handler = handler;
            InitializeComponent();
            DataContext = optFile;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                optFile.Save();
            }
            catch (Exception ex)
            {
                ExceptionDisplay.DisplayException(ex, "Unable to save the options file");
                return;
            }

            var reread = new WaitingDialog(
                "License reread",
                "Asking the license service to reread the license, please wait",
                () => handler.RereadLicenseNow())
                {
                    Owner = this
                };
            DialogResult = reread.ShowDialog();
        }
    }
}
