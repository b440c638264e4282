/*
 * Tracks whether a licence manager on the network approves this assembly. The constructor takes
 * the SKU from the assembly name and watches SSDP traffic through SOLNOTECSsdp. When the manager
 * announces itself, it opens a SOLNOTECUdp link to that address, sends a status message and
 * repeats it on a ping timer while an ID is set. Replies addressed to that ID switch debugging,
 * carry console commands or report the licence result through the callbacks. isLicensed starts
 * true, and a one-shot 7200-second timer sets it false unless a positive licence reply disposes
 * that timer first.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp.CrestronIO;

namespace SOLNOTEC.License
{
    public class LicenseKey : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onLicensed;
        public Action onDebugging;
        public Action<string> onCommand;
        public Action onDispose;

        public bool isDebugging { get; set; }
        public bool isLicensed { get; set; } = true;
        public bool isTesting { get; set; } = false;
        public string ID { get; set; }

        private string _id { get; set; } = null;
        private string _key { get; set; } = "";
        private string _sku { get; set; }
        private SOLNOTECSsdp _ssdp { get; set; }
        private Support.SOLNOTECUdp _udp { get; set; }
        private Support.SOLNOTECTimer _timer { get; set; }
        private Support.SOLNOTECTimer _ping { get; set; }
        private bool _isConnected { get; set; }
        private bool _hasStatus { get; set; }
        private bool _timerExpired { get; set; } = false;
        private Developing _devFlags { get; set; }

        /// <summary>
        /// ping is the interval in seconds for repeating the status message. Errors here go to
        /// onException, but that field can only be assigned after construction, so at this point
        /// they are not reported.
        /// </summary>
        public LicenseKey(Assembly sender, int ping = 60)
        {
            try
            {
                string[] parts = sender.FullName.Split(',');
                _sku = parts[0];
                // isTesting is true when a flag file named after the SKU exists in the SOLNOTEC
                // data folder.
                string path = "/user/Data/ThirdParty/SOLNOTEC/" + parts[0] + ".flag";
                FileInfo f = new FileInfo(path);
                isTesting = f.Exists;
                _isConnected = false;
                _ssdp = new SOLNOTECSsdp();
                _ssdp.onMCMessageReceived += (string s) =>
                {
                    onConsole?.Invoke("**MC**");
                    onConsole?.Invoke(s ?? "");
                    // The text after LOCATION: and two spaces, 11 characters in all, is split at
                    // the colon into host and port, so a location of host:5000 yields port 5000.
                    int indexLocation = s.IndexOf("LOCATION:  ");
                    string location = s.Substring((indexLocation + 11)).Trim();
                    onConsole?.Invoke("[" + location + "]");
                    string[] lies = location.Split(':');
                    string ip = lies[0];
                    int port = Convert.ToInt32(lies[1]);
                    onConsole?.Invoke(string.Format("I:{0} P:{1}", ip, port));
                    // Stopping SSDP here ends its receive loop, so only the first matching
                    // announcement opens a UDP link.
                    _ssdp.Stop();
                    _udp = new Support.SOLNOTECUdp(ip, port, true);
                    _udp.onConsole += onConsole;
                    _udp.onDataString += receiveMessage;
                    _udp.Start();
                    _isConnected = true;
                    // The action is ? when no key has been linked and S when one has. The same
                    // choice is made again at each ping, so a key linked later is sent.
                    var hasKey = string.IsNullOrEmpty(_key) ? "?" : "S";
                    sendMessage(_id, hasKey, _sku, _key);
                    _ping = new Support.SOLNOTECTimer(ping, true);
                    _ping.onTimedout += () =>
                    {
                        // Pings are skipped until setID supplies an ID. The timer repeats every
                        // ping seconds until an L reply or Dispose disposes it.
                        if (string.IsNullOrEmpty(_id)) return;
                        hasKey = string.IsNullOrEmpty(_key) ? "?" : "S";
                        sendMessage(_id, hasKey, _sku, _key);
                    };
                };
                _ssdp.onUCMessageReceived += (string s) =>
                {
                    onConsole?.Invoke("**UC**");
                    onConsole?.Invoke(s ?? "");
                };
                _ssdp.Start();
                _timer = new Support.SOLNOTECTimer(7200);
                // Grace timer: after 7200 seconds without a positive L reply, the key is treated
                // as unlicensed and listeners are told.
                _timer.onTimedout += () =>
                {
                    _timerExpired = true;
                    isLicensed = false;
                    onLicensed?.Invoke();
                };
            }
            catch (Exception e)
            {
                onException?.Invoke("LicenseClient Constructor", e);
            }
        }

        /// <summary>
        /// The ID must be set before replies are accepted, because receiveMessage drops any message
        /// whose second field differs from it.
        /// </summary>
        public void setID(string id)
        {
            onConsole?.Invoke(string.Format("LicenseClient setID {0}:{1}:{2}:{3}", id, _sku, _id, _isConnected));
            _id = id;
        }

        /// <summary>
        /// Stores the key, and stops there if the key is empty. If the UDP link is already open, an
        /// L message is sent at once; otherwise the key goes out with the next status message.
        /// </summary>
        public void Link(string key)
        {
            onConsole?.Invoke(string.Format("LicenseClient Link {0}:{1}:{2}:{3}", key, _sku, _id, _isConnected));
            _ssdp.onException += onException;
            _key = key;
            if (string.IsNullOrEmpty(_key)) return;
            if (_isConnected) sendMessage(_id, "L", _sku, _key);
        }

        public void Dispose()
        {
            onConsole?.Invoke("LicenseClient Stop");
            try
            {
                if (onDispose != null) onDispose();
                if (_timer != null) _timer.Dispose();
                if (_ping != null) _ping.Dispose();
                if (_udp != null) _udp.Dispose();
                if (_ssdp != null) _ssdp.Dispose();
            }
            catch (Exception e)
            {
                onException?.Invoke("LicenseClient Dispose", e);
            }
        }

        private void sendMessage(string sender, string action, string data)
        {
            try
            {
                if (onConsole != null) onConsole("LicenseClient send [" + sender + ":" + action + ":" + data + "]");
                if (_udp != null) _udp.Send("C|" + sender + "|" + action + "|" + data);
            }
            catch (Exception e)
            {
                onException?.Invoke("LicenseClient sendMessage", e);
            }
        }

        /// <summary>
        /// Messages take the form C|sender|action|sku|key and are sent even when sender or key is
        /// empty.
        /// </summary>
        private void sendMessage(string sender, string action, string sku, string key)
        {
            try
            {
                if (onConsole != null)
                    onConsole("LicenseClient send [" + sender + ":" + action + ":" + sku + ":" + key + "]");
                if (_udp != null) _udp.Send("C|" + sender + "|" + action + "|" + sku + "|" + key);
            }
            catch (Exception e)
            {
                onException?.Invoke("LicenseClient sendMessage", e);
            }
        }

        /// <summary>
        /// Accepts only messages of the form M|id|type|... carrying the stored ID. A message with
        /// too few fields throws on indexing and is reported to onException.
        /// </summary>
        private void receiveMessage(string message)
        {
            try
            {
                onConsole?.Invoke("LicenseClient receiveMessage [" + message + "]");
                string[] parts = message.Split('|');
                if (parts[0] != "M") return;
                if (parts[1] != _id) return;
                switch (parts[2])
                {
                    case "D":
                        isDebugging = Convert.ToBoolean(parts[3]);
                        onConsole?.Invoke(string.Format("LicenseClient Debugging {0}", isDebugging));
                        if (onDebugging != null) onDebugging();
                        break;
                    // All fields after the type are joined with spaces, leaving a trailing space,
                    // so M|id|C|set|5 gives "set 5 ".
                    case "C":
                        string command = "";
                        for (int i = 3; i < parts.Length; i++) command += parts[i] + " ";
                        onConsole?.Invoke("LicenseClient Command " + command);
                        if (onCommand != null) onCommand(command);
                        break;
                    // The first L reply stops the pings and, if a key is known, answers once with
                    // S. A false result before the grace timer expires is ignored and leaves
                    // isLicensed unchanged; after expiry it is applied. A true result is always
                    // applied and disposes the grace timer.
                    case "L":
                        if (_ping != null) _ping.Dispose();
                        if (!_hasStatus) if (!string.IsNullOrEmpty(_key)) sendMessage(_id, "S", _sku, _key);
                        _hasStatus = true;
                        var isOkay = Convert.ToBoolean(parts[3]);
                        if (!isOkay) if (!_timerExpired) return;
                        isLicensed = isOkay;
                        if (isLicensed && _timer != null) _timer.Dispose();
                        onConsole?.Invoke(string.Format("LicenseClient Licensed {0}", isLicensed));
                        if (onLicensed != null) onLicensed();
                        break;
                    // F applies the result at once, whatever the state of the grace timer.
                    case "F":
                        isLicensed = Convert.ToBoolean(parts[3]);
                        if (onConsole != null)
                            onConsole(string.Format("LicenseClient Licensed {0}", isLicensed));
                        if (onLicensed != null) onLicensed();
                        break;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("LicenseClient receiveMessage", e);
            }
        }
    }
}
