using System;
using System.Windows;
using Pribedex.Core;
using Pribedex.Core.Wpf;

namespace QualeTec
{
    /// <summary>
    /// Runs an action off the UI thread while it shows a message. It closes with true when the
    /// action succeeds; otherwise it shows the error and closes with false.
    /// </summary>
    public partial class WaitingDialog : Window
    {
        private readonly Action action;

        public WaitingDialog(string title, string text, Action action)
        {
            InitializeComponent();
            Title = title;
            message.Text = text;
            this.action = action;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BackgroundCall.Run(
                action,
                work =>
                {
                    work();
                    return true;
                },
                ok => Finish(true),
                ex =>
                {
                    ExceptionDisplay.DisplayException(ex, Title);
                    Finish(false);
                });
        }

        /// <summary>
        /// A window the user already closed takes no result.
        /// </summary>
        private void Finish(bool result)
        {
            if (IsVisible)
            {
                DialogResult = result;
            }
        }
    }
}
