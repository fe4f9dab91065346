using System.Drawing;

namespace QualeTec.Properties
{
    /// <summary>
    /// The icons embedded from the Resources folder.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The tray icon.
        /// </summary>
        internal static Icon Application => LoadIcon("Application.ico");

        /// <summary>
        /// The tray icon while app updates are available.
        /// </summary>
        internal static Icon QualeTec_notification => LoadIcon("QualeTec_notification.ico");

        private static Icon LoadIcon(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("QualeTec.Resources." + name))
            {
                return new Icon(stream);
            }
        }
    }
}
