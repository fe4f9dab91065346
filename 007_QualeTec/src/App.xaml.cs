using System;
using System.Windows;
using System.Windows.Controls;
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

        private void AppList_Loaded(object sender, RoutedEventArgs e)
        {
            QualeTec.MainWindow.AddSorting((ListView)sender);
        }
    }
}
