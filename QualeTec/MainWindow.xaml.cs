/*
 * Runs the program's main window and its tray icon. The constructor creates a Backend, handing it
 * this window's callbacks for errors, config requests, refresh completion and license results,
 * then builds the fixed tabs and parses the command line. The WPF command handlers in the window
 * ask the backend's Worker whether an app can be acted on, queue actions through Worker.AddAction
 * with CreateInstallType as the install-type callback, then call Worker.Run. A failed add clears
 * the whole pending queue. When a refresh completes, the backend calls OnRefreshComplete, which
 * brings the family tabs in line with Backend.Families and updates the tray icon and tooltip.
 * Closing the window only hides it to the tray unless UserSaidQuit has been set first, which
 * QuitNowPlease and RestartApp do.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using CoreWpf.Annotations;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using Pribedex.Core;
using Pribedex.Core.ArgParse;
using QualeTec.Logic;
using QualeTec.Logic.Miscs;
using QualeTec.Properties;
using QualeTec.Views;
using Version = QualeTec.Logic.Version;
using Backend = QualeTec.Views.Backend;
using InstallerAction = QualeTec.Views.InstallerAction;
using License = Pribedex.License;

namespace QualeTec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Maps a family name to its tab. Each key equals that tab's Header string, so
        /// OnRefreshComplete can find a stale tab's entry from the tab alone.
        /// </summary>
        private readonly Dictionary<string,TabItem> apptabs=new Dictionary<string, TabItem>();
        
        /// <summary>
        /// Set in the constructor. QuitNowPlease disposes it and sets it to null, which is why most
        /// handlers check it for null before use.
        /// </summary>
        private Backend backend;
        /// <summary>
        /// The two fixed tabs are appended at construction. Family tabs are inserted from index 1
        /// upward, so they sit between "My applications" and the settings tab.
        /// </summary>
        private ObservableCollection<TabItem> tabs= new ObservableCollection<TabItem>();
        private readonly TabItem myApplications;
        private TabItem selectedTab;
        private readonly TabItem settings;
        /// <summary>
        /// Tells QuitNowPlease whether to offer a downloaded update, through RunUpdateAtExit,
        /// before it closes.
        /// </summary>
        private enum CheckUpdate { Yes, No }
        /// <summary>
        /// While false, the Closing handler cancels the close and hides the window to the tray. It
        /// must be true before Close() is called for the window to really close.
        /// </summary>
        private bool UserSaidQuit;
        /// <summary>
        /// Created after the backend. ConfigureSettings_Execute asks it to restart updates after
        /// the settings dialog closes.
        /// </summary>
        private BackgroundUpdate backgroundUpdate;
        /// <summary>
        /// Set by the "-hidden" switch during ParseArgs, then read right afterwards in the
        /// constructor.
        /// </summary>
        private bool hidden;
        /// <summary>
        /// Get the MainWindow instance.
        /// </summary>
        public static MainWindow Instance { get; private set; }
        
        /// <summary>
        /// Update the tray icon state between notification/non-notification.
        /// </summary>
        public void UpdateTrayIcon(bool hasAppUpdates)
        {
            // true selects the notification icon and false the plain application icon.
            // OnRefreshComplete calls this after every refresh, so the icon follows the latest
            // update list.
            if (hasAppUpdates)
                trayIcon.Icon = Properties.Resources.QualeTec_notification;
            else
                trayIcon.Icon = Properties.Resources.Application;
        }

        /// <summary>
        /// Convert this to a windows form window by implementing IWin32Window, this in turn create a
        /// WindowInteropHelper. This interface is what's used when creating a dialog that should attach
        /// to another window.
        /// </summary>
        private System.Windows.Forms.IWin32Window GetWindow32()
        {
            // Gives WinForms dialogs, such as the update prompt in RunUpdateAtExit, an owner
            // window so they attach to this one.
            return new WindowWrapper(this);
        }

        /// <summary>
        /// Set the tray icon's message (basically it's status).
        /// </summary>
        /// <param name="message">The new message.</param>
        public void SetTrayMessage(string message)
        {
            // A null or empty message leaves just the title. Otherwise the message goes on a
            // second line: title "QualeTec 2.3.20" with "Updates available for A" gives a two-line
            // tooltip.
            trayIcon.ToolTipText = string.IsNullOrEmpty(message) ? this.Title : $"{this.Title}\n{message}";
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Catches any failure during setup and shows it in a message box, so construction
            // still goes on to command-line parsing.
            try
            {
                // Sets the tooltip to the plain title. SetVersion replaces it once the window has
                // loaded.
                SetTrayMessage(string.Empty);
                trayIcon.Icon = Properties.Resources.Application;
                // Only a left click shows the window; TrayIconClick ignores other buttons.
                trayIcon.TrayMouseClick += (sender, args) => TrayIconClick(args);
                this.StateChanged += (args, sender) => { };
                // Clicking X hides the window to the tray and shows a balloon, unless a quit path
                // set UserSaidQuit first.
                this.Closing += (sender, args) => 
                {                    
                    if (!UserSaidQuit)
                    {
                        args.Cancel = true;
                        this.Hide();
                        trayIcon.ShowBalloonTip("Minimized", "The QualeTec minimized!", BalloonIcon.Info);
                    }
                };

                try
                {
                    InitializeComponent();
                    // Hands the backend this window's callbacks. They report a failed self-update,
                    // minor errors, config requests, refresh completion, license success or
                    // failure, and license refresh.
                    backend = new Backend(
                        GeneratedData.BuildHash,
                        onErrorUpdate,
                        ShowMinorErrorMessage,
                        onConfig,
                        OnRefreshComplete,
                        licenseUpdateOk,
                        licenseUpdateError,
                        LicenseWasRefreshed,
                        App.DisplayException, "7");

                    // These two fixed tabs are kept out of the removal list in OnRefreshComplete,
                    // so a refresh never removes them.
                    myApplications = AddSimpleTab("My applications", new InstalledPrograms() { DataContext = backend });
                    settings = AddSimpleTab("Licensing & Settings", new SettingsTab());
                    // Assigning through the property raises PropertyChanged, so the bound tab
                    // control shows this tab first.
                    SelectedTab = myApplications;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
                // Lies outside the inner try, so it is created even when backend setup failed and
                // its error was shown.
                backgroundUpdate = new BackgroundUpdate(this);
            }
            catch (Exception e)
            {
                // For a type-load failure, each loader exception gets its own message box, since
                // the outer exception's text does not list them.
                if (e is System.Reflection.ReflectionTypeLoadException)
                {
                    foreach (var ex in (e as System.Reflection.ReflectionTypeLoadException).LoaderExceptions)
                        MessageBox.Show(ex.ToString());
                }
                else
                    MessageBox.Show(e.ToString());
            }

            // Options must be registered before ParseArgs: CommandLine adds its switches (-log,
            // -fatal, -nop, -debug) when its class is initialized. "-exit" quits immediately
            // while parsing, without the update prompt.
            RuntimeHelpers.RunClassConstructor(typeof(CommandLine).TypeHandle);
            // The value is read with bool.Parse and stored in hidden, which is checked once
            // parsing ends.
            CmdLine.Global.Add<bool>("-hidden", x => hidden = x, new Extra().Help("Start as hidden"), bool.Parse);
            CmdLine.Global.AddFunction("-exit", (ref Running r, ref ArgumentList l, string n) => QuitNowPlease(CheckUpdate.No), new Extra());
            // Parse output goes to WinForms message boxes: the first callback handles information
            // text and the second handles errors.
            CmdLine.Global.ParseArgs(
                s=> System.Windows.Forms.MessageBox.Show(s,"Information!",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information),
                s => System.Windows.Forms.MessageBox.Show(s, "Error!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error)
            );
            // The logger flags follow the command line from here on.
            Logger.DebugInformationIsRequested = CommandLine.DebugInfo;
            Logger.FatalWarnings = CommandLine.FatalWarnings;

            // Showing and then hiding creates the window handle, so OnSourceInitialized installs
            // the WndProc hook and the window can receive the show message while it stays
            // invisible.
            if (hidden)
            {
                WindowState = WindowState.Minimized;
                this.Show();
                this.Hide();
            }

            // Computes the initial opt-file visibility. LicenseWasRefreshed recomputes it after
            // each license refresh.
            UpdateOptIsVisible();

            // Set last so the static Instance only points at a fully built window. QuitNowPlease
            // clears it.
            Instance = this;
        }

        /// <summary>
        /// Turns an exception into tray balloon text. A WebException keeps only its own message
        /// plus a connection hint. Any other exception lists its whole chain with the innermost
        /// message first. For example, outer "O" wrapping inner "I" gives "I\nO\n".
        /// </summary>
        private void ShowMinorErrorMessage(string message, Exception ex)
        {
            
            var exceptionString = ex.Message;
            if (ex is System.Net.WebException)
            {
                exceptionString += "\nThis might be due to Internet connection not being established yet.";
            }
            else
            {
                var nex = ex;
                exceptionString = string.Empty;
                while (nex != null)
                {
                    // Prepending each message while walking inward is what puts the innermost
                    // message first.
                    exceptionString = nex.Message + "\n" + exceptionString;
                    nex = nex.InnerException;
                }
            }

            ShowTrayError(message, exceptionString);
        }

        /// <summary>
        /// Does nothing when there is no tray icon. Otherwise shows an error balloon.
        /// </summary>
        private void ShowTrayError(string title, string message)
        {
            if (trayIcon != null)
            {
                trayIcon.ShowBalloonTip(title, message, BalloonIcon.Error);
            }
        }

        /// <summary>
        /// Same as ShowTrayError but with the information icon. Used for license success and update
        /// notices.
        /// </summary>
        private void ShowTrayInfo(string title, string message)
        {
            if (trayIcon != null)
            {
                trayIcon.ShowBalloonTip(title, message, BalloonIcon.Info);
            }
        }

        /// <summary>
        /// Picks the title by Educational.IsEducational(), then rebuilds the tooltip from the new
        /// title. Passing null also clears any status message shown in the tooltip.
        /// </summary>
        private void SetVersion(string version)
        {
            string titleEducational=string.Format("QualeTec Educational {0}", version);
            string titleOther=string.Format("QualeTec {0}", version);
           
            Title = Educational.IsEducational() ? titleEducational:titleOther;

            this.SetTrayMessage(null);
        }
        /// <summary>
        /// Public counterpart of ShowTrayInfo, for callers outside this window.
        /// </summary>
        public void ShowUpgradeMessage(string title,string message)
        {
            if (trayIcon != null)
            {
                trayIcon.ShowBalloonTip(title, message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
            }
        }

        /// <summary>
        /// Hook up the WndProc message handler.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The hook needs the window's HwndSource, which exists only once the source is
            // initialized. Without it, WndProc would never see the show or kill messages.
            base.OnSourceInitialized(e);

            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
                source.AddHook(WndProc);
        }

        /// <summary>
        /// Returns null once QuitNowPlease has disposed the backend.
        /// </summary>
        public Backend Backend => backend;

        /// <summary>
        /// Actually quit the application.
        /// </summary>
        private void QuitNowPlease(CheckUpdate checkUpdate)
        {
            // The update prompt runs before Close, while the window still exists to own the
            // dialog.
            if (checkUpdate == CheckUpdate.Yes)
                RunUpdateAtExit();
            Instance = null;
            UserSaidQuit = true;  //Internal quit, allow closing of window (bypass clickX hide to tray).
            // UserSaidQuit was set just before, so the Closing handler lets this close through
            // instead of hiding.
            Close();
            // Disposed after the window closes and then set to null, so handlers that run later
            // see no backend.
            if (backend != null)
            {
                backend.Dispose();
                backend = null;
            }
            // The null-conditional call covers the case where there is no current WPF application
            // object.
            System.Windows.Application.Current?.Shutdown();
            // Hides the tray icon so it does not stay in the notification area after shutdown.
            if (trayIcon != null)
                trayIcon.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Restart the application
        /// </summary>
        private void RestartApp()
        {
            // Lets the Closing handler allow the close during shutdown instead of hiding the
            // window.
            this.UserSaidQuit = true;//Internal quit, allow closing of window (bypass clickX hide to tray).
            // Saved before Restart, so the flag is stored when the new process starts.
            Properties.Settings.Default.IsRestarting = true;
            Properties.Settings.Default.Save();

            // Starts a new instance through WinForms, then shuts down this WPF application.
            System.Windows.Forms.Application.Restart();
            System.Windows.Application.Current.Shutdown();
        }


        /// <summary>
        /// Show the window.
        /// </summary>
        public void ShowMe()
        {
            // Show alone does not restore a minimized window, hence the state check that follows.
            this.Show();

            if (this.WindowState == WindowState.Minimized)
                this.WindowState = WindowState.Normal;

            // According to some sources these steps gurantee that an app will be brought to foreground.
            var topmost = this.Topmost;
            this.Topmost = true;
            this.Topmost = topmost;
        }

        private void TrayIconClick(System.Windows.Forms.MouseEventArgs args)
        {
            // Only the left button shows the window; right clicks fall through to whatever the
            // tray icon does itself.
            if (args.Button == System.Windows.Forms.MouseButtons.Left)
            {
                ShowMe();
            }
        }

        public TabItem SelectedTab
        {
            get { return selectedTab; }
            set
            {
                // The equality guard stops a redundant PropertyChanged when the same tab is
                // assigned again.
                if (Equals(value, selectedTab)) return;
                selectedTab = value;
                OnPropertyChanged("SelectedTab");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        private void Window_Activated(object sender, EventArgs e)
        {
            // Every activation lets the backend decide, through RefreshOrNot, whether to refresh
            // the app list.
            OnActivated();
            // Bindings in the window's XAML resolve against this window's own properties, such as
            // Tabs and SelectedTab.
            this.DataContext = this;
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.DataContext = this;
            }
            catch (Exception ex)
            {
                App.DisplayException(ex);
            }

            try
            {
                this.DataContext = this;

                // This fixed string becomes the version shown in the title and the tray tooltip.
                this.SetVersion("2.3.20");
            }
            catch (Exception ex)
            {
                App.DisplayException(ex);
            }
        }

        /// <summary>
        /// Handle "Show me"-message and "force close".
        /// </summary>
        /// <see cref="http://msdn.microsoft.com/en-us/library/ms644898.aspx"/>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // Custom messages handled here: one brings the window forward and one quits at once.
            // The kill path skips the update prompt, unlike the Quit command. Every other message
            // is left unhandled.
            if (msg == NativeMethods.WM_SHOWME)
            {
                ShowMe();
                handled = true;
            }
            else if (msg == NativeMethods.WM_PLSKILLMENOW)
            {
                QuitNowPlease(CheckUpdate.No);
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void QuitApplication(object sender, RoutedEventArgs e)
        {
            // A user quit passes CheckUpdate.Yes, so a downloaded update is offered before the
            // program exits.
            QuitNowPlease(CheckUpdate.Yes);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void Uninstall_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // Starts as false, so anything other than a Views.App parameter leaves the command
            // disabled.
            e.CanExecute = false;            

            var app = e.Parameter as Views.App;
            if (app == null)
                return;

            // Enabled exactly when the app is installed. Handled stops the query from bubbling to
            // other handlers.
            e.CanExecute = app.IsInstalled;
            e.Handled = true;
        }

        private void Uninstall_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is Views.App))
                return;
            
            throw new Exception("Uninstall currently unsupported");
        }

        private void InstallOlder_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;

            var app = e.Parameter as Views.App;
            if (app == null)
                return;
            
            // Disabled unless the app allows older installs and at least two versions are listed.
            if(!app.CanInstallOlder)
                return;

            // Skip(1) drops the first listed version. A list of [3, 2, 1] leaves [2, 1] and
            // enables the command, while a one-entry list leaves nothing and disables it.
            if (app.ListInstallableVersions().Skip(1).FirstOrDefault() == null)
                return;

            e.CanExecute =true;
        }

        private void InstallOlder_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var app = e.Parameter as Views.App;
            if (app == null)
                return;

            // The dialog offers the same list as the CanExecute check, with the first listed
            // version left out.
            SelectVersionToInstallDialog dlg = new SelectVersionToInstallDialog(app.ListInstallableVersions().Skip(1)) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                Version version = dlg.SelectedVersion;
                if (version == null)
                    return;
                // If the app's current action is Uninstall, it becomes Install so the chosen
                // version is installed. Install or Update is kept as it is.
                InstallerAction act = app.CurrentAction;
                InstallApp(new AppAndVersion(app,version), act== InstallerAction.Uninstall ? InstallerAction.Install : act);
            }
        }

        private void InstallorUpgradeSelected_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;

            var app = e.Parameter as Views.App;
            if (app == null)
                return;

            // Disabled for apps that cannot be installed, and for apps whose current action is
            // Uninstall.
            if (!app.CanBeInstalled)
                return;

            if (app.CurrentAction == InstallerAction.Uninstall)
                return;

            e.CanExecute =true;
        }

        private void InstallorUpgradeSelected_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var app = e.Parameter as Views.App;
            if (app == null)
                return;

            // Passes no version, unlike InstallOlder_Execute, and leaves the action to the app's
            // CurrentAction.
            InstallApp(new AppAndVersion(app,null));
        }

        private void UpdateInstallUninstall_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;            

            var app = e.Parameter as Views.App;
            if (app == null)
                return;
            // An app that is neither installed nor installable can never be acted on.
            if( !app.IsInstalled && !app.CanBeInstalled)
            {              
                e.CanExecute = false;
                return;
            }

            // Enabled only when the app is not already queued and CanBeWorkedOn allows it. An
            // installed app with no updates is disabled.
            var notQueued=!backend.Worker.IsQueued(app);
            var can = CanBeWorkedOn(app);

            e.CanExecute = notQueued && can;            
        }

        /// <summary>
        /// Install or update an application, or uninstall it.
        /// </summary>
        private void UpdateInstallUninstall_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var app = e.Parameter as Views.App;
            if (app == null)
                return;

            InstallApp(new AppAndVersion(app,null));
        }

        private void InstallApp(AppAndVersion app, InstallerAction? action=null)
        {
            // With no explicit action, the app's CurrentAction is used. CreateInstallType is
            // handed to the worker to choose an install type. When AddAction returns false, the
            // pending queue is cleared so nothing half-queued runs.
            if (!backend.Worker.AddAction(app, backend.Settings, action ?? app.Application.CurrentAction, CreateInstallType))
            {
                backend.Worker.ClearPending();
                return;
            }

            backend.Worker.Run(); // Actually create a thread and run all the tasks in the queue.
        }

        private bool CanBeWorkedOn(Views.App app)
        {
            // True for an installable app that is either not installed or has updates. An
            // installed app without updates gives false, and so does any app that cannot be
            // installed.
            return (!app.IsInstalled || app.HasUpdates) && app.CanBeInstalled;
        }

        private void ConfigureLicSys_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // Enabled only while the registry lookup returns a path.
            e.CanExecute = GetPathToOldLicenseConfig() != null;            
        }

        private void ConfigureLicSys_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var exe = GetPathToOldLicenseConfig();
            if (exe == null)
                return;

            try
            {
                // Runs the configured program as the current user. A Win32Exception is ignored
                // without a message; any other exception is shown.
                Execute.Exec(exe, string.Empty, Execute.RunAs.CurrentUser);
            }
            catch (System.ComponentModel.Win32Exception)
            { }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex, "Unable to configure old license system");
            }
            
        }

        /// <summary>
        /// Lookup old license config in registry.
        /// </summary>
        private static string GetPathToOldLicenseConfig()
        {
            const string subkey = @"SOFTWARE\PribeDex\License System\Applications";
            const string keyName = "Config";

            // Reads the "Config" value under the local-machine subkey. The callers treat null as
            // meaning no configuration program is registered.
            return WindowsRegistry.GetRegistry(RegistryHive.LocalMachine, subkey, keyName);
        }

        private void OnRefreshComplete(int useless)
        {
            // Starts at 1 so the first family tab is inserted just after "My applications", which
            // sits at index 0.
            var counter = 1;
            // Starts from every current tab except the two fixed ones. Each tab whose family is
            // still visible is taken off this list, and whatever remains is removed below.
            List<TabItem> tabs = new List<TabItem>(this.Tabs);
            tabs.Remove(myApplications);
            tabs.Remove(settings);

            if (apptabs == null)
                return;

            if (Backend == null)
                return;

            foreach (var fam in Backend.Families)
            {
                if(fam!=null && fam.Visible)
                {
                    var name = fam.Name;
                    // The "License System" family never gets a tab, and no insert position is used
                    // for it.
                    if (name == "License System")
                        continue;
                    // An existing tab stays where it is. A new family gets a tab inserted at
                    // position counter.
                    if (apptabs.ContainsKey(name))
                    {
                        tabs.Remove(apptabs[name]);
                    }
                    else
                    {
                        apptabs.Add(name, AddFamilyTab(name,counter));
                    }
                    // Counts only the visible families shown as tabs. For example, with visible
                    // families [A, B] where only A has a tab, B is inserted at index 2.
                    counter++;
                }
            }

            //teh final is to remove the tabs generated by onther backends

            foreach (var removeTab in tabs)
            {
                // The header is the dictionary key, so the cast recovers the name to forget.
                apptabs.Remove((string)removeTab.Header);
                this.Tabs.Remove(removeTab);
            }

            // Builds a readable list of the display names of apps with updates, shortened by
            // Functional.First with 2 and "more...", and joined with ", " and " and ".
            var appsWithUpdates = new StringListCombiner(", "," and ", string.Empty)
                .CombineFromEnumerable( Functional.First(Functional.Map(Backend.AppsWithUpdates, app => app.DisplayName), 2, "more...") );
            // An empty list string means no app has updates.
            bool hasUpdates = appsWithUpdates.Length != 0;
            UpdateTrayIcon(hasUpdates);
            SetTrayMessage(hasUpdates ? $"Updates available for {appsWithUpdates}" : string.Empty);
            // The balloon appears once per armed refresh: displayUpdateMessage starts true,
            // RefreshApps arms it again and this clears it, so later background refreshes do not
            // repeat the balloon.
            if(hasUpdates && displayUpdateMessage)
            {
                ShowTrayInfo("Updates available!", appsWithUpdates);
                displayUpdateMessage = false;
            }
        }

        private static IEnumerable<Views.App> GetFilteredAppList(object param)
        {
            // A parameter that is not a DisplayAppGroup yields nothing. Null entries in the group
            // are skipped.
            if (param is DisplayAppGroup apps)
            {
                foreach (var app in apps.FilteredApps)
                {
                    if(app!=null)
                    {
                        yield return app;
                    }
                }                
            }
        }

        private void GroupUpdateInstallUninstall_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var apps = new List<Views.App>(GetFilteredAppList(e.Parameter) );
            // An empty or unrecognised group disables the command.
            if(apps.Count==0)
            {
                e.CanExecute = false;
                return;
            }

            // Only the first app not already queued decides. If that app is neither installed nor
            // installable, the result is false. Otherwise the result is CanBeWorkedOn for it. For
            // example, [queued X, installed Y with updates] gives true from Y; if every app is
            // queued, the result is false.
            var can = false;
            foreach (var app in apps)
            {
                if (backend.Worker.IsQueued(app))
                    continue;
                if (!app.IsInstalled && !app.CanBeInstalled)
                {                    
                    break; //one not installable, cannot be executed that way
                }
                can = CanBeWorkedOn(app);
                break;
            }

            e.CanExecute = can;
        }

        private void GroupUpdateInstallUninstall_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var apps = new List<Views.App>(GetFilteredAppList(e.Parameter) );
            // Each app is queued with its own CurrentAction. A false from AddAction clears the
            // pending queue and returns before Run. An exception for one app is shown and the loop
            // goes on with the next app.
            for (int i = 0; i < apps.Count; i++)
            {
                var app = apps[i];
                try
                {
                    if (!backend.Worker.AddAction(new AppAndVersion(app, null), backend.Settings, app.CurrentAction, CreateInstallType))
                    {
                        backend.Worker.ClearPending();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    DisplayErrorMessage(ex, "Group install error");
                }
            }

            backend.Worker.Run(); // Actually create a thread and run all the tasks in the queue.
        }

        private InstallType CreateInstallType([NotNull] AppAndVersion app, InstallerAction currentAction)
        {
            // Install and Update ask the user to choose when there is more than one install type.
            // Uninstall needs no type and gets null. Any other action throws.
            switch (currentAction)
            { 
                case InstallerAction.Install:
                    return SelectInstallType(currentAction, app, "Please select what to install?", $"{app.Application.DisplayName} has different install options:");
                case InstallerAction.Uninstall:
                    return null;
                case InstallerAction.Update:
                    return SelectInstallType(currentAction, app, "Please select what to update?", string.Empty);
                default:
                    throw new Exception("Unknown action type, bug?");
            }
            
        }

        private static InstallType SelectInstallType(
            InstallerAction currentAction, 
            [NotNull] AppAndVersion app, 
            [NotNull] string title, [NotNull] string description)
        {

            var installTypes = app.Application.ListInstallTypes(app.Version);
            // An app that offers no install type at all is treated as an error.
            if (installTypes.Count == 0)
            {
                throw new Exception($"Not a single install type was found while installting {app.Application.DisplayName}, bug?");
            }

            // A single option is returned without asking and without storing it.
            if (installTypes.Count == 1)
            {
                return installTypes[0];
            }

            var key = app.Application.InternalCodeKey;
            // Only updates reuse the stored choice, and only if its Id is still among the offered
            // types. Installs always ask when there is more than one option.
            if (currentAction == InstallerAction.Update)
            {
                var storedType = InstallTypeStore.GetStoredType(key);
                if (!string.IsNullOrEmpty(storedType))
                {
                    foreach (var t in installTypes)
                    {
                        if (t.Id == storedType)
                        {
                            return t;
                        }
                    }
                }
            }

            var dlg = new InstallTypeSelectionDialog(title, description, installTypes);
            dlg.ShowDialog();
            // Closing the dialog without a choice returns null and stores nothing.
            if (dlg.Result == null)
            {
                return null;
            }

            // Remembered under the app's InternalCodeKey so later updates of this app can skip the
            // dialog.
            InstallTypeStore.Store(key, dlg.Result.Id);
            return dlg.Result;

        }

        private void ConfigureSettings_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;            
        }

        private void ConfigureSettings_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                var dialog = new Settings(backend, Backend.LicenseHandler) { Owner = this };
                var result = dialog.ShowDialog();
                // The app list is refreshed only when the dialog returns true.
                if(result.GetValueOrDefault())
                {
                    this.RefreshApps();
                }
                backgroundUpdate.StartUpdateIfRequested(); //it might have been disabled
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex, "Unable to show settings dialog");
            }
        }

        private static void DisplayErrorMessage(Exception ex, string title)
        {
            // ExceptionUtil.GenerateString supplies the text shown in the modal error box.
            MessageBox.Show(ExceptionUtil.GenerateString(ex), title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ConfigureSoftwareLicense_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ConfigureSoftwareLicense_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                // Modal and owned by this window. Any failure to show it is reported with
                // DisplayErrorMessage.
                var dialog = new ConfigureLicense(backend, Backend.LicenseHandler) { Owner = this };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex, "Unable to show activate license dialog");
            }
        }

        private void ConfigureFlexeraSettingsExecute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                // Opens the license sources dialog, matching the error title below.
                var dialog = new FlexeraSettings() { Owner = this };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex, "Unable to show license sources dialog");
            }
        }

        private void ConfigureFlexeraSettingsCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void OpenLicenseFolder_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void OpenLicenseFolder_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Opens the license folder that the backend's license handler reports.
            FileUtil.OpenFolder(backend.LicenseHandler.LicenseFolder);
        }

        private void RefreshApps_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // When backend is null, CanExecute stays at its default of false. Otherwise the
            // command is disabled while a refresh is running.
            if (backend != null)
            {
                e.CanExecute = !backend.IsRefreshBusy;
            }
        }

        /// <summary>
        /// Armed at start and by RefreshApps, and cleared by OnRefreshComplete after it shows the
        /// update balloon.
        /// </summary>
        private bool displayUpdateMessage=true;

        private void RefreshApps_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            RefreshApps();
        }

        private void RefreshApps()
        {
            if (backend != null)
            {
                // Arms the update balloon before starting the refresh, so its completion may show
                // it.
                displayUpdateMessage = true;
                backend.Refresh(QualeTec.Views.DisplayHtmlError.NoWhenConnectingSucceeded);
            }
        }

        private void ShowAboutBox_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ShowAboutBox_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // The About box's EnableDebug callback makes the tracker status button eligible to
            // appear.
            AboutBox dlg = new AboutBox() { Owner = this, EnableDebug=() => { ShowTrackerStatusButton();}};
            dlg.ShowDialog();            
        }

        private void UrlDataTemplateOpenLink_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // These open-link commands are enabled only for a parameter of the matching type, so
            // the casts in the Execute handlers match that type.
            e.CanExecute = e.Parameter is Url;
        }

        private void UrlDataTemplateOpenLink_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var url = (Url)e.Parameter;
            try
            {
                Web.OpenUrl(url.Href);
            }
            catch (Exception ex)
            {
                // A failure to open the link is shown as a message box rather than thrown.
                MessageBox.Show(ex.Message, "Failed to open link",MessageBoxButton.OK,MessageBoxImage.Error);
            }
            // The event is marked handled whether or not the link opened.
            e.Handled = true;
        }

        private void DocDataTemplateOpenDoc_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute= e.Parameter is Doc;
        }

        private void DocDataTemplateOpenDoc_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var doc = (Doc)e.Parameter;
            // Opens the document's Url with Web.OpenUrl. Unlike the link handler, this catches
            // nothing.
            Web.OpenUrl(doc.Url);
        }

        private void InstallDataTemplateInstall_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is Install;
        }

        private void InstallDataTemplateInstall_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var install = (Install)e.Parameter;
            // The install source is opened as a link, not run.
            Web.OpenUrl(install.Source);
        }

        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F5 calls UpdateDataOnAll on the backend, which is a different call from the Refresh
            // command's backend.Refresh.
            if (e.Key == System.Windows.Input.Key.F5)
            {
                if (Backend != null)
                {
                    Backend.UpdateDataOnAll();
                }
            }
        }

        private void UpdateSoftwareLicense_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void UpdateSoftwareLicense_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                if (backend != null)
                {
                    // With a license configured, the update runs behind a modal waiting dialog.
                    // Without one, the configure dialog opens instead.
                    if (backend.IsLicenseConfigured())
                    {
                        new WaitingDialog(
                            "License update", "Updating license, please wait",
                            () => backend.UpdateSoftwareLicense()) { Owner = this }.ShowDialog();
                    }
                    else
                    {
                        ConfigureSoftwareLicense_Execute(sender, e);
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayErrorMessage(ex, "Unable to update software license");
            }
            
        }

        private void licenseUpdateOk(bool fromGui)
        {
            // Reports success in a tray balloon. The fromGui flag does not change the message.
            ShowTrayInfo("License updated", "License successfully updated");
        }

        private void licenseUpdateError(Exception obj)
        {
            var msg = obj.Message;
            var baseEx = obj.GetBaseException();
            // When the exception wraps another, the base message is appended in parentheses, for
            // example "Update failed(Timeout)".
            if (obj != baseEx)
            {
                msg += "("+baseEx.Message+")";
            }
            ShowTrayError("License update failed!", msg);
        }

        private void onConfig(List<ConfigRunGroup> configs)
        {            
            // Called by the backend when configs need to run. The request dialog is modal and
            // owned by this window.
            new ConfigRequest(configs) { Owner = this }.ShowDialog();            
        }

        private void onErrorUpdate(string path)
        {
            // Called by the backend with the path of an update it could not install.
            MessageBox.Show($"Was unable to install update located at {path}",
                            "Unable to apply update", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void GotoCriticalMessage_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (Backend == null)
                return;

            var url = Backend.CriticalMessageUrl;
            // An empty URL does nothing and leaves the event unhandled. An "install:" URL runs the
            // update and asks for a restart; any other URL opens as a link.
            if (url.Length > 0)
            {
                if (url.StartsWith("install:"))
                {
                    RunUpdate(url,true);
                }
                else
                {
                    Web.OpenUrl(url);
                }
                e.Handled = true;
            }
            
        }

        private void RunUpdateAtExit()
        {
            if (Backend == null)
                return;
            // No update prompt is shown when updates are turned off in the settings.
            if (Backend.Settings.Update == UpdateType.DoNothing)
                return;
            var url = Backend.CriticalMessageUrl;
            // Only a URL with the "install:" prefix means a downloaded update is waiting.
            if (url.Length > 0 && url.StartsWith("install:"))
            {
                System.Windows.Forms.DialogResult r;
                // The prompt repeats until the answer is Yes or No. Yes runs the update without
                // restarting the program afterwards.
                do
                {
                    var todoText = "update";
                    // In DownloadOnly mode, Yes opens the folder holding the update instead of running it.
                    if (Backend.Settings.Update == UpdateType.DownloadOnly)
                        todoText = "go to the folder";
                    r = System.Windows.Forms.MessageBox.Show(GetWindow32(),
                        "A update to SSIN has been downloaded. Do you want to " +todoText+"?", 
                        "Update",
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
                    if (r == System.Windows.Forms.DialogResult.Yes)
                    {
                        RunUpdate(url, false);
                        return; //we don't want to check any more
                    }
                }
                while (r != System.Windows.Forms.DialogResult.No);

            }
        }

        private void RunUpdate(string url,bool startagain)
        {
            // With updates turned off, the user is told and nothing runs.
            if (Backend.Settings.Update == UpdateType.DoNothing)
            {
                System.Windows.Forms.MessageBox.Show("A update was found before you opted out of updates. Please enable updates under settings again to update SSIN.",
                    "Update ignored",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }


            try
            {
                // Strips the prefix to get the file path: "install:C:\x\setup.exe" gives
                // "C:\x\setup.exe".
                var exefile = url.Substring("install:".Length);
                string args = string.Empty;
                //there every update wants to restart but alternativ custom installs might want to skip this
                if (!startagain)
                    args += "/START=no";
                // Only DownloadAndInstall mode executes the file, with elevation. Every other mode opens the
                // folder instead.
                if (Backend.Settings.Update == UpdateType.DownloadAndInstall)
                {
                    // Runs the file elevated, passing the no-restart argument when one was added
                    // above.
                    Execute.Exec(exefile, args,Execute.RunAs.Administrator);
                }
                else
                {
                    // Opens the folder worked out by FileUtil.GetDirectoryFromFile from the file
                    // and the configured update directory.
                    FileUtil.OpenFolder(FileUtil.GetDirectoryFromFile(exefile, Backend.Settings.UpdatePath.Directory));
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the elevated start, is shown as a message box
                // rather than thrown.
                System.Windows.Forms.MessageBox.Show(ex.Message, "Failed to run", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void GotoCriticalMessage_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            if (Backend == null)
            {
                e.CanExecute = false;
                return;
            }
            // Enabled by the message text, not the URL. The Execute handler still checks that the
            // URL is not empty.
            e.CanExecute = Backend.CriticalMessage.Length > 0;
        }

        private void OpenLicenseHelp_Execute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // The event is marked handled after the help page opens.
            Web.OpenUrl("https://license-help.example/license-system/");
            e.Handled = true;
        }

        private void OpenLicenseHelp_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public void OnActivated()
        {
            if (Backend != null)
            {
                // Public so code outside the window can ask the backend, through RefreshOrNot,
                // whether to refresh.
                Backend.RefreshOrNot();
            }
        }

        public void SetMessage(string theMessage, string url)
        {
            if (Backend == null)
                return;
            // Setting the text enables GotoCriticalMessage, and the URL decides what that command
            // does. With no backend the call is ignored.
            Backend.CriticalMessage = theMessage;
            Backend.CriticalMessageUrl = url;

        }

        public void Dispose()
        {
            backend.Dispose();
        }

        public bool FlexeraOptFileIsVisible
        {
            get { return flexeraOptFileIsVisible; }
            set
            {
                // The equality guard sends PropertyChanged only on a real change, as does
                // TrackerStatusIsVisible below.
                if (value == flexeraOptFileIsVisible) return;
                flexeraOptFileIsVisible = value;
                OnPropertyChanged("FlexeraOptFileIsVisible");
            }
        }

        public bool TrackerStatusIsVisible
        {
            get { return trackerStatusIsVisible; }
            set
            {
                if (value == trackerStatusIsVisible) return;
                trackerStatusIsVisible = value;
                OnPropertyChanged("TrackerStatusIsVisible");
            }
        }

        /// <summary>
        /// See: <see cref="http://msdn.microsoft.com/en-us/library/dd233220.aspx"/>
        /// and: <see cref="http://msdn.microsoft.com/en-us/library/ms743695.aspx"/>
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first keeps the null check and the call on the same value, even
            // if a handler unsubscribes in between.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Apply sorting order.
        /// </summary>
        internal static void AddSorting(ListView lv)
        {
            // Clears earlier sorts, then sorts by installed status, then family, then display
            // name. Two apps with equal status and family are ordered by DisplayName.
            lv.Items.SortDescriptions.Clear();
            lv.Items.SortDescriptions.Add(new SortDescription("InstalledStatusString", ListSortDirection.Ascending));
            lv.Items.SortDescriptions.Add(new SortDescription("FamilyName", ListSortDirection.Ascending));
            lv.Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
        }

        private TabItem AddFamilyTab(string display,int index)
        {
            // The tab's content gets the backend and the family name.
            var uninstalled = new UninstalledPrograms();
            uninstalled.Backend = this.backend;
            uninstalled.FamilyName = display;
            var t = CreateTab(display, uninstalled);
            // The index comes from OnRefreshComplete's counter, which keeps family tabs after "My
            // applications".
            this.Tabs.Insert(index, t);
            return t;
        }

        private TabItem AddSimpleTab(string display,UserControl uc)
        {
            var t = CreateTab(display, uc);
            // Appended at the end, unlike family tabs, which are inserted.
            this.Tabs.Add(t);
            return t;
        }

        private TabItem CreateTab(string display,UserControl uc)
        {
            // The header string also serves as the apptabs key for family tabs.
            var tab = new System.Windows.Controls.TabItem()
            {
                Header = display
            };
            
            uc.Margin = new Thickness(6);
            tab.Content = uc;
            return tab;
        }

        /// <summary>
        /// This is the data to bind to the Tab Control.
        /// </summary>
        public ObservableCollection<TabItem> Tabs
        {
            get { return tabs; }
            // Replacing the collection does not raise PropertyChanged.
            set { tabs = value; }
        }

        private void LicenseWasRefreshed()
        {
            // Both visibility flags depend on the license, so both are recomputed after every
            // license refresh.
            this.UpdateOptIsVisible();
            this.UpdateTrackerStatusIsVisible();
        }

        private void ShowTrackerStatusButton()
        {
            // Once set, this flag is never reset anywhere in this class, so the button stays
            // eligible for the rest of the session.
            canShowTrackerStatus = true;
            this.UpdateTrackerStatusIsVisible();
        }

        private void FlexeraOptFileSettingsExecute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Opens with the backend's license handler.
            new FlexeraOptFileDialog(Backend.LicenseHandler) { Owner = this }.ShowDialog();
        }

        private void TrackerStatusExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            new TrackerStatusDialog() { Owner = this }.ShowDialog();
        }

        private void UpdateOptIsVisible()
        {
            // Shown only when the license check reports a server license.
            FlexeraOptFileIsVisible = License.Data.Flexera.IsServerLicense();
        }

        private static bool CanRunUsageTracker()
        {
            string errorMessage;
            var settings = License.Data.LicenseSettings.LoadXml(License.Data.CommonPaths.SettingsXml, out errorMessage);
            // Any load error reported through errorMessage makes the result false. Otherwise the
            // saved RunUsageTracker setting decides.
            if (errorMessage != null) return false;
            return settings.RunUsageTracker;
        }

        private void UpdateTrackerStatusIsVisible()
        {
            // The && chain stops early, so the settings XML is read only when the button is
            // eligible and the license is a server license.
            TrackerStatusIsVisible = canShowTrackerStatus && License.Data.Flexera.IsServerLicense() && CanRunUsageTracker();
        }

        /// <summary>
        /// Backing fields for the two visibility properties. canShowTrackerStatus is set only
        /// through the About box's EnableDebug callback.
        /// </summary>
        private bool flexeraOptFileIsVisible;

        private bool trackerStatusIsVisible;
        private bool canShowTrackerStatus;

        private void OpenUpdateLmAdminUrlExecute(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Opens the installation section of the license help page.
            Web.OpenUrl("https://license-help.example/license-system/server#1.%20Installation");
        }        

    }
}
