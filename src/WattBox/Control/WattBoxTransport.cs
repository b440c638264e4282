/*
 * Base for the device transports. It keeps the model and outlet list, turns the device's
 * comma-separated strings into Outlet state, gates outlet commands by each outlet's mode, and runs
 * timed power cycles on background threads. Subclasses override Establish, Refresh and
 * handleOutletSet for their protocol and feed replies into the protected handle methods in order:
 * model, then count (which builds Outlets once), then names (which also applies Filter), modes and
 * power states. Entry 0 of Outlets is a placeholder named after the model, so outlet n sits at
 * index n.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.Device
{
    /// <summary>
    /// Carries an outlet number and its off time into the cycle thread.
    /// </summary>
    class Cycle
    {
        public Cycle(int outlet, int seconds)
        {
            Outlet = outlet;
            Seconds = seconds;
        }

        public int Outlet { get; set;  }
        public int Seconds { get; set; }
    }
    
    public class WattBoxTransport
    {
        public Action            onBegin;
        public Action            onEnd;
        public Action            onUpdate;
        public Action<string>    onConsole;
        public Action<string, Exception> onException;
        public Action<int>       onOutletChanged;
        public Action            onConnectionError;

        public Action<int>       onCycleOn;
        public Action<int>       onCycleOff;

        /// <summary>
        /// Stays null until a count handler builds it; every handler that indexes it relies on that
        /// having happened.
        /// </summary>
        public List<Outlet> Outlets { get; set;  } = null;

        internal string   _ipaddress { get; set; }
        internal string _username { get; set; }
        internal string _password { get; set; }

        public string Filter { get; set; } = "";

        public virtual bool Establish(bool handle = false) { return false;  }
        public virtual void Refresh() { return;  }

        public string DLL { get { return "SOLNOTEC.WattBox"; } }

        public WattBoxTransport() { }

        public WattBoxTransport(string ipaddress, string username, string password)
        {
            _ipaddress = ipaddress;
            _username = username;
            _password = password;
        }

        public string Model { get; set; }
        public int numOutlets { get; set;  }

        /// <summary>
        /// Includes entry 0, the model placeholder, so Names[n] is the name of outlet n; throws
        /// while Outlets is null.
        /// </summary>
        public List<string> Names { get { return Outlets.Select(x => x.Name).ToList(); } }


        public virtual void setName(int outlet, string name) { }
        public virtual void setMode(int outlet, eWattBoxMode mode) { }
               
        /// <summary>
        /// outlet is an index into Outlets. Enabled passes every action along with seconds,
        /// disabled drops them all, and reset lets only the reset action through, without seconds.
        /// Example: an outlet in reset mode given off sends nothing. Entry 0 starts in reset mode.
        /// </summary>
        public virtual void setOutlet(int outlet, eWattBoxAction action, ushort seconds = 0)
        {
            onConsole?.Invoke($"TP setOutlet:{outlet}:{action}:{seconds}:{Outlets[outlet].Mode}");

            switch (Outlets[outlet].Mode)
            {
                case eWattBoxMode.enabled:
                    handleOutletSet(outlet, action, seconds);
                    break;
                case eWattBoxMode.disabled:
                    break;
                case eWattBoxMode.reset:
                    if (action == eWattBoxAction.reset)
                        handleOutletSet(outlet, action);
                    break;
            }
        }

        protected virtual void handleOutletSet(int outlet, eWattBoxAction action, ushort seconds = 0) { }

        /// <summary>
        /// Returns at once; the cycle runs on its own thread, so several cycles can run together
        /// and setOutlet is called from those threads.
        /// </summary>
        internal void spinUpCycle(int outlet, int seconds)
        {
            onConsole?.Invoke($"sinUp {outlet}:{seconds}");
            Cycle cycle = new Cycle(outlet, seconds);
            Thread thread = new Thread(() => handleCycle(cycle));
            thread.Start();
        }

        /// <summary>
        /// Each step goes through setOutlet, so the mode check applies to it. With 5 seconds:
        /// onCycleOn, off, wait 5000 ms, on, wait 1000 ms, then onCycleOff.
        /// </summary>
        private void handleCycle(Cycle cycle)
        {
            onCycleOn?.Invoke(cycle.Outlet);

            setOutlet(cycle.Outlet,eWattBoxAction.off);
            Thread.Sleep(cycle.Seconds * 1000);
            setOutlet(cycle.Outlet, eWattBoxAction.on);
            Thread.Sleep(1000);

            onCycleOff?.Invoke(cycle.Outlet);
        }

        protected virtual void handleModel(string received)
        {
            Model = received;
        }

        protected virtual void handleOutletCount(string received)
        {
            try
            {
                // Convert.ToInt16 throws on text that is not a number or lies outside the short
                // range; the catch then clears both the count and the list.
                numOutlets = Convert.ToInt16(received);
                // The list is built only once; a later count updates numOutlets but keeps the
                // existing entries.
                if (Outlets == null)
                    establishOutlets();
            }
            catch (Exception e)
            {
                onException?.Invoke("handleOutletCount", e);
                numOutlets = 0;
                Outlets = null;
            }
        }

        protected virtual void handleOutletCount(int count)
        {
            numOutlets = count;
            if (Outlets == null)
                establishOutlets();
        }

        private void establishOutlets()
        {
            onConsole?.Invoke("establishOutlets");

            // Entry 0 takes its name from Model, so handleModel must run before the count.
            Outlets = new List<Outlet>();
            Outlets.Add(new Outlet(Model) { Mode = eWattBoxMode.reset });

            for (int i = 1; i < numOutlets + 1; i++)
            {
                Outlets.Add(new Outlet($"Outlet {i}") { Mode = eWattBoxMode.enabled });
            }
        }
 
        /// <summary>
        /// Outlet i takes part i-1, with braces stripped from both ends; for example "{TV},{Amp}"
        /// with two outlets gives "TV" and "Amp". Spaces are kept, and fewer parts than numOutlets
        /// throws IndexOutOfRangeException.
        /// </summary>
        protected virtual void handleOutletNames(string received)
        {
            string[] parts = received.Split(',');

            for (int i = 1; i < numOutlets + 1; i++)
            {
                Outlets[i].Name = parts[i - 1].Trim(new char[] { '{', '}' });
                onConsole?.Invoke($"{i:00} {Outlets[i].Name}");
            }

            handleOutletFilter();
            onUpdate?.Invoke();
        }

        /// <summary>
        /// Parts are compared as exact strings: with Filter "1,3", outlets 1 and 3 are shown, but a
        /// part " 3" with a space matches nothing.
        /// </summary>
        private void handleOutletFilter()
        {
            onConsole?.Invoke("handleOutputFilter: [" + Filter + "]");
            string[] parts = Filter.Split(',');
            for (int i = 1; i < numOutlets + 1; i++)
                Outlets[i].Display = string.IsNullOrEmpty(Filter) || parts.Contains($"{i}");
        }

        protected virtual void handleOutletPowered(string received)
        {
            onConsole?.Invoke("POWERED[" + received + "]");
            string[] parts = received.Split(',');

            for (int i = 1; i < numOutlets + 1; i++)
            {
                // Changed is computed before Powered is overwritten. Because only "1" counts as
                // powered, a locked "3" reads as off.
                Outlets[i].Changed = (Outlets[i].Powered != (parts[i - 1] == "1"));
                Outlets[i].Powered = (parts[i - 1] == "1");
                if (parts[i-1] == "3")  // Outlet Locked
                    Outlets[i].Mode = eWattBoxMode.reset;
            }
            onUpdate?.Invoke();
        }

        protected virtual void handleOutletMode(string modes)
        {
            onConsole?.Invoke("MODES[" + modes + "]");
            string[] parts = modes.Split(',');

            // Loops over the number of codes received, not numOutlets, so every code must have a
            // matching entry in Outlets.
            for (int i = 1; i < parts.Length + 1; i++)
                switch (parts[i - 1])
                {
                    case "0":
                        Outlets[i].Mode = eWattBoxMode.disabled;
                        break;
                    case "1":
                        Outlets[i].Mode = eWattBoxMode.enabled;
                        break;
                    case "2":
                        Outlets[i].Mode = eWattBoxMode.reset;
                        break;
                }
        }
    }
}
