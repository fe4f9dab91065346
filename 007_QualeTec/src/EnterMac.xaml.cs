using System;
using System.Windows;
using Pribedex.License.Data;

namespace QualeTec
{
    /// <summary>
    /// Left for issue 8: only the constructor MainWindow or ConfigureLicense calls, so that the
    /// program compiles.
    /// </summary>
    public partial class EnterMac : Window
    {
        public EnterMac(MacAddress mac)
        {
            throw new NotImplementedException("Left for issue 8.");
        }
    }
}
