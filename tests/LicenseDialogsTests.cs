/*
 * Tests two parts of the licence dialogs that run without a window. LicenseConfigVM edits a
 * private copy of LicenseSettings: Fix trims padded values, turns blank ones into null, and
 * IsEqualTo compares that copy with other settings. LicenseSources reads a "port@host" source and
 * tries a TCP connection to it. The first test takes one view model through blank, padded and
 * automatic-MAC edits and then a copy. The second opens a loopback listener on a free port,
 * connects while it is up and expects a SocketException once it has stopped.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Pribedex.License.Data;
using QualeTec.Views;
using Xunit;

namespace Pribedex.Tests
{
    /// <summary>
    /// The non-WPF parts of QualeTec's licence dialogs: the activate-license dialog's editable
    /// copy of the settings, and the licence sources' server test.
    /// </summary>
    public class LicenseDialogsTests
    {
        [Fact]
        public void LicenseConfigVMEditsACopyComparedAsFixLeavesIt()
        {
            // The settings name a specific adapter, so the view model starts on a non-automatic
            // MAC whose Name comes from MacName.
            var settings = new LicenseSettings { LicenseName = "team/site", MacAddress = "001a2b3c4d5e", MacName = "eth0" };
            var vm = new LicenseConfigVM(settings);
            var changed = new List<string>();
            vm.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // Right after construction the edited copy matches the settings it was built from.
            Assert.True(vm.IsEqualTo(settings));
            Assert.Equal("eth0", vm.Mac.Name);
            Assert.False(vm.Mac.IsAutomatic());

            // A blank option counts as the absent one it becomes on Fix.
            vm.OptHost = "  ";
            Assert.True(vm.IsEqualTo(settings));
            vm.Fix();
            Assert.Null(vm.OptHost);

            // Both values are padded with spaces; Fix below trims them before they are stored.
            vm.LicenseUrl = " http://127.0.0.1:1/ ";
            vm.OptVendorPort = " 27010 ";
            Assert.False(vm.IsEqualTo(settings));
            vm.Fix();
            Assert.Equal("http://127.0.0.1:1/", vm.LicenseUrl);
            Assert.Equal("27010", vm.Internal.OptVendorPort);
            // The edit lands only in vm.Internal, and the settings object passed in keeps its null
            // port, so the view model works on a copy.
            Assert.Null(settings.OptVendorPort);
            // Setting LicenseUrl raised PropertyChanged with that property name.
            Assert.Contains("LicenseUrl", changed);

            // The automatic choice is kept as an empty MAC, as unconfigured settings have it.
            vm.Mac = vm.AutomaticMac;
            Assert.Equal(string.Empty, vm.Internal.MacAddress);
            Assert.Equal(string.Empty, vm.Internal.MacName);
            Assert.False(vm.IsEqualTo(settings));
            Assert.True(new LicenseConfigVM().Mac.IsAutomatic());

            // CreateCopy gives a new internal settings object with equal values but shares the Mac
            // selection by reference, and changing a field on the copy makes it differ.
            var copy = vm.CreateCopy();
            Assert.Same(vm.Mac, copy.Mac);
            Assert.NotSame(vm.Internal, copy.Internal);
            Assert.True(copy.IsEqualTo(vm.Internal));
            copy.AutoUpdateLicense = !vm.AutoUpdateLicense;
            Assert.False(copy.IsEqualTo(vm.Internal));
        }

        [Fact]
        public void ServerConnectionTestReachesPortAtHostOnly()
        {
            string host;
            int port;
            Assert.False(LicenseSources.TryParseServer("/usr/share/PribeDex/license.lic", out host, out port));
            Assert.False(LicenseSources.TryParseServer("@127.0.0.1", out host, out port));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var source = $"{((IPEndPoint)listener.LocalEndpoint).Port}@127.0.0.1";
            try
            {
                Assert.True(LicenseSources.TryParseServer(source, out host, out port));
                // Returns without throwing while the listener accepts connections within the
                // five-second limit.
                LicenseSources.TestServerConnection(source, TimeSpan.FromSeconds(5));
            }
            finally
            {
                listener.Stop();
            }

            // After Stop nothing listens on that port, so the connect fails with a
            // SocketException; a source that is not a server throws ArgumentException instead.
            Assert.Throws<SocketException>(() => LicenseSources.TestServerConnection(source, TimeSpan.FromSeconds(5)));
            Assert.Throws<ArgumentException>(() => LicenseSources.TestServerConnection("license.lic", TimeSpan.FromSeconds(5)));
        }
    }
}
