using System;
using System.Windows;
using System.Windows.Input;
using Pribedex.Core;

namespace QualeTec
{
    /// <summary>
    /// Version and build of QualeTec, with the log folder and the debug switch.
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Run by the Debug button; MainWindow makes it show the tracker status command.
        /// </summary>
        public Action EnableDebug { get; set; }

        private void Debug_Click(object sender, RoutedEventArgs e)
        {
            EnableDebug?.Invoke();
        }

        private void ShowLogs_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            FileUtil.OpenFolder(Logic.Settings.LogFolder.Create().Directory);
        }
    }
}
