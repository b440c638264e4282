/*
 * xUnit tests that run the WattBox extension inside a Rig and judge it by the host's printed lines
 * and committed property values. The tests cover attribute defaults taken from a fill-ins file,
 * the tile status for blank settings or for no device answering, and the screen attributes in the
 * UI definition. They also cover flag files that turn on tracing and change the discovery filter,
 * the release of UDP ports on dispose, and the licence manager's answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace WattBox.Tests
{
    public class ExtensionTests
    {
        [Fact]
        public void InstallTakesDefaultsAndFillInsAndHandsValuesOn()
        {
            // The address is written into the fill-ins JSON as "ip" and is not given as an install
            // value, so it can reach ipAddress only through the fill-ins file.
            string address = Rig.nextAddress();
            string fillins = $"[{{\"key\":\"ip\",\"value\":\"{address}\"}},{{\"key\":\"username\",\"value\":\"admin\"}},{{\"key\":\"password\",\"value\":\"wattbox\"}}]";
            Rig.withFiles(new Dictionary<string, string> { ["SOLNOTEC.WattBox.fillins"] = fillins }, () =>
            {
                using (Rig rig = new Rig("xml", "", "model=WB-150", address, false))
                {
                    // Host.Install adds "(default)" only when a value was not passed at install,
                    // so each of these lines shows that the value came from the extension's
                    // default, which here follows the fill-ins file.
                    Assert.True(rig.saw($"attribute ipAddress={address} (default)"));
                    Assert.True(rig.saw("attribute username=admin (default)"));
                    Assert.True(rig.saw("attribute cycleSeconds=10 (default)"));
                    Assert.True(rig.saw("attribute enableMode=false (default)"));
                    // The expected mainStatus is the model passed in the model=WB-150 argument, so
                    // the extension got through with the filled-in login.
                    rig.expect("mainStatus", "WB-150");
                }
            });
        }

        /// <summary>
        /// Each case gives one attribute as key= with nothing after the sign, which gives that
        /// attribute an empty value. A blank address gives its own status, and a blank user name or
        /// password gives the login status, each shown with the red icon.
        /// </summary>
        [Theory]
        [InlineData("ipAddress=", "^InvalidIPAddress")]
        [InlineData("username=", "^InvalidLogin")]
        [InlineData("password=", "^InvalidLogin")]
        public void MissingSettingsShowOnTheTile(string attributes, string status)
        {
            using (Rig rig = new Rig("none", attributes))
            {
                rig.expect("mainStatus", status);
                rig.expect("mainIcon", "icRemoteButtonRed");
            }
        }

        /// <summary>
        /// With "none", no box answers, and the tile must end on the connection error status.
        /// </summary>
        [Fact]
        public void NothingAnsweringIsAConnectionError()
        {
            using (Rig rig = new Rig("none"))
                rig.expect("mainStatus", "^ConnectionError");
        }

        [Fact]
        public void UiDefinitionAppliesTheScreenAttributes()
        {
            // The UI folder is looked up under the test's output directory.
            string folder = Path.Combine(AppContext.BaseDirectory, "UI");
            using (Rig rig = new Rig("none", "ipAddress= onHome=true onRoom=false"))
            {
                rig.expect("mainStatus", "^InvalidIPAddress");
                string ui = rig.Host.Extension.HostGetUiDefinition(folder);
                Assert.Contains("navigation=\"show:MainPage\"", ui);
                Assert.DoesNotContain("command:toggle", ui);
                // The onHome=true and onRoom=false install values must come back in the definition
                // as showinhomepage and showinroompage.
                Assert.Contains("showinhomepage=\"#true\"", ui);
                Assert.Contains("showinroompage=\"#false\"", ui);
                Assert.Contains("{OutletState}", ui);
            }
        }

        [Fact]
        public void FlagsTurnOnTracingAndSetTheDiscoveryFilter()
        {
            // Console output is captured so that trace lines can be searched. The original writer
            // is put back in the finally block, so later tests write to the real console even when
            // an assertion throws.
            StringWriter console = new StringWriter();
            TextWriter original = Console.Out;
            Rig.withFiles(new Dictionary<string, string>
            {
                ["SOLNOTEC.WattBox.flag"] = "",
                ["SOLNOTEC.Development.flag"] = "[{\"key\":\"filter\",\"value\":\"wattbox-test:license:1\"}]"
            }, () =>
            {
                Console.SetOut(console);
                try
                {
                    using (Rig rig = new Rig("none", "ipAddress="))
                    {
                        rig.expect("mainStatus", "^InvalidIPAddress");
                        // Announcing the custom filter's service type must lead the licence client
                        // to send its request. This shows that the development flag's filter was
                        // taken up and that the WattBox flag turned tracing on.
                        Rig.notify("wattbox-test:license:1", "239.255.255.251:57391");
                        Assert.True(Rig.waitFor(() => console.ToString().Contains("LicenseClient send [wb:?:SOLNOTEC.WattBox:]")));
                        Assert.Contains("WattBox Constructor", console.ToString());
                    }
                }
                finally
                {
                    Console.SetOut(original);
                }
            });
        }

        [Fact]
        public void DisposeReleasesTheLicenceClient()
        {
            Rig rig = new Rig("none", "ipAddress=");
            rig.expect("mainStatus", "^InvalidIPAddress");
            // While the rig is alive, port 57377 cannot be bound, so the extension is holding it.
            Assert.Throws<SocketException>(() => new UdpClient(57377));
            rig.Dispose();
            // After Dispose, both 57377 and 1900, the standard SSDP port, can be bound and freed
            // again.
            new UdpClient(57377).Dispose();
            new UdpClient(1900).Dispose();
        }

        [Fact]
        public void LicenceManagerRefusalKeepsTheTrialUntilRevoked()
        {
            using (Rig rig = new Rig("xml"))
            {
                rig.expect("mainIcon", "icPower");
                // The fixed sleeps only give the extension time to take the announcement and then
                // the answer. They check nothing.
                Rig.notify("solnotec-license-manager:device:license:1", "239.255.255.251:57390");
                Thread.Sleep(1000);
                Rig.send("239.255.255.251", 57390, "M|wb|L|false");
                Thread.Sleep(300);
                rig.Host.Execute("select01");
                // After the L answer, no output line may mention License Expired, so the extension
                // still works when select01 is run.
                Assert.DoesNotContain(rig.since(0), x => x.Contains("License Expired"));
                // The F answer is sent again on each try until mainStatus turns to the
                // licence-expired status, because a single UDP datagram can be lost.
                Assert.True(Rig.waitFor(() =>
                {
                    Rig.send("239.255.255.251", 57390, "M|wb|F|false");
                    return Rig.waitFor(() => rig.Host.Value("mainStatus") == "^LicenseExpired", 300);
                }));
                rig.Host.Execute("refresh");
                // Host.report prints the command, the result code and the message, so this line
                // means refresh returned Error with the message License Expired.
                Assert.True(rig.saw("refresh: Error License Expired"));
            }
        }
    }
}
