/*
 * Produces the MAC address this machine's licence host ID is built from. It starts lmhostid.exe
 * from the folder of the executing assembly and reads the host IDs it reports. Each ID is matched
 * to a local network interface to pick up that interface's name, type and description.
 * GetSingleAutomaticMacAdress then picks one address, preferring a wireless adapter. The warn flag
 * passes from the public entry points down to the lmhostid filtering and decides whether a machine
 * with only "ffffffff" IDs throws or simply yields no addresses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using Pribedex.Core;

namespace Pribedex.License.Data
{
    /// <summary>
    /// Sorting goes by the ordinal order of Name followed directly by Mac, so ("Eth0", "AA") sorts
    /// before ("Eth0", "BB"), and names are compared before any MAC text.
    /// </summary>
    public class MacAddress : IComparable<MacAddress>
    {
        /// <summary>
        /// This is the default Name of every new instance, and IsAutomatic compares against it. Any
        /// MacAddress whose Name was never set therefore counts as the automatic choice.
        /// </summary>
        public static string NameOfAutomaticAddress = "Automatic";
        /// <summary>
        /// Accepts 12 letters or digits with no separators, six hex pairs joined by '-' or by ':',
        /// or three four-digit hex groups. The dot between those groups is unescaped, so it matches
        /// any single character.
        /// </summary>
        public static readonly Regex MacAddressRegex = new Regex(@"^(?:([a-zA-Z0-9]{12})|(([a-fA-F0-9]{2}-){5}[a-fA-F0-9]{2})|(([a-fA-F0-9]{2}:){5}[a-fA-F0-9]{2})|(([a-fA-F0-9]{4}.){2}[a-fA-F0-9]{4}))$");
        /// <summary>
        /// The separator-free form that GetFlexeraCompatibleMac must produce: exactly 12 letters or
        /// digits.
        /// </summary>
        public static readonly Regex FlexeraMacAddressRegex = new Regex(@"^([a-zA-Z0-9]{12})$");

        public string Description = string.Empty;
        /// <summary>
        /// Holds whatever text was assigned. From a network interface this is
        /// PhysicalAddress.ToString(), and after GetMacAddresses it is lmhostid's spelling of the
        /// ID.
        /// </summary>
        public string Mac = string.Empty;
        public string Name = NameOfAutomaticAddress;
        public NetworkInterfaceType Type = NetworkInterfaceType.Unknown;

        public MacAddress() { }

        public bool MacIsValid => MacAddressRegex.IsMatch(Mac);

        private static string CompareTo_ToString(MacAddress m)
        {
            return m.Name + m.Mac;
        }

        public int CompareTo(MacAddress other)
        {
            return string.Compare(CompareTo_ToString(this), CompareTo_ToString(other), StringComparison.Ordinal);
        }

        public static MacAddress GetAutomaticMacAddressNoWarning()
        {
            return GetSingleAutomaticMacAdress(false);
        }

        public static MacAddress GetAutomaticMacAddressOrThrow()
        {
            return GetSingleAutomaticMacAdress(true);
        }

        /// <summary>
        /// Strips '.', '-' and ':' and lowercases the result, so "00-1A-2B-3C-4D-5E" becomes
        /// "001a2b3c4d5e". Anything that is not then 12 letters or digits throws.
        /// </summary>
        public string GetFlexeraCompatibleMac()
        {
            var mac = Mac;
            mac = mac.Replace(".", "").Replace("-", "").Replace(":", "").ToLower();
            if (!FlexeraMacAddressRegex.IsMatch(mac))
                throw new Exception("The macaddress doesn't seem like a valid flexera address");
            
            return mac;
        }

        /// <summary>
        /// Lazily yields one entry per lmhostid ID, in lmhostid's order. Each ID is compared
        /// against the interfaces by a case-insensitive text match without removing separators. On
        /// a match, that interface object is reused with its Mac overwritten by lmhostid's text.
        /// Without a match, a bare entry is yielded whose Name stays at NameOfAutomaticAddress, so
        /// IsAutomatic reports true for it.
        /// </summary>
        public static IEnumerable<MacAddress> GetMacAddresses(bool warn)
        {
            var all = new List<MacAddress>(CalculateAllMacAddresses());
            // Copying into a list runs lmhostid completely before the first result. Its
            // exceptions, including the teamed-adapter warning, surface on the first MoveNext.
            var lm = new List<string>(CalculateMacAddressesFromLmhostid(warn));
            foreach (var address in lm)
            {
                var finalResult = new MacAddress {Mac = address};
                foreach (var p in all)
                {
                    if (p.Mac.ToLower() != address.ToLower()) continue;
                    finalResult = p;
                    finalResult.Mac = address;
                    break;
                }

                yield return finalResult;
            }
        }


        /// <summary>
        /// Uses Description unless it is blank, then falls back to Name, giving for example "Intel
        /// Ethernet (001122334455)".
        /// </summary>
        public override string ToString()
        {
            if (IsAutomatic()) return "<Determine mac address automatically>";
            var name = Description;
            if (name.Trim() == string.Empty)
                name = Name;
            return $"{name} ({Mac})";
        }


        /// <summary>
        /// An empty list throws. Otherwise the first 802.11 wireless entry wins, and failing that
        /// the first entry in lmhostid's order.
        /// </summary>
        internal static MacAddress DetermineAutomatic(List<MacAddress> addresses)
        {
            if (addresses.Count == 0)
                throw new Exception("No valid mac addresses found");

            foreach (var macAddress in addresses.Where(macAddress => IsWireless(macAddress.Type))) 
                return macAddress;
            return addresses[0];
        }

        internal static MacAddress GetSingleAutomaticMacAdress(bool warn)
        {
            // When warn is false and lmhostid reported only "ffffffff", the list is empty and
            // DetermineAutomatic throws "No valid mac addresses found".
            return DetermineAutomatic(new List<MacAddress>(GetMacAddresses(warn)));
        }

        public bool IsAutomatic()
        {
            return Name == NameOfAutomaticAddress;
        }

        /// <summary>
        /// Yields one entry per interface that GetAllNetworkInterfaces returns, with no filtering
        /// by type or state.
        /// </summary>
        private static IEnumerable<MacAddress> CalculateAllMacAddresses()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var name = nic.Name;
                var mac = nic.GetPhysicalAddress().ToString();
                var type = nic.NetworkInterfaceType;
                var description = nic.Description;

                yield return new MacAddress {Name = name, Mac = mac, Type = type, Description = description};
            }
        }

        /// <summary>
        /// Expects lmhostid output to split into exactly two or three non-empty lines, with the IDs
        /// in the second line after a fixed quoted prefix. Any other line count, or a missing
        /// prefix, throws.
        /// </summary>
        private static IEnumerable<string> CalculateInvalidMacAddressesFromLmhostid()
        {
            var dir = FileUtil.GetDirectoryFromFile(Assembly.GetExecutingAssembly().Location);
            var run = new PathBuilder(dir).File("lmhostid.exe");

            var result = string.Empty;

            try
            {
                result = Execute.ExecWaitGetResult(run);
            }
            catch (Exception exception)
            {
                throw new Exception($"Unable to execute lmhostid at {run}", exception);
            }

            // Splitting on '\n' alone leaves a trailing '\r' on Windows output. The Trim on
            // lines[1] below removes it.
            var lines = result.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            switch (lines.Length)
            {
                case 2:
                {
                    var macText = lines[1].Trim();
                    if (!macText.StartsWith("The FlexNet host ID of this machine is \""))
                        throw new Exception("The output of the call to lmhostid looks invalid");

                    // Two-line output carries a single ID. The surrounding quotes are trimmed off
                    // what follows the prefix.
                    var macAddress = macText.Substring("The FlexNet host ID of this machine is \"".Length).Trim("\"".ToCharArray());
                    yield return macAddress;
                    break;
                }
                case 3:
                {
                    var macText2 = lines[1].Trim();
                    if (!macText2.StartsWith("The FlexNet host ID of this machine is \""))
                        throw new Exception("The output of the call to lmhostid looks invalid");

                    // Three-line output carries several IDs separated by spaces inside the quotes,
                    // for example "001122334455 66778899aabb", which yields two IDs.
                    var macAddresses2 = macText2
                        .Substring("The FlexNet host ID of this machine is \"".Length)
                        .Trim("\"".ToCharArray())
                        .Trim("\"".ToCharArray())
                        .Split(' ');

                    foreach (var macAddress3 in macAddresses2) yield return macAddress3;
                    break;
                }
                default:
                    throw new Exception("Invalid number of lines when calling lmhostid");
            }
        }


        /// <summary>
        /// Drops "ffffffff" IDs after trimming and lowercasing, and passes every other ID through.
        /// The check after the loop runs only once the caller has enumerated to the end.
        /// </summary>
        private static IEnumerable<string> CalculateMacAddressesFromLmhostid(bool warn)
        {
            var count = 0;
            var ff = 0;

            foreach (var macAddress in CalculateInvalidMacAddressesFromLmhostid())
            {
                if (macAddress.ToLower().Trim() == "ffffffff")
                {
                    ff++;
                    continue;
                }

                yield return macAddress;

                count++;
            }

            // Only "ffffffff" IDs and no real one: with warn set, this throws the teamed-adapter
            // message; without it, the sequence just ends empty.
            if (count == 0 && ff > 0)
            {
                if (warn)
                    throw new Exception(
                        "Teamed network adapters are not supported by FLEXlm. This is probably due to virtual machines" +
                        " being installed on your system, e.g. Hyper-V.\n" +
                        "This means FLEXlm cannot uniquely identify your MAC address. You need to manually add the correct address in PribeDex Installer (use the \"+\" button).");
            }
        }

        private static bool IsWireless(NetworkInterfaceType type)
        {
            return type == NetworkInterfaceType.Wireless80211;
        }
    }
}
