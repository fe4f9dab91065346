/*
 * Builds fixed file paths inside a "PribeDex/License System 4" folder under the machine-wide
 * application data directory, so every program reading or writing license files uses the same
 * locations. The static fields are computed once, when the class is first used.
 */
using System;
using Pribedex.Core;

namespace Pribedex.License.Data
{
    /// <summary>
    /// Common paths to make it easier to know where PribeDex files ar stored
    /// </summary>
    public static class CommonPaths
    {
        /// <summary>
        /// Each read of this property builds a new PathBuilder and calls Create again; each static
        /// field below reads it once during type initialization.
        /// </summary>
        private static PathBuilder SystemLicenseDir =>
            new PathBuilder(Environment.SpecialFolder.CommonApplicationData).Directories("PribeDex",
                "License System 4").Create();

        public static readonly string PribedexOpt = SystemLicenseDir.SimpleFile("pribedex.opt");

        public static readonly string PribedexOptJson = SystemLicenseDir.SimpleFile("pribedex-opt.json");

        /// <summary>
        /// Takes any folder, so callers can find a license file outside the system folder;
        /// LicensePath applies it to the system folder.
        /// </summary>
        public static string LicensePathFromFolder(PathBuilder folder)
        {
            return folder.SimpleFile("license.lic");
        }

        public static readonly string LicensePath = LicensePathFromFolder(SystemLicenseDir);


        /// <summary>
        /// LicenseUpdateLog picks XML or JSON by whether the path ends in "xml", so this ".json"
        /// path is always read and written as JSON.
        /// </summary>
        public static readonly string UpdateLogJsonOrXml = SystemLicenseDir.SimpleFile("license-update-info.json");


        public static readonly string SettingsXml = SystemLicenseDir.SimpleFile("license-settings.xml");


        public static readonly string PathToTrackFile = SystemLicenseDir.SimpleFile("usage.json");


        public static readonly string PathToPribedexFile = SystemLicenseDir.SimpleFile("pribedex.usage.json");



        public static readonly string PathToTrackedFeatures = SystemLicenseDir.SimpleFile("tracker-output.json");

    }
}
