using System;
using System.Windows;

namespace Pribedex.Core.Wpf
{
    /// <summary>
    /// Shows an exception to the user.
    /// </summary>
    public static class ExceptionDisplay
    {
        /// <summary>
        /// Shows the exception with its inner exceptions in an error message box.
        /// </summary>
        public static void DisplayException(Exception ex, string title)
        {
            MessageBox.Show(ExceptionUtil.GenerateString(ex), title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
