/*
 * Target platforms with display labels from Description; Indifferent is shown as "Automatic".
 */
using System.ComponentModel;

namespace QualeTec.Logic
{
    public enum Platform
    {
        [Description("Windows 32")]
        Win32,
        [Description("Windows 64")]
        Win64,
        [Description("Automatic")]
        Indifferent,
    }


}
