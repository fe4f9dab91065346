/*
 * Holds the application's routed UI commands as static properties so that XAML and code-behind can
 * share the same command objects. The static constructor fills them by walking the items that
 * Reflect.PublicStaticValuesOf yields for RoutedUICommand on this class, giving each a new command
 * named after its item. The language runs that constructor once, before any property here is first
 * read, so readers get the assigned instance rather than an unset one.
 */
using System.Windows.Input;

using Pribedex.Core;

namespace QualeTec
{
    internal class CustomCommands
    {
        /// <summary>
        /// Each item exposes a Name and a settable Value, so one loop builds every command the
        /// helper yields. Adding a command only needs a new public static RoutedUICommand property,
        /// with no extra assignment. A property the helper does not yield stays null.
        /// </summary>
        static CustomCommands()
        {
            // Find all custom commands.
            foreach (var cmd in Reflect.PublicStaticValuesOf<RoutedUICommand, CustomCommands>())
            {
                // Assign values.
                cmd.Value = new RoutedUICommand(cmd.Name, cmd.Name, typeof(CustomCommands));
            }
        }
        
        /// <summary>
        /// WPF matches a CommandBinding to its command by object reference. Handlers and bindings
        /// must therefore read these properties rather than build their own RoutedUICommand with
        /// the same name. The name serves as both text and name: Install gets text "Install", name
        /// "Install", and owner type CustomCommands.
        /// </summary>
        public static RoutedUICommand AddNewMac { get; set; }
        public static RoutedUICommand BrowseFolder { get; set; }
        public static RoutedUICommand ConfigureLicenseSystem { get; set; }
        public static RoutedUICommand ConfigureSettings { get; set; }
        public static RoutedUICommand ConfigureSoftwareLicense { get; set; }
        public static RoutedUICommand ConfigureFlexeraSettings { get; set; }
        public static RoutedUICommand DocDataTemplateOpenDoc { get; set; }
        public static RoutedUICommand GroupUpdateInstallUninstall { get; set; }
        public static RoutedUICommand Install { get; set; }
        public static RoutedUICommand InstallDataTemplateInstall { get; set; }
        public static RoutedUICommand OK { get; set; }
        public static RoutedUICommand OpenLicenseFolder { get; set; }
        public static RoutedUICommand RefreshApps { get; set; }
        public static RoutedUICommand SelectConfig { get; set; }
        public static RoutedUICommand SelectInstallType { get; set; }
        public static RoutedUICommand SetDefault { get; set; }
        public static RoutedUICommand ShowAboutBox { get; set; }
        public static RoutedUICommand ShowLogs { get; set; }
        public static RoutedUICommand Uninstall { get; set; }
        public static RoutedUICommand Update { get; set; }
        public static RoutedUICommand UpdateInstallUninstall { get; set; }
        public static RoutedUICommand UpdateLicenseName { get; set; }
        public static RoutedUICommand UpdateSoftwareLicense { get; set; }
        public static RoutedUICommand UrlDataTemplateOpenLink { get; set; }
        public static RoutedUICommand GotoCriticalMessage { get; set; }
        public static RoutedUICommand PasteActivationCode { get; set; }
        public static RoutedUICommand OpenLicenseHelp { get; set; }
        public static RoutedUICommand MoveLicenseMapUp { get; set; }
        public static RoutedUICommand MoveLicenseMapDown { get; set; }
        public static RoutedUICommand AddLicenseMap { get; set; }
        public static RoutedUICommand EditLicenseMap { get; set; }
        public static RoutedUICommand RemoveLicenseMap { get; set; }
        public static RoutedUICommand InstallOlder { get; set; }
        public static RoutedUICommand InstallorUpgradeSelected { get; set; }
        public static RoutedUICommand TestServerConnection { get; set; }
        public static RoutedUICommand FlexeraOptFileSettings { get; set; }
        public static RoutedUICommand TrackerStatus { get; set; }
        public static RoutedUICommand OpenUpdateLmAdminUrl { get; set; }
    }
}
