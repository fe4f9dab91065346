using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Pribedex.Core;

namespace QualeTec.Views
{
    /// <summary>
    /// The licence sources the Flexera client reads for the pribedex vendor: the vendor's
    /// licence-file variable in the FLEXlm License Manager key, a path-separator list of licence
    /// files and port@host servers, searched in order.
    /// </summary>
    public static class LicenseSources
    {
        public const string RegistryKey = @"SOFTWARE\FLEXlm License Manager";

        public const string ValueName = "PRIBEDEX_LICENSE_FILE";

        /// <summary>
        /// The sources in the order the client tries them; none when the value is not set.
        /// </summary>
        public static List<string> Load()
        {
            var value = Reg.LocalMachine(RegistryKey, ValueName) ?? string.Empty;
            return value.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(source => source.Trim())
                .Where(source => source.Length != 0)
                .ToList();
        }

        public static void Save(IEnumerable<string> sources)
        {
            Reg.LocalMachine(RegistryKey, ValueName, string.Join(Path.PathSeparator.ToString(), sources));
        }

        /// <summary>
        /// A server source is port@host, e.g. 27000@licenses; anything else is a licence file.
        /// </summary>
        public static bool TryParseServer(string source, out string host, out int port)
        {
            host = null;
            port = 0;
            var parts = source.Trim().Split('@');
            if (parts.Length != 2 || parts[1].Length == 0)
            {
                return false;
            }

            host = parts[1];
            return int.TryParse(parts[0], out port) && port > 0 && port <= 65535;
        }

        /// <summary>
        /// Opens a TCP connection to the server source and closes it again; throws when the
        /// source is no port@host, the connection is refused, or no answer comes within the
        /// timeout.
        /// </summary>
        public static void TestServerConnection(string source, TimeSpan timeout)
        {
            string host;
            int port;
            if (!TryParseServer(source, out host, out port))
            {
                throw new ArgumentException($"\"{source}\" is not a license server (port@host)");
            }

            using (var client = new TcpClient())
            {
                var connecting = client.BeginConnect(host, port, null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(timeout))
                {
                    throw new TimeoutException($"No answer from {host} on port {port} within {timeout.TotalSeconds} seconds");
                }

                client.EndConnect(connecting);
            }
        }
    }
}
