/*
 * A WPF window edits software license settings through a LicenseConfigVM built from the backend's
 * current license settings, and binds its controls to itself once loaded. The constructor fills a
 * static MAC list shared by every instance with the automatic entry, the MACs found on the machine
 * and the configured MAC. OK runs Apply, which either certifies the computer with the entered
 * activation code inside a waiting dialog, or sends changed settings to the update handler and
 * rejects a MAC change made without a code. On success the backend receives the view model's
 * internal settings and the window closes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Pribedex.License.Data;
using static Pribedex.License.Data.Client;
using Pribedex.Core;
using QualeTec.Views;

namespace QualeTec
{
    /// <summary>
    /// Interaction logic for ConfigureLicense.xaml
    /// </summary>
    public partial class ConfigureLicense : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The MAC list is static, so entries added when the window was opened earlier are still
        /// there; AddMacIfMissing compares with CompareTo and keeps duplicates out across openings.
        /// </summary>
        public ConfigureLicense(QualeTec.Views.Backend backend, SoftwareLicenseUpdateHandler handler)
        {
            Settings = backend.Settings;
            LicenseConfigVM = new LicenseConfigVM(backend.LicenseSettings);
            Backend = backend;
            this.handler = handler;

            // The first mac in the Macs collection is the automatic/undefined mac address. Without it, we can't configure
            // the license to automatically choose mac address (useful when using a laptop where wifi and/or lan can be connected/disconnected).
            AddMacIfMissing(LicenseConfigVM.AutomaticMac);

            // Fill in the Macs collection with the ones we can see in the machine.
            foreach (var mac in MacAddress.GetMacAddresses(false))
            {
                AddMacIfMissing(mac);
            }

            if (LicenseConfigVM.Mac != null)
            {
                // When an equal entry already exists, the view model is pointed at that instance
                // so its selection is the same object held in Macs; only when no match exists does
                // the next add put the configured MAC into the list.
                var has = FindInMacs(LicenseConfigVM.Mac);
                if (has != null)
                {
                    LicenseConfigVM.Mac = has;
                }

                AddMacIfMissing(LicenseConfigVM.Mac);
            }

            // Runs after Macs is filled, so the controls find the complete list when bindings
            // resolve.
            InitializeComponent();
        }
        
        public string ActivationCode
        {
            get { return activationCode; }
            set
            {
                // Setting the same value returns early and raises no PropertyChanged.
                if (value == activationCode)
                {
                    return;
                }

                activationCode = value;

                OnPropertyChanged("ActivationCode");
            }
        }

        public LicenseConfigVM LicenseConfigVM { get; set; }

        public ObservableCollection<MacAddress> Macs
        {
            get {
                return AllMacs;
            }
        }

        protected Backend Backend { get; set; }
        protected Views.Settings Settings { get; set; }

        /// <summary>
        /// Drives OK_CanExecute: the OK button is enabled only when the settings differ from the
        /// backend's or an activation code is waiting to be applied.
        /// </summary>
        private bool HasChanged
        {
            get
            {
                if (!IsValid)
                {
                    return false;
                }

                // Some settings changed?
                if (!LicenseConfigVM.IsEqualTo(Backend.LicenseSettings))
                {
                    return true;
                }

                // An new activation code was suggested?
                if (!string.IsNullOrEmpty(ActivationCode))
                {
                    return true;
                }

                return false;
            }
        }

        private bool IsValid
        {
            get { return LicenseConfigVM != null && Backend != null; }
        }

        private void AddMacIfMissing(MacAddress macAddress)
        {
            if (FindInMacs(macAddress) == null)
            {
                Macs.Add(macAddress);
            }
        }

        private void AddNewMac_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void AddNewMac_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The new entry is added and selected only if the dialog returns true; cancelling
            // leaves the list and the selection as they were.
            var newMac = new MacAddress { Name = "My new mac address" };
            var dialog = new EnterMac(newMac) { Owner = this };

            if (dialog.ShowDialog() == true)
            {
                Macs.Add(newMac);
                LicenseConfigVM.Mac = newMac;
            }
        }

        /// <summary>
        /// Returns true only when the settings were committed to the backend; every failure shows a
        /// message and leaves the window open.
        /// </summary>
        private bool Apply()
        {
            if (!IsValid)
            {
                return false;
            }

            LicenseConfigVM.Fix();

            // New activation code?
            if (!string.IsNullOrEmpty(ActivationCode))
            {
                string licName, licKey;
                // Checked here so that the throw in CertifyComputer, which parses the same code
                // again, is not reached for a badly formatted code.
                if (!SoftwareLicenseUpdateHandler.ParseActivationCode(ActivationCode, out licName, out licKey))
                {
                    MessageBox.Show(
                        "Invalid formatted activation code",
                        "Bad activation code",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    return false;
                }

                if (!CertifyComputer())
                {
                    return false;
                }

                // Clearing the code afterwards stops HasChanged from counting the consumed code
                // again.
                LicenseConfigVM.LicenseName = licName;
                ActivationCode = string.Empty;
            }
            else if (HasChanged)
            {
                // Validation:
                // Has the mac address really changed?
                var mac = new MacAddress()
                {
                    Mac = Backend.LicenseSettings.MacAddress,
                    Name = Backend.LicenseSettings.MacName
                };

                if(LicenseConfigVM.Mac.CompareTo(mac) != 0)
                {
                    MessageBox.Show(
                        "MAC address changed, but no activation code was entered. Unable to continue.",
                        "Missing activation code",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    return false;
                }

                // The handler reports failure as a non-empty error string rather than by throwing.
                var error = handler.UpdateSettings(LicenseConfigVM.Internal);
                if (!string.IsNullOrEmpty(error))
                {
                    MessageBox.Show(
                        error,
                        "Unable to update settings",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    return false;
                }
            }

            // Both paths, certification and plain update, end here; after certification the
            // handler's UpdateSettings is not called.
            Backend.LicenseSettings = LicenseConfigVM.Internal;
            LicenseConfigVM = LicenseConfigVM.CreateCopy();

            return true;
        }

        /// <summary>
        /// Returns true only when the waiting dialog reports success; the backend's license display
        /// is refreshed and a confirmation shown before returning.
        /// </summary>
        private bool CertifyComputer()
        {
            string licenseName, licenseKey;
            if (!SoftwareLicenseUpdateHandler.ParseActivationCode(ActivationCode, out licenseName, out licenseKey))
            {
                throw new Exception("Unable to parse activation code");
            }

            // Passes the URL, the parsed name and key, the selected MAC and the auto-update flag
            // to the handler's certification, which runs while the dialog is shown.
            var dialog = new WaitingDialog(
                "License certification",
                "Certifying your computer, please wait",
                () => handler.CertifyComputer(
                    LicenseConfigVM.LicenseUrl,
                    licenseName,
                    licenseKey,
                    LicenseConfigVM.Mac,
                    LicenseConfigVM.AutoUpdateLicense))
                {
                    Owner = this
                };

            if (dialog.ShowDialog() == true)
            {
                Backend.RefreshSoftwareLicenseDisplay();

                MessageBox.Show(
                    "This computer has received a certified license!",
                    "Computer certified",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return true;
            }

            return false;
        }

        private MacAddress FindInMacs(MacAddress toFind)
        {
            // Returns the first entry that CompareTo reports as equal, or null when none matches.
            return Macs.FirstOrDefault(m => m.CompareTo(toFind) == 0);
        }

        private void OK_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // When invalid, CanExecute keeps its default value of false.
            if (!IsValid)
            {
                return;
            }

            e.CanExecute = HasChanged;
        }

        /// <summary>
        /// A RequestException thrown during Apply is shown as a message and the window stays open;
        /// other exceptions are not caught here.
        /// </summary>
        private void OK_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (!IsValid)
                {
                    return;
                }

                if (Apply())
                {
                    Close();
                }
            }

            catch (RequestException ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Request error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window is its own binding source, so bindings resolve to LicenseConfigVM, Macs
            // and ActivationCode on this object.
            DataContext = this;
        }

        private void SetDefault_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // A fresh view model supplies the defaults; only the URL and the auto-update flag are
            // reset, while the MAC, license name and vendor paths keep their values.
            var defaults = new LicenseConfigVM();

            LicenseConfigVM.LicenseUrl = defaults.LicenseUrl;
            LicenseConfigVM.AutoUpdateLicense = defaults.AutoUpdateLicense;
        }

        private void SetDefault_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Static, so it lives for the whole process and is shared by every ConfigureLicense
        /// window.
        /// </summary>
        private static readonly ObservableCollection<MacAddress> AllMacs = new ObservableCollection<MacAddress>();

        private readonly SoftwareLicenseUpdateHandler handler;

        private string activationCode = string.Empty;

        [CoreWpf.Annotations.NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the event to a local first means a handler removed between the null check
            // and the call cannot cause a null reference.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void PasteActivationCode_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void PasteActivationCode_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Leading and trailing whitespace is trimmed before parsing; any exception from
                // reading the clipboard is caught below and shown to the user.
                var clip = Clipboard.GetText().Trim();

                string licenseName, licenseKey;

                if (!SoftwareLicenseUpdateHandler.ParseActivationCode(clip, out licenseName, out licenseKey))
                {
                    MessageBox.Show(
                        "Clipboard doesn't contain a valid activation code, copy aborted.",
                        "Copy aborted",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // Only text that parses as an activation code replaces the current code; a failed
                // parse leaves the existing value untouched.
                ActivationCode = clip;
            }
            catch (Exception ex)
            {
                var msg = string.Format("Unable to paste: {0}\nTry copying the activation code again.", ex.Message);
                MessageBox.Show(this, msg, "Unable to paste", MessageBoxButton.OK, MessageBoxImage.Error);
            }
                
        }

        private void BrowseOptVendorDaemon(object sender, RoutedEventArgs e)
        {
            // The filter only offers files named pribedex.exe, and cancelling the dialog leaves
            // the current path unchanged.
            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                CheckFileExists = true,
                Filter = @"pribedex.exe|pribedex.exe"
            };

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            LicenseConfigVM.OptVendorDaemon = dialog.FileName;
        }

        private void BrowseOptVendorOpts(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                CheckFileExists = true,
                Filter = @"Config files|*.config"
            };

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            LicenseConfigVM.OptVendorOpts = dialog.FileName;
        }

        /// <summary>
        /// Evaluated on every read and never announced through PropertyChanged, so a binding sees
        /// the value read when it first resolves.
        /// </summary>
        public Visibility VirtualMachinemessageVissible{
            get
            {
                if(MachineInfo.IsVirtualMachine())
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        private void HyperlinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Web.OpenUrl(e.Uri.AbsoluteUri);
            // Marking the event handled means the hyperlink does not process the navigation itself
            // after Web.OpenUrl has opened the link.
            e.Handled = true;
        }
    }
}
