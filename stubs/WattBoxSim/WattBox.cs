// Stand-in for a SnapAV WattBox (a device): its outlets' names, modes and power, which its XML and SSH interfaces read and switch.
using System;
using System.Collections.Generic;
using System.Linq;

namespace WattBoxSim
{
    public class WattBoxOutlet
    {
        public string Name { get; set; }
        public bool Powered { get; set; }
        public string Mode { get; set; } = "enabled";
    }

    public class WattBox
    {
        public Action<string> onConsole;
        public Action onStatusChanged;

        public string Username { get; set; } = "admin";
        public string Password { get; set; } = "wattbox";
        public string Model { get; set; } = "WB-800-IPVM-6";
        public List<WattBoxOutlet> Outlets { get; } = new List<WattBoxOutlet>();
        public List<string> Received { get; } = new List<string>();

        public WattBox(IDictionary<string, string> settings)
        {
            Username = setting(settings, "username", Username);
            Password = setting(settings, "password", Password);
            Model = setting(settings, "model", Model);
            string[] names = setting(settings, "names", "Projector,Receiver,Display,Subwoofer,Lights,Router").Split(',');
            string[] states = setting(settings, "states", "1,1,1,0,1,1").Split(',');
            string[] modes = setting(settings, "modes", "").Split(',');
            for (int i = 0; i < names.Length; i++)
                Outlets.Add(new WattBoxOutlet
                {
                    Name = names[i],
                    Powered = i >= states.Length || states[i] == "1",
                    Mode = i < modes.Length && modes[i] != "" ? modes[i] : "enabled"
                });
        }

        private static string setting(IDictionary<string, string> settings, string key, string useInstead)
        {
            return settings.TryGetValue(key, out string value) ? value : useInstead;
        }

        public string Status
        {
            get { lock (this) return string.Join(",", Outlets.Select(x => x.Powered ? "1" : "0")); }
        }

        public void receive(string line)
        {
            lock (this) Received.Add(line);
            onConsole?.Invoke("received " + line);
        }

        public void setOutlet(int outlet, bool powered)
        {
            lock (this) Outlets[outlet - 1].Powered = powered;
            onConsole?.Invoke($"outlet {outlet} {(powered ? "on" : "off")}");
            onStatusChanged?.Invoke();
        }

        /// <summary>
        /// The outlet goes off and straight back on with no pause between the two, whereas a real
        /// WattBox waits between them when it power-cycles an outlet.
        /// </summary>
        public void resetOutlet(int outlet)
        {
            setOutlet(outlet, false);
            setOutlet(outlet, true);
        }
    }
}
