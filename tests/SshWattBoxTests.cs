/*
 * Runs the driver over SSH against the simulated WattBox. The tests check login, model and outlet
 * names, icons, reconnecting, a refused password, switching, enable and disable, renaming, and
 * status the box pushes on its own. Each test builds an "ssh" Rig, with default settings unless
 * given, and waits on a host value, usually L01, before acting so the initial connection has
 * completed.
 */
using System.Threading;
using SOLNOTEC.Device;
using Xunit;

namespace WattBox.Tests
{
    public class SshWattBoxTests
    {
        [Fact]
        public void ConnectLogsInAndShowsModelAndOutletNames()
        {
            using (Rig rig = new Rig("ssh", "", "model=WB-800-IPVM-12 names=Amp,Tuner states=1,0"))
            {
                // Only L02 is waited for; the direct reads that follow assume the model and first
                // name are already set by then.
                rig.expect("L02", "Tuner");
                Assert.Equal("WB-800-IPVM-12", rig.Host.Value("mainStatus"));
                Assert.Equal("Amp", rig.Host.Value("L01"));
                // states=1,0 leaves outlet 2 off, which its tile shows with this icon.
                rig.expect("I02", "icGenericSecurity");
                Assert.True(rig.received("?OutletName"));
            }
        }

        [Fact]
        public void EstablishingAgainLogsInAgain()
        {
            using (Rig rig = new Rig("ssh"))
            {
                rig.expect("L01", "Projector");
                WattBoxSSH transport = new WattBoxSSH(rig.Address, "admin", "wattbox");
                transport.Establish();
                // The Rig's own Host already sent ?Model once when it connected, so each further
                // Establish on a new transport raises the count by one: first to 2, then to 3.
                Assert.True(Rig.waitFor(() => rig.receivedCount("?Model") == 2));
                transport.Establish();
                Assert.True(Rig.waitFor(() => rig.receivedCount("?Model") == 3));
            }
        }

        [Fact]
        public void RefusedPasswordIsAConnectionError()
        {
            // The password from attributes replaces the rig's default credential, so the login is
            // refused.
            using (Rig rig = new Rig("ssh", "password=wrong"))
                rig.expect("mainStatus", "^ConnectionError");
        }

        [Fact]
        public void OffSendsTheCommandAndThePushedStatusUpdatesTheTile()
        {
            using (Rig rig = new Rig("ssh"))
            {
                rig.expect("L01", "Projector");
                rig.Host.Execute("select01");
                rig.Host.Execute("off");
                rig.expect("I01", "icGenericSecurity");
                Assert.True(rig.received("!OutletSet=1,OFF"));
                rig.expect("OutletState", "ENABLED OFF");
            }
        }

        [Fact]
        public void DisableStopsSwitchingUntilEnabled()
        {
            using (Rig rig = new Rig("ssh", "enableMode=true"))
            {
                rig.expect("L01", "Projector");
                rig.Host.Execute("select01");
                rig.expect("mv", "True");
                rig.expect("I06", "icRemoteButtonGreen");
                int mark = rig.mark();
                rig.Host.Execute("disable");
                rig.expect("I01", "icRemoteButtonYellow");
                // Disabling must not fire any Outlet event; only the lines printed after the mark
                // are checked.
                Assert.DoesNotContain(rig.since(mark), x => x.StartsWith("event Outlet"));
                // The trailing space is part of the expected value, with no power state following
                // DISABLED.
                Assert.Equal("DISABLED ", rig.Host.Value("OutletState"));
                Assert.Equal("False", rig.Host.Value("eoff"));
                Assert.True(Rig.waitFor(() => rig.Box.Outlets[0].Mode == "disabled"));
                // Off while disabled must not reach the box; the later checks confirm that no
                // OutletSet was sent and that outlet 1 is still powered.
                rig.Host.Execute("off");
                mark = rig.mark();
                rig.Host.Execute("enable");
                rig.expect("eoff", "True");
                Assert.DoesNotContain(rig.since(mark), x => x.StartsWith("event Outlet"));
                Assert.True(Rig.waitFor(() => rig.Box.Outlets[0].Mode == "enabled"));
                Assert.False(rig.received("!OutletSet=1,OFF"));
                Assert.True(rig.Box.Outlets[0].Powered);
            }
        }

        [Fact]
        public void SaveRenamesTheOutlet()
        {
            using (Rig rig = new Rig("ssh"))
            {
                rig.expect("L01", "Projector");
                rig.Host.Execute("select01");
                rig.Host.Execute("set OutletName Lamp");
                rig.Host.Execute("save");
                rig.expect("L01", "Lamp");
                Assert.True(Rig.waitFor(() => rig.Box.Outlets[0].Name == "Lamp"));
                // The sequence command finds the outlet by its new name, which shows the rename
                // took effect in the driver as well as on the box.
                rig.Host.Execute("Outlet Off: Lamp");
                Assert.True(Rig.waitFor(() => !rig.Box.Outlets[0].Powered));
            }
        }

        [Fact]
        public void StatusPushedByTheWattBoxFiresItsEvent()
        {
            using (Rig rig = new Rig("ssh"))
            {
                rig.expect("L01", "Projector");
                rig.expect("I04", "icGenericSecurity");
                // The outlet is changed on the simulator directly, with no host command, so the
                // icon and event can only come from status the box pushes.
                rig.Box.setOutlet(3, false);
                rig.expect("I03", "icGenericSecurity");
                Assert.True(rig.saw("event Outlet 3 Turned Off"));
                rig.Box.setOutlet(4, true);
                rig.expect("I04", "icRemoteButtonGreen");
                Assert.True(rig.saw("event Outlet 4 Turned On"));
            }
        }
    }
}
