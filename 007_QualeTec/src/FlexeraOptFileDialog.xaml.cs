using System;
using System.Windows;
using QualeTec.Views;

namespace QualeTec
{
    /// <summary>
    /// Left for issue 8: only the constructor MainWindow or ConfigureLicense calls, so that the
    /// program compiles.
    /// </summary>
    public partial class FlexeraOptFileDialog : Window
    {
        public FlexeraOptFileDialog(SoftwareLicenseUpdateHandler handler)
        {
            throw new NotImplementedException("Left for issue 8.");
        }
    }
}
