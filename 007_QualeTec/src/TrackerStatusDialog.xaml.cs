using System;
using System.Windows;

namespace QualeTec
{
    /// <summary>
    /// Left for issue 8: only the constructor MainWindow or ConfigureLicense calls, so that the
    /// program compiles.
    /// </summary>
    public partial class TrackerStatusDialog : Window
    {
        public TrackerStatusDialog()
        {
            throw new NotImplementedException("Left for issue 8.");
        }
    }
}
