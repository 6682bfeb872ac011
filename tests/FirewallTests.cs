/*
 * FirewallSetup's helper side and the parent's reading of it: the command the elevated copy runs,
 * the result file it leaves (there is no firewall COM object on this machine, so it always reports
 * a failure), the message the parent builds from that file, which arguments count as a command,
 * and RuleMatches, the check that a rule is exactly the one ConfigureRule writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace TabletBridge.Tests
{
    [Collection(Sandbox.Name)]
    public sealed class FirewallTests
    {
        /// <summary>
        /// Calls a non-public static method of FirewallSetup by reflection. The target is null
        /// because the method is static.
        /// </summary>
        static object Private(string name, params object[] args) =>
            typeof(FirewallSetup).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// Reads a property as text, so the bool Success compares as "False".
        /// </summary>
        static string Field(object result, string name) => Convert.ToString(result.GetType().GetProperty(name).GetValue(result));

        [Fact]
        public void HelperCommandLeavesAResultFileTheParentReads()
        {
            // The helper names its result file after this pid, as firewall-<pid>.json under
            // LocalAppData.
            int pid = Process.GetCurrentProcess().Id;
            DateTime started = DateTime.UtcNow;
            int exitCode;
            try
            {
                Assert.True(FirewallSetup.TryHandleCommand(new[] { "--firewall-disable" }));
                exitCode = Environment.ExitCode;
            }
            finally { Environment.ExitCode = 0; }
            Assert.NotEqual(0, exitCode);
            Assert.True(File.Exists(Path.Combine(Sandbox.LocalAppData, "TabletBridge", "diagnostics", "firewall-" + pid + ".json")));

            object result = Private("ReadResult", pid, started);
            Assert.NotNull(result);
            Assert.Equal("False", Field(result, "Success"));
            string stage = Field(result, "Stage");
            // The HResult stored in the file is the same value as the exit code.
            Assert.Equal(exitCode.ToString(), Field(result, "HResult"));
            string message = (string)Private("FriendlyError", result, exitCode);
            Assert.Contains("[" + stage + "]", message);
            // The message carries the stage in brackets and the exit code as 0x followed by eight
            // hex digits.
            Assert.Contains("0x" + exitCode.ToString("X8"), message);

            // A file from another helper, or one written before this helper started, is not used.
            Assert.Null(Private("ReadResult", pid + 100000, started));
            Assert.Null(Private("ReadResult", pid, DateTime.UtcNow.AddSeconds(10)));
            // With no result, the message falls back to the HelperResultUnavailable stage.
            Assert.Contains("[HelperResultUnavailable]", (string)Private("FriendlyError", null, 5));
        }

        [Fact]
        public void OnlyExactHelperArgumentsAreCommands()
        {
            // A fresh GUID is used as the adapter argument. "adapter", which is not a GUID, is
            // rejected.
            string adapter = Guid.NewGuid().ToString();
            // Each of these argument lists is refused: "--background", "--firewall-disable" with
            // an extra argument, and "--firewall-enable" with a non-GUID adapter or with loopback.
            foreach (var args in new[]
            {
                new[] { "--background" }, new[] { "--firewall-disable", adapter }, new[] { "--firewall-enable", "adapter", "127.0.0.1" },
                // Loopback is not a network a tablet can reach.
                new[] { "--firewall-enable", adapter, "127.0.0.1" },
            })
                Assert.False(FirewallSetup.TryHandleCommand(args));
            // Refused arguments leave the exit code untouched.
            Assert.Equal(0, Environment.ExitCode);
        }

        public sealed class Rule
        {
            public bool Enabled { get; set; } = true;
            public int Protocol { get; set; } = 6;
            public int Profiles { get; set; } = 7;
            public int Direction { get; set; } = 1;
            public int Action { get; set; } = 1;
            public string LocalPorts { get; set; } = "17891";
            public string LocalAddresses { get; set; } = "*";
            public object Interfaces { get; set; } = new object[] { "Wi-Fi" };
            public string RemoteAddresses { get; set; } = "LocalSubnet";
            public bool EdgeTraversal { get; set; }
        }

        [Fact]
        public void RuleMatchesOnlyTheRuleConfigureRuleWrites()
        {
            var wifi = new NetworkChoice { AdapterName = "Wi-Fi" };
            Assert.True(FirewallSetup.RuleMatches(new Rule(), wifi, "", false));
            // With the last argument true, the match expects the other protocol and port values.
            Assert.True(FirewallSetup.RuleMatches(new Rule { Protocol = 17, LocalPorts = "17892" }, wifi, "", true));
            // A null network choice still matches the default rule's Wi-Fi interface.
            Assert.True(FirewallSetup.RuleMatches(new Rule(), null, "", false));

            Assert.False(FirewallSetup.RuleMatches(new Rule(), new NetworkChoice { AdapterName = "Ethernet" }, "", false));
            // The default rule fails when the last argument is true.
            Assert.False(FirewallSetup.RuleMatches(new Rule(), wifi, "", true));
            // Changing any single property breaks the match. For Interfaces, a second entry does,
            // and so does a plain string in place of an array.
            foreach (var changed in new[]
            {
                new Rule { Enabled = false }, new Rule { Protocol = 17 }, new Rule { Profiles = 3 },
                new Rule { Direction = 2 }, new Rule { Action = 0 }, new Rule { LocalPorts = "17890" },
                new Rule { LocalAddresses = "127.0.0.1" }, new Rule { Interfaces = new object[] { "Wi-Fi", "Ethernet" } },
                new Rule { Interfaces = "Wi-Fi" }, new Rule { RemoteAddresses = "*" }, new Rule { EdgeTraversal = true },
            })
                Assert.False(FirewallSetup.RuleMatches(changed, wifi, "", false));
        }
    }
}
