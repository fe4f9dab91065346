using Microsoft.Win32;

namespace Pribedex.License.Data
{
    /// <summary>
    /// Describes where the licence server's option-file settings come from.
    /// </summary>
    public enum FlexeraOptFileStatus
    {
        CustomSettingsFromPribedex,
        NoSettings,
        ManuallyWrittenFile,
    }
}
