/*
 * Runs the driver over the XML interface against the simulated WattBox. The tests check the
 * initial tiles, outlet filtering, the selected outlet's buttons, the on, off, cycle and reset
 * commands, refresh after a change made at the box, and name-based sequence commands. Requests the
 * box receives are recorded as control.cgi query strings, which the tests match exactly. Every
 * test waits for mainIcon to become icPower before acting, so the first poll has finished.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace WattBox.Tests
{
    public class XmlWattBoxTests
    {
        [Fact]
        public void ConnectShowsModelAndOutlets()
        {
            // Three names define three outlets, so L04 stays null. Outlet 2 is off and outlet 3 is
            // disabled, giving the green, security and yellow icons checked below, while the
            // disabled outlet stays visible.
            using (Rig rig = new Rig("xml", "", "names=Projector,Receiver,Display states=1,0,1 modes=enabled,enabled,disabled"))
            {
                rig.expect("mainIcon", "icPower");
                Assert.Equal("WB-800-IPVM-6", rig.Host.Value("mainStatus"));
                Assert.Equal("Receiver", rig.Host.Value("L02"));
                Assert.Equal("True", rig.Host.Value("V03"));
                Assert.Equal("icRemoteButtonGreen", rig.Host.Value("I01"));
                Assert.Equal("icGenericSecurity", rig.Host.Value("I02"));
                Assert.Equal("icRemoteButtonYellow", rig.Host.Value("I03"));
                Assert.Null(rig.Host.Value("L04"));
            }
        }

        [Fact]
        public void FilterShowsOnlyTheListedOutlets()
        {
            // Only outlets 1 and 3 are listed, so V01 and V03 are True while V02 and V04 are
            // False.
            using (Rig rig = new Rig("xml", "filterOutlets=1,3"))
            {
                rig.expect("mainIcon", "icPower");
                Assert.Equal("True", rig.Host.Value("V01"));
                Assert.Equal("False", rig.Host.Value("V02"));
                Assert.Equal("True", rig.Host.Value("V03"));
                Assert.Equal("False", rig.Host.Value("V04"));
            }
        }

        [Fact]
        public void SelectShowsTheOutletAndItsButtons()
        {
            using (Rig rig = new Rig("xml", "enableMode=true", "states=1,1,1,0"))
            {
                rig.expect("mainIcon", "icPower");
                rig.Host.Execute("select02");
                rig.expect("OutletName", "Receiver");
                Assert.Equal("ENABLED ON", rig.Host.Value("OutletState"));
                Assert.Equal("True", rig.Host.Value("ecycle"));
                Assert.Equal("True", rig.Host.Value("ereset"));
                // states=1,1,1,0 leaves outlet 4 off, so its on button is enabled and mv is False.
                rig.Host.Execute("select04");
                rig.expect("OutletState", "ENABLED OFF");
                Assert.Equal("True", rig.Host.Value("eon"));
                Assert.Equal("False", rig.Host.Value("mv"));
            }
        }
    
        [Fact]
        public void OffAndOnSwitchTheOutletAndFireOnlyTheirEvents()
        {
            using (Rig rig = new Rig("xml"))
            {
                rig.expect("mainIcon", "icPower");
                rig.Host.Execute("select01");
                int mark = rig.mark();
                rig.Host.Execute("off");
                // This is checked without waiting, so the switch must reach the box before Execute
                // returns.
                Assert.False(rig.Box.Outlets[0].Powered);
                rig.expect("OutletState", "ENABLED OFF");
                // Each mark isolates the output of one command, so the opposite event appearing
                // there would be a spurious notification.
                Assert.Contains("event Outlet 1 Turned Off", rig.since(mark));
                Assert.DoesNotContain("event Outlet 1 Turned On", rig.since(mark));
                mark = rig.mark();
                rig.Host.Execute("on");
                Assert.True(rig.Box.Outlets[0].Powered);
                rig.expect("OutletState", "ENABLED ON");
                Assert.Contains("event Outlet 1 Turned On", rig.since(mark));
                Assert.DoesNotContain("event Outlet 1 Turned Off", rig.since(mark));
            }
        }

        [Fact]
        public void CycleTurnsOffThenOnWithButtonsDisabled()
        {
            using (Rig rig = new Rig("xml", "cycleSeconds=1"))
            {
                rig.expect("mainIcon", "icPower");
                rig.Host.Execute("select01");
                int mark = rig.mark();
                rig.Host.Execute("cycle");
                // ecycle returning to True marks the end of the cycle, which lasts about
                // cycleSeconds.
                Assert.True(Rig.waitFor(() => rig.since(mark).Contains("ecycle=True")));
                List<string> lines = rig.since(mark);
                int off = lines.IndexOf("OutletState=ENABLED OFF");
                int on = lines.IndexOf("OutletState=ENABLED ON");
                // The required order is: buttons disabled, outlet off, outlet on, buttons
                // re-enabled.
                Assert.True(lines.IndexOf("ecycle=False") < off && off < on && on < lines.IndexOf("ecycle=True"));
                Assert.True(rig.Box.Outlets[0].Powered);
            }
        }

        [Fact]
        public void ResetSendsTheResetCommand()
        {
            using (Rig rig = new Rig("xml"))
            {
                rig.expect("mainIcon", "icPower");
                rig.Host.Execute("select02");
                rig.Host.Execute("res");
                Assert.True(rig.received("/control.cgi?outlet=2&command=3"));
            }
        }

        [Fact]
        public void RefreshShowsAChangeMadeAtTheWattBoxAndFiresItsEvent()
        {
            using (Rig rig = new Rig("xml"))
            {
                rig.expect("mainIcon", "icPower");
                // The change is made on the simulator only; refresh is what brings the new state
                // to the tile and fires the Off event.
                rig.Box.setOutlet(2, false);
                rig.Host.Execute("refresh");
                rig.expect("I02", "icGenericSecurity");
                Assert.True(rig.saw("event Outlet 2 Turned Off"));
                Assert.False(rig.saw("event Outlet 2 Turned On"));
            }
        }

        [Fact]
        public void SequencesSwitchOutletsByNameAndLeaveDisabledOnesAlone()
        {
            using (Rig rig = new Rig("xml", "cycleSeconds=1", "names=Projector,Receiver,Display modes=enabled,enabled,disabled"))
            {
                rig.expect("mainIcon", "icPower");
                rig.Host.Execute("Outlet Off: Receiver");
                Assert.False(rig.Box.Outlets[1].Powered);
                rig.Host.Execute("Outlet On: Receiver");
                Assert.True(rig.Box.Outlets[1].Powered);
                rig.Host.Execute("Outlet Reset: Receiver");
                Assert.True(rig.received("/control.cgi?outlet=2&command=3"));
                // Projector is outlet 1, so its cycle must produce both command=0 and command=1
                // for outlet 1.
                rig.Host.Execute("Outlet Cycle: Projector");
                rig.Host.Execute("Outlet Cycle: Receiver");
                Assert.True(Rig.waitFor(() => rig.received("/control.cgi?outlet=1&command=1")));
                Assert.True(rig.received("/control.cgi?outlet=1&command=0"));
                // Outlet On: Receiver already sent command=1 for outlet 2 once, so the cycle's own
                // switch back on raises the count to 2.
                Assert.True(Rig.waitFor(() => rig.receivedCount("/control.cgi?outlet=2&command=1") == 2));
                rig.Host.Execute("Outlet Off: Display");
                rig.Host.Execute("Outlet On: Display");
                rig.Host.Execute("Outlet Cycle: Display");
                // A fixed pause gives any commands for the disabled Display time to arrive before
                // checking that none did.
                Thread.Sleep(500);
                Assert.DoesNotContain(rig.Box.Received, x => x.Contains("outlet=3"));
            }
        }
}
}
