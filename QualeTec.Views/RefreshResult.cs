using System.Collections.Generic;

namespace QualeTec.Views
{
    /// <summary>
    /// The apps gathered in the background after a refresh or an install.
    /// </summary>
    public class RefreshResult
    {
        /// <summary>
        /// Every published app of the visible families.
        /// </summary>
        public List<App> NewApps { get; set; }

        /// <summary>
        /// The installed published apps, without the "License System" family.
        /// </summary>
        public List<App> InstalledApps { get; set; }
    }
}
