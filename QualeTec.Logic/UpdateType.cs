/*
 * Update handling choices, each labelled for display through Description; Settings defaults to
 * DownloadAndInstall.
 */
using System.ComponentModel;

namespace QualeTec.Logic
{
    public enum UpdateType
    {
        [Description("Download & Install")]
        DownloadAndInstall,
        [Description("Download Only")]
        DownloadOnly,
        [Description("Do nothing")]
        DoNothing
    }
}
