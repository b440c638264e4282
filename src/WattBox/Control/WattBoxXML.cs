/*
 * Drives the device over HTTP with basic authentication. Establish fetches wattbox_info.xml,
 * parses it into Status and feeds the hardware version, names, modes and power states into the
 * base handlers in that order. Outlet commands send a GET to control.cgi and then reload the whole
 * status. Every request creates its own HttpClient and blocks on the task. The credential string
 * is built in Establish and reused by changeOutlet, so Establish must run before any command.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace SOLNOTEC.Device
{
    public class WattBoxXML : WattBoxTransport
    {
        public WattBoxXML(string ipaddress, string username, string password) : base(ipaddress, username, password)
        {
            // Sets the allowed TLS versions on ServicePointManager, which is process-wide, so it
            // affects every connection in the process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// With handle false, it only checks that the info request succeeds and returns true, with
        /// no parsing and no events. With handle true, it raises onBegin, parses the reply, then
        /// raises onUpdate and onEnd. Any exception is logged and returns false, and onEnd is not
        /// raised.
        /// </summary>
        public override bool Establish(bool handle)
        {
            try
            {
                if (handle) onBegin?.Invoke();

                onConsole?.Invoke("IPADDRESS: " + _ipaddress);
                onConsole?.Invoke("USERNAME:  " + _username);
                onConsole?.Invoke("PASSWORD:  ********");

                // Base64 of "username:password" in ASCII; ASCII encoding replaces non-ASCII
                // characters with '?'.
                _base64 = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_username +":" + _password));
                onConsole?.Invoke("B64[********]");
                using (HttpClient clienthandler = new HttpClient())
                {
                    clienthandler.BaseAddress = new Uri("http://" + _ipaddress + "/");
                    clienthandler.DefaultRequestHeaders.Accept.Clear();
                    clienthandler.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
                    clienthandler.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", _base64);
                    clienthandler.DefaultRequestHeaders.Add("Connection", "keep-alive");
                    clienthandler.DefaultRequestHeaders.Add("Keep-Alive", "300");

                    Task<string> reply = clienthandler.GetStringAsync("wattbox_info.xml");
                    // Blocks until the reply arrives; an HTTP error status or a network failure
                    // surfaces here as an exception and is caught below.
                    reply.Wait();
 
                    if (!handle) return true;

                    Status status = Xml.Parse<Status>(reply.Result);

                    // Order matters: the model names entry 0, and the names step sets the count
                    // and builds Outlets before the modes and power states index into it.
                    handleModel(status.HardwareVersion);
                    handleOutletNames(status.OutletName);
                    handleOutletMode(status.OutletMethod);
                    handleOutletPowered(status.OutletStatus);
                    
                    onUpdate?.Invoke();
                    onEnd?.Invoke();

                    return true;
                }
            }
            catch (Exception e)
            {
                onConsole?.Invoke("XML ESTABLISH EXCEPTION " + e.Message);
                return false;
            }
        }

        private string _base64 { get; set; }

        /// <summary>
        /// A refresh is a full Establish with events, so onBegin, onUpdate and onEnd fire again.
        /// </summary>
        public override void Refresh()
        {
            Establish(true);
        }

        /// <summary>
        /// Command codes sent to control.cgi: on is 1, off is 0 and reset is 3. A cycle sends no
        /// code of its own and runs as a timed off then on.
        /// </summary>
        protected override void handleOutletSet(int outlet, eWattBoxAction action, ushort seconds = 0)
        {
            onConsole?.Invoke($"XML handleOutletSet:{outlet}:{action}");

            switch (action)
            {
                case eWattBoxAction.on:
                    changeOutlet(outlet,1);
                    break;
                case eWattBoxAction.off:
                    changeOutlet(outlet, 0);
                    break;
                case eWattBoxAction.cycle:
                    spinUpCycle(outlet, seconds);
                    break;
                case eWattBoxAction.reset:
                    changeOutlet(outlet, 3);
                    break;
            }
        }

        private void changeOutlet(int outlet, int command)
        {
            try
            {
                using (HttpClient clienthandler = new HttpClient())
                {
                    clienthandler.BaseAddress = new Uri("http://" + _ipaddress + "/");
                    clienthandler.DefaultRequestHeaders.Accept.Clear();
                    clienthandler.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
                    clienthandler.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", _base64);
                    clienthandler.DefaultRequestHeaders.Add("Connection", "keep-alive");
                    clienthandler.DefaultRequestHeaders.Add("Keep-Alive", "300");

                    Task<string> reply = clienthandler.GetStringAsync($"control.cgi?outlet={outlet}&command={command}");
                    reply.Wait();

                    // The parsed result is discarded; a reply that fails to parse skips Refresh
                    // and is only logged. On success, Refresh re-reads the full status so Outlets
                    // match the device, so each cycle step also triggers a full reload.
                    Xml.Parse<Request>(reply.Result);
                    Refresh();
                }
            }
            catch (Exception e)
            {
                onConsole?.Invoke("changeOutlet Exception " + e.Message);
            }
        }

        /// <summary>
        /// The outlet count is the number of comma-separated names; for example "{A},{B},{C}" gives
        /// 3. This is why names must be handled before modes and power states.
        /// </summary>
        protected override void handleOutletNames(string names)
        {
            onConsole?.Invoke("NAMES[" + names + "]");
            string[] parts = names.Split(',');
            handleOutletCount(parts.Length);

            base.handleOutletNames(names);
        }
    }
}
