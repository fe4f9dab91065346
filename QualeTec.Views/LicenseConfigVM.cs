using System;
using System.ComponentModel;
using CoreWpf.Annotations;
using Pribedex.License.Data;

namespace QualeTec.Views
{
    /// <summary>
    /// A copy of the licence settings for the activate-license dialog to edit, kept in Internal.
    /// An empty MAC in the settings is the automatic choice, and the automatic choice is stored as
    /// an empty MAC.
    /// </summary>
    public class LicenseConfigVM : INotifyPropertyChanged
    {
        #region Fields

        private MacAddress mac;

        #endregion Fields

        /// <summary>
        /// The default settings, whose server URL and auto-update SetDefault restores.
        /// </summary>
        public LicenseConfigVM()
            : this(new LicenseSettings())
        {
        }

        public LicenseConfigVM(LicenseSettings settings)
        {
            Internal = settings.CreateCopy();
            mac = string.IsNullOrEmpty(Internal.MacAddress)
                ? AutomaticMac
                : new MacAddress { Mac = Internal.MacAddress, Name = Internal.MacName };
        }

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Properties

        /// <summary>
        /// The entry that lets the licence choose the MAC when the computer is certified.
        /// </summary>
        public MacAddress AutomaticMac { get; } = new MacAddress();

        public LicenseSettings Internal { get; private set; }

        public MacAddress Mac
        {
            get => mac;
            set
            {
                if (ReferenceEquals(mac, value))
                {
                    return;
                }

                mac = value;
                var isSet = value != null && !value.IsAutomatic();
                Internal.MacAddress = isSet ? value.Mac : string.Empty;
                Internal.MacName = isSet ? value.Name : string.Empty;
                OnPropertyChanged("Mac");
            }
        }

        public string LicenseName
        {
            get => Internal.LicenseName;
            set => Set(Internal.LicenseName, value, v => Internal.LicenseName = v, "LicenseName");
        }

        public string LicenseUrl
        {
            get => Internal.ServerUrl;
            set => Set(Internal.ServerUrl, value, v => Internal.ServerUrl = v, "LicenseUrl");
        }

        public bool AutoUpdateLicense
        {
            get => Internal.AutoUpdateLicense;
            set => Set(Internal.AutoUpdateLicense, value, v => Internal.AutoUpdateLicense = v, "AutoUpdateLicense");
        }

        public string OptServerPort
        {
            get => Internal.OptServerPort;
            set => Set(Internal.OptServerPort, value, v => Internal.OptServerPort = v, "OptServerPort");
        }

        public string OptHost
        {
            get => Internal.OptHost;
            set => Set(Internal.OptHost, value, v => Internal.OptHost = v, "OptHost");
        }

        public string OptVendorPort
        {
            get => Internal.OptVendorPort;
            set => Set(Internal.OptVendorPort, value, v => Internal.OptVendorPort = v, "OptVendorPort");
        }

        public string OptVendorOpts
        {
            get => Internal.OptVendorOpts;
            set => Set(Internal.OptVendorOpts, value, v => Internal.OptVendorOpts = v, "OptVendorOpts");
        }

        public string OptVendorDaemon
        {
            get => Internal.OptVendorDaemon;
            set => Set(Internal.OptVendorDaemon, value, v => Internal.OptVendorDaemon = v, "OptVendorDaemon");
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// A copy holding the same Mac instance, so it stays the one the MAC list shows.
        /// </summary>
        public LicenseConfigVM CreateCopy()
        {
            var copy = new LicenseConfigVM(Internal);
            copy.mac = mac;
            return copy;
        }

        /// <summary>
        /// Trims the server URL, and trims the server options, a blank one becoming absent (null)
        /// as the settings keep an option that is not set.
        /// </summary>
        public void Fix()
        {
            LicenseUrl = LicenseUrl?.Trim();
            OptServerPort = Fixed(OptServerPort);
            OptHost = Fixed(OptHost);
            OptVendorPort = Fixed(OptVendorPort);
            OptVendorOpts = Fixed(OptVendorOpts);
            OptVendorDaemon = Fixed(OptVendorDaemon);
        }

        /// <summary>
        /// True when the settings hold what this copy edits, compared as Fix leaves the text: a
        /// blank option equals an absent one.
        /// </summary>
        public bool IsEqualTo(LicenseSettings settings)
        {
            return settings != null
                && Fixed(Internal.LicenseName) == Fixed(settings.LicenseName)
                && Fixed(Internal.ServerUrl) == Fixed(settings.ServerUrl)
                && Internal.AutoUpdateLicense == settings.AutoUpdateLicense
                && Internal.MacAddress == settings.MacAddress
                && Internal.MacName == settings.MacName
                && Fixed(Internal.OptServerPort) == Fixed(settings.OptServerPort)
                && Fixed(Internal.OptHost) == Fixed(settings.OptHost)
                && Fixed(Internal.OptVendorPort) == Fixed(settings.OptVendorPort)
                && Fixed(Internal.OptVendorOpts) == Fixed(settings.OptVendorOpts)
                && Fixed(Internal.OptVendorDaemon) == Fixed(settings.OptVendorDaemon);
        }

        private static string Fixed(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private void Set<T>(T current, T value, Action<T> store, string propertyName)
        {
            if (Equals(current, value))
            {
                return;
            }

            store(value);
            OnPropertyChanged(propertyName);
        }

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion Methods
    }
}
