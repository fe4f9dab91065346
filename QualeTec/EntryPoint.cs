using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using QualeTec.Properties;
using Core = Pribedex.Core;
using Installer = QualeTec;
using License = Pribedex.License;

namespace QualeTec
{
    public class EntryPoint
    {
        [STAThreadAttribute]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main(string[] args)
        {
            Mutex mutex = null;
            ToolTip tooltip = new ToolTip();
            tooltip.IsOpen = true; tooltip.IsOpen = false; //Workaround: Keep this AT THE TOP or any WPF code could cause a crash!

            if (Properties.Settings.Default.IsRestarting)
            {
                Properties.Settings.Default.IsRestarting = false;
                Properties.Settings.Default.Save();
                Thread.Sleep(3000);
            }

            if (!IsValidHash())
            {
                System.Windows.Forms.MessageBox.Show("QualeTec installation is damaged. Please uninstall and reinstall!", "Invalid installation", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                Core.Web.OpenUrl(@"https://download.example/ssin.html");
                return;
            }

            try
            {
                const string guidString = "QualeTec Unique Identifier";

                // [NOTE] Must be wrapped in try/finally statement to guarantee release of mutex.
                mutex = new Mutex(true, guidString);

                if (mutex.WaitOne(TimeSpan.Zero))
                {
                    // Only single instance.
                    RunApplication();
                }
                else if (args.Contains("-exit"))
                {
                    BroadcastMessage(NativeMethods.WM_PLSKILLMENOW);
                }
                else
                {
                    BroadcastMessage(NativeMethods.WM_SHOWME);
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Installer problem", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                Application.Current?.Shutdown();
            }
            finally
            {
                if (mutex != null)
                {
                    mutex.Close();
                }
            }
        }

        private static IEnumerable<string> GetHashes()
        {
            yield return GeneratedData.BuildHash;
            yield return Core.GeneratedData.BuildHash;
            yield return Core.Wpf.GeneratedData.BuildHash;
            yield return Installer.Logic.GeneratedData.BuildHash;
            yield return Installer.Views.GeneratedData.BuildHash;
            yield return License.Data.GeneratedData.BuildHash;
        }

        private static bool IsValidHash()
        {
            try
            {
                return GetHashes().All(x => (x == GeneratedData.BuildHash));
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        private static void BroadcastMessage(int msg)
        {
            // Send message to other instances.
            foreach (var process in Process.GetProcessesByName("QualeTec"))
            {
                NativeMethods.PostMessage(
                    process.MainWindowHandle,
                    msg,
                    IntPtr.Zero,
                    IntPtr.Zero);
            }

            // Send message to all running windows.
            // Posting a message to this handle means the message is sent to all top-level windows in the system.
            NativeMethods.PostMessage(
                   (IntPtr)0xFFFF,
                   msg,
                   IntPtr.Zero,
                   IntPtr.Zero);
        }

        private static void RunApplication()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
