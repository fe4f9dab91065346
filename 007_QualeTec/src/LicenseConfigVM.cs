using System;
using Pribedex.License.Data;

namespace QualeTec
{
    /// <summary>
    /// Left for issue 8: only the members ConfigureLicense calls, so that the program compiles.
    /// </summary>
    public class LicenseConfigVM
    {
        public LicenseConfigVM()
        {
            throw new NotImplementedException("Left for issue 8.");
        }

        public LicenseConfigVM(LicenseSettings settings)
        {
            throw new NotImplementedException("Left for issue 8.");
        }

        public MacAddress AutomaticMac { get; }

        public MacAddress Mac { get; set; }

        public string LicenseName { get; set; }

        public string LicenseUrl { get; set; }

        public bool AutoUpdateLicense { get; set; }

        public string OptVendorDaemon { get; set; }

        public string OptVendorOpts { get; set; }

        public LicenseSettings Internal { get; }

        public bool IsEqualTo(LicenseSettings settings)
        {
            throw new NotImplementedException("Left for issue 8.");
        }

        public void Fix()
        {
            throw new NotImplementedException("Left for issue 8.");
        }

        public LicenseConfigVM CreateCopy()
        {
            throw new NotImplementedException("Left for issue 8.");
        }
    }
}
