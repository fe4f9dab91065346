using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Pribedex.Core.Wpf;

namespace QualeTec
{
    /// <summary>
    /// Interaction logic for App.xaml: opens MainWindow and holds the templates the tabs share.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Shows an error to the user; may be called from any thread.
        /// </summary>
        public static void DisplayException(Exception ex)
        {
            ExceptionDisplay.DisplayException(ex, "QualeTec error");
        }

        /// <summary>
        /// An exception no handler caught, such as "Uninstall currently unsupported", is shown
        /// and the program goes on.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            DisplayException(e.Exception);
            e.Handled = true;
        }

        private void AppList_Loaded(object sender, RoutedEventArgs e)
        {
            QualeTec.MainWindow.AddSorting((ListView)sender);
        }
    }
}
