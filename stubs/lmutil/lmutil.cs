// Stand-in for Flexera's lmutil.exe, which 002 runs from the folder of the AutoUpdater assembly
// (PathToFlexTool.LmUtil): the usage tracker (Tracker) and the reread request. Two commands:
//   lmstat [-a -s -e -c -f, also joined as -asecf] [-S VENDOR] -c LICENSE
//     The status of the licence server that LICENSE describes, in the form CurrentUsageParser reads:
//     the detection banner, the server from the SERVER line, "Vendor daemon status" with each
//     VENDOR (only VENDOR with -S), and for each FEATURE line of that vendor its issued count from
//     the line, the users of it and their number. The users are the checkouts listed in the plain
//     file checkouts.txt beside LICENSE, one a line: FEATURE USER COMPUTER [START], START as
//     "yyyy-MM-dd HH:mm" (else the file's time); lines starting with # are skipped.
//   lmreread -c LICENSE
//     Success ("lmreread successful") when LICENSE can be read and has SERVER and VENDOR lines.
// Exit code 0 on success, 1 otherwise.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Stubs.Lmutil
{
	public static class Lmutil
	{
		public const string CheckoutsFileName = "checkouts.txt";

		private static int Main(string[] args)
		{
			string license = null;
			string vendor = null;
			for (var i = 1; i < args.Length - 1; i++)
			{
				if (args[i] == "-c")
				{
					license = args[++i];
				}
				else if (args[i] == "-S")
				{
					vendor = args[++i];
				}
			}

			Console.WriteLine("lmutil stand-in (stubs/lmutil)");
			var command = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
			if (command != "lmstat" && command != "lmreread")
			{
				Console.WriteLine("Usage: lmutil lmstat [-asecf] [-S VENDOR] -c LICENSE | lmutil lmreread -c LICENSE");
				return 1;
			}

			if (license == null || !File.Exists(license))
			{
				Console.WriteLine("{0} failed: cannot find license file \"{1}\"", command, license);
				return 1;
			}

			var lines = ReadLines(license);
			var server = lines.FirstOrDefault(l => Is(l, "SERVER", 3));
			var vendors = lines.Where(l => Is(l, "VENDOR", 2)).Select(l => l[1]).Where(v => vendor == null || v == vendor).ToList();
			if (server == null || vendors.Count == 0)
			{
				Console.WriteLine("{0} failed: no SERVER line or no VENDOR {1} line in \"{2}\"", command, vendor, license);
				return 1;
			}

			if (command == "lmreread")
			{
				Console.WriteLine("lmreread successful");
				return 0;
			}

			var host = server[1];
			var port = server.Length > 3 ? server[3] : "27000";
			var checkouts = ReadCheckouts(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(license)), CheckoutsFileName));
			Console.WriteLine("lmstat of {0} on {1:ddd M/d/yyyy HH:mm}", license, DateTime.Now);
			Console.WriteLine("[Detecting lmgrd processes...]");
			Console.WriteLine("License server status: {0}@{1}", port, host);
			Console.WriteLine("    License file(s) on {0}: {1}:", host, license);
			Console.WriteLine();
			var handle = 100;
			foreach (var name in vendors)
			{
				Console.WriteLine("Vendor daemon status (on {0}):", host);
				Console.WriteLine();
				Console.WriteLine("  {0}: UP", name);
				Console.WriteLine();
				Console.WriteLine("Feature usage info:");
				Console.WriteLine();
				foreach (var feature in lines.Where(l => Is(l, "FEATURE", 6) && l[2] == name))
				{
					var users = checkouts.Where(c => c[0] == feature[1]).ToList();
					Console.WriteLine("Users of {0}:  (Total of {1} issued;  Total of {2} in use)", feature[1], Licenses(feature[5]), Licenses(users.Count.ToString()));
					Console.WriteLine();
					Console.WriteLine("  \"{0}\" v{1}, vendor: {2}, expiry: {3}", feature[1], feature[3], name, feature[4]);
					if (users.Count > 0)
					{
						Console.WriteLine("  floating license");
						Console.WriteLine();
						foreach (var user in users)
						{
							Console.WriteLine(
								"    {0} {1} {1} (v{2}) ({3}/{4} {5}), start {6}",
								user[1], user[2], feature[3], host, port, ++handle, user[3]);
						}
					}

					Console.WriteLine();
				}
			}

			return 0;
		}

		private static bool Is(string[] line, string keyword, int fields)
		{
			return line.Length >= fields && string.Equals(line[0], keyword, StringComparison.OrdinalIgnoreCase);
		}

		private static string Licenses(string count)
		{
			return count + (count == "1" ? " license" : " licenses");
		}

		/// <summary>
		/// The licence file's lines split at blanks, with lines that end in '\' joined to the next.
		/// </summary>
		private static List<string[]> ReadLines(string path)
		{
			var text = File.ReadAllText(path).Replace("\\\r\n", " ").Replace("\\\n", " ");
			return text.Split('\n').Select(l => l.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries)).Where(l => l.Length > 0).ToList();
		}

		/// <summary>
		/// Each checkout as feature, user, computer and its start as lmstat prints it ("Mon 3/14 9:05").
		/// </summary>
		private static List<string[]> ReadCheckouts(string path)
		{
			var result = new List<string[]>();
			if (!File.Exists(path))
			{
				return result;
			}

			foreach (var line in File.ReadAllLines(path))
			{
				var fields = line.Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
				if (fields.Length < 3 || fields[0].StartsWith("#"))
				{
					continue;
				}

				DateTime start;
				if (fields.Length < 4 || !DateTime.TryParseExact(fields[3].Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
				{
					start = File.GetLastWriteTime(path);
				}

				result.Add(new[] { fields[0], fields[1], fields[2], start.ToString("ddd M/d H:mm", CultureInfo.InvariantCulture) });
			}

			return result;
		}
	}
}
