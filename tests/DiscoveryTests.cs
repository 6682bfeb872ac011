/*
 * Finding the tablet and the PC: NativeDiscovery's UDP answer on loopback and what it drops, the
 * adb probe and USB connect through the adb stand-in in stubs/ (found through ANDROID_HOME), and
 * how adb's text is read.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace TabletBridge.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so the ANDROID_HOME change in
    /// UsbProbeAndConnectGoThroughAdb cannot race the other classes in this collection.
    /// </summary>
    [Collection(Sandbox.Name)]
    public sealed class DiscoveryTests
    {
        /// <summary>The reply to one packet, or null when none comes within the wait.</summary>
        static Dictionary<string, object> Ask(UdpClient udp, string text, int waitMs = 400)
        {
            byte[] packet = Encoding.UTF8.GetBytes(text);
            udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, NativeDiscovery.Port));
            // The timeout is set before Receive. When it runs out, Receive throws SocketException,
            // which is caught and returned as null.
            udp.Client.ReceiveTimeout = waitMs;
            try
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(udp.Receive(ref from)));
            }
            catch (SocketException) { return null; }
        }

        [Fact]
        public void DiscoveryAnswersWithThePcDescription()
        {
            // NativeDiscovery takes a factory for the PC description and returns it under "pc" in
            // each reply.
            using (var discovery = new NativeDiscovery(() => new { identity = "pc-identity", port = 17891 }))
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                discovery.Start();
                // A header line, then the nonce line. The reply echoes the nonce so the tablet can
                // match it to its own question.
                var reply = Ask(udp, "TABLETBRIDGE_DISCOVER_V1\nnonce-1\n", 3000);
                Assert.Equal("TabletBridge/1", reply["protocol"]);
                Assert.Equal("nonce-1", reply["nonce"]);
                Assert.Equal("pc-identity", ((Dictionary<string, object>)reply["pc"])["identity"]);
            }
        }

        [Fact]
        public void DiscoveryDropsRepeatsAndMalformedPackets()
        {
            using (var discovery = new NativeDiscovery(() => new { identity = "pc-identity" }))
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                discovery.Start();
                Assert.NotNull(Ask(udp, "TABLETBRIDGE_DISCOVER_V1\na", 3000));
                // Sent straight after "a", so it falls inside the window and gets no reply.
                Assert.Null(Ask(udp, "TABLETBRIDGE_DISCOVER_V1\nb"));
                // The 200 ms sleep plus b's 400 ms wait puts about 600 ms between "a" and the next
                // packet, past the 500 ms window.
                Thread.Sleep(200);
                // Past the 500 ms window: these are dropped for what they are.
                Assert.Null(Ask(udp, "TABLETBRIDGE_DISCOVER_V2\nc"));
                // A 65-character nonce is dropped.
                Assert.Null(Ask(udp, "TABLETBRIDGE_DISCOVER_V1\n" + new string('n', 65)));
                // A valid short nonce followed by 110 spaces is also dropped.
                Assert.Null(Ask(udp, "TABLETBRIDGE_DISCOVER_V1\nx" + new string(' ', 110)));
                // A well-formed packet is answered again, so the drops above were not caused by
                // the window.
                Assert.Equal("d", Ask(udp, "TABLETBRIDGE_DISCOVER_V1\nd", 3000)["nonce"]);
            }
        }

        [Fact]
        public async Task UsbProbeAndConnectGoThroughAdb()
        {
            // ANDROID_HOME is process-wide, so the old value is saved and put back in finally.
            string saved = Environment.GetEnvironmentVariable("ANDROID_HOME");
            try
            {
                // An empty folder has no adb, so the probe reports ToolsMissing and ConnectAsync
                // throws.
                Environment.SetEnvironmentVariable("ANDROID_HOME", Sandbox.NewFolder());
                Assert.Equal(UsbDeviceState.ToolsMissing, (await DeviceDiscovery.ProbeAsync(CancellationToken.None)).State);
                await Assert.ThrowsAsync<InvalidOperationException>(() => new AdbBridge().ConnectAsync());

                // The stubs folder holds an adb that reports a single device, TBSTUB0001.
                Environment.SetEnvironmentVariable("ANDROID_HOME", System.IO.Path.Combine(Sandbox.Repo, "stubs"));
                var status = await DeviceDiscovery.ProbeAsync(CancellationToken.None);
                Assert.Equal(UsbDeviceState.Ready, status.State);
                Assert.Equal("TBSTUB0001", status.Serial);

                var adb = new AdbBridge();
                Assert.Equal("TBSTUB0001", await adb.ConnectAsync());
                Assert.Equal("TBSTUB0001", adb.Target);
                // Disconnecting clears Target.
                await adb.DisconnectAsync();
                Assert.Null(adb.Target);
            }
            finally { Environment.SetEnvironmentVariable("ANDROID_HOME", saved); }
        }

        [Fact]
        public void AdbTextIsClassified()
        {
            // Output "device" wrapped in CRLF, with exit code 0, reads as Ready.
            Assert.Equal(UsbDeviceState.Ready, DeviceDiscovery.ParseProbe("\r\ndevice\r\n", "", 0, "").State);
            // With a fourth argument of "bad:serial", the same "device" output reads as Error.
            Assert.Equal(UsbDeviceState.Error, DeviceDiscovery.ParseProbe("device", "", 0, "bad:serial").State);
            Assert.Equal(UsbDeviceState.Multiple, DeviceDiscovery.ParseProbe("", "error: more than one device/emulator", 1, "").State);
            Assert.Equal(UsbDeviceState.Unauthorized, DeviceDiscovery.ParseProbe("", "error: device unauthorized.", 1, "").State);
            Assert.Equal(UsbDeviceState.Offline, DeviceDiscovery.ParseProbe("", "error: device offline", 1, "").State);
            Assert.Equal(UsbDeviceState.None, DeviceDiscovery.ParseProbe("", "error: no devices/emulators found", 1, "").State);
            // "device" output with exit code 1 is Error, so a nonzero exit overrides the output
            // text.
            Assert.Equal(UsbDeviceState.Error, DeviceDiscovery.ParseProbe("device", "", 1, "").State);

            // Emulator, host:port and tls-connect entries are left out, so the one USB serial
            // remains and the result is Ready.
            var one = DeviceDiscovery.ParseDevices("List of devices attached\nR58M1234ABC\tdevice\nemulator-5554\tdevice\n127.0.0.1:5555\tdevice\nadb-R58_adb-tls-connect._tcp\tdevice\n");
            Assert.Equal(UsbDeviceState.Ready, one.State);
            Assert.Equal("R58M1234ABC", one.Serial);
            // An unauthorized device still counts, so two lines give Multiple. Space-separated
            // lines are read as well as tab-separated ones.
            Assert.Equal(UsbDeviceState.Multiple, DeviceDiscovery.ParseDevices("R58M1234ABC device\nR58M9999XYZ unauthorized\n").State);
            // A header with no device lines gives None.
            Assert.Equal(UsbDeviceState.None, DeviceDiscovery.ParseDevices("List of devices attached\n\n").State);
        }
    }
}
