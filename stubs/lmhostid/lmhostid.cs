// Stand-in for Flexera's lmhostid.exe, which 006 MacAddress runs (no arguments) from the folder of
// the License.Data assembly. It prints the host IDs of this machine's network cards: each card's
// hardware address (six bytes, not all zero) as twelve lowercase hex digits. One ID gives two lines,
// several give three, in the form MacAddress reads:
//   line 1: what printed it
//   line 2: The FlexNet host ID of this machine is "<id>"   (several: "<id> <id> ...")
//   line 3 (several IDs only): a hint to use one of them
// No such card gives a second line without IDs and exit code 1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Stubs.Lmhostid
{
	public static class Lmhostid
	{
		private static int Main()
		{
			var ids = new List<string>();
			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				var bytes = nic.GetPhysicalAddress().GetAddressBytes();
				if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && bytes.Length == 6 && bytes.Any(b => b != 0))
				{
					ids.Add(string.Concat(bytes.Select(b => b.ToString("x2"))));
				}
			}

			Console.WriteLine("lmhostid stand-in (stubs/lmhostid): the host IDs of this machine's network cards");
			if (ids.Count == 0)
			{
				Console.WriteLine("No network card with a hardware address was found on this machine.");
				return 1;
			}

			Console.WriteLine("The FlexNet host ID of this machine is \"{0}\"", string.Join(" ", ids));
			if (ids.Count > 1)
			{
				Console.WriteLine("Use one of the host IDs above.");
			}

			return 0;
		}
	}
}
