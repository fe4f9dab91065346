using System.Windows;
using System.Windows.Input;
using Pribedex.License.Data;

namespace QualeTec
{
    /// <summary>
    /// Edits a MAC address's name and address; OK, enabled only for a valid address, writes them
    /// into it and closes with true, Cancel leaves it as it was.
    /// </summary>
    public partial class EnterMac : Window
    {
        private readonly MacAddress mac;

        public EnterMac(MacAddress mac)
        {
            this.mac = mac;
            InitializeComponent();
            macName.Text = mac.Name;
            macAddress.Text = mac.Mac;
        }

        private void OK_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = new MacAddress { Mac = macAddress.Text.Trim() }.MacIsValid;
        }

        private void OK_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            mac.Name = macName.Text.Trim();
            mac.Mac = macAddress.Text.Trim();
            DialogResult = true;
        }
    }
}
