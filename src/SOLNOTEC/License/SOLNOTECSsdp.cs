using Crestron.SimplSharp;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Carries the client into a receive callback. e is never assigned here, so each callback
    /// starts from a null endpoint that EndReceive fills in with the sender.
    /// </summary>
    public class UdpState
    {
        public UdpClient u;
        public IPEndPoint e;
    }

    public class SOLNOTECSsdp : IDisposable
    {
        public Action<string> onMCMessageReceived;
        public Action<string> onUCMessageReceived;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public bool isRunning { get; set; } = false;
        private string _mIp { get; set; } = "239.255.255.250";
        private int _mPort { get; set; } = 1900;
        private int _uPort { get; set; } = 57377;
        /// <summary>
        /// The default search target; Start may replace it with the filter value from the
        /// development settings.
        /// </summary>
        private string _filter { get; set; } = "solnotec-license-manager:device:license:1";
        public Developing devFlags { get; set; }

        private UdpClient _mClient { get; set; }
        private UdpClient _uClient { get; set; }

        public SOLNOTECSsdp()
        {
        }

        /// <summary>
        /// Reads one datagram, logs the sender's address, and forwards the UTF-8 text only if it
        /// contains the filter. Exceptions from a closed or failing socket are swallowed and any
        /// other exception goes to onException. In either case the loop is not re-armed.
        /// </summary>
        private void MCReceiverCB(IAsyncResult ar)
        {
            try
            {
                onConsole?.Invoke("SOLNOTECSsdp MCReceiverCB");
                UdpClient u = ((UdpState) (ar.AsyncState)).u;
                IPEndPoint e = ((UdpState) (ar.AsyncState)).e;
                if (u?.Client != null)
                {
                    byte[] receiveBytes = u?.EndReceive(ar, ref e);
                    string receiveString = Encoding.UTF8.GetString(receiveBytes);
                    onConsole?.Invoke("SOLNOTECSsdp e:" + e.Address.ToString());
                    if (receiveString.Contains(_filter)) onMCMessageReceived?.Invoke(receiveString);
                }

                if (isRunning) MCBegin();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECSsdp MCReceiverCB", ex);
            }
        }

        private void MCBegin()
        {
            try
            {
                onConsole?.Invoke("SOLNOTECSsdp MCBegin");
                IPEndPoint e = new IPEndPoint(IPAddress.Parse(_mIp), _mPort);
                _mClient?.BeginReceive(new AsyncCallback(MCReceiverCB), new UdpState() {u = _mClient});
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSsdp MCBegin", e);
            }
        }

        /// <summary>
        /// Works like MCReceiverCB but for the unicast client, forwarding every datagram without
        /// filtering.
        /// </summary>
        private void UCReceiverCB(IAsyncResult ar)
        {
            try
            {
                onConsole?.Invoke("SOLNOTECSsdp UCReceiverCB");
                UdpClient u = ((UdpState) (ar.AsyncState)).u;
                IPEndPoint e = ((UdpState) (ar.AsyncState)).e;
                if (u.Client != null)
                {
                    byte[] receiveBytes = u.EndReceive(ar, ref e);
                    string receiveString = Encoding.UTF8.GetString(receiveBytes);
                    onUCMessageReceived?.Invoke(receiveString);
                }

                if (isRunning) UCBegin();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECSsdp UCReceiverCB", ex);
            }
        }

        private void UCBegin()
        {
            onConsole?.Invoke("SOLNOTECSsdp UCBegin");
            IPEndPoint e = new IPEndPoint(IPAddress.Any, _uPort);
            _uClient.BeginReceive(new AsyncCallback(UCReceiverCB), new UdpState() {u = _uClient});
        }

        private Support.SOLNOTECTimer _timer { get; set; }

        /// <summary>
        /// Sends a search now and again every 30 seconds, replacing any earlier repeat timer; the
        /// flag is only logged.
        /// </summary>
        public void Search(bool retry)
        {
            onConsole?.Invoke(string.Format("SOLNOTECSsdp Search {0}", retry));
            if (_timer != null) _timer.Dispose();
            Search();
            _timer = new Support.SOLNOTECTimer(30, true);
            _timer.onTimedout += Search;
        }

        /// <summary>
        /// The search target is the filter prefixed with urn:, and MX 1 asks responders to answer
        /// within one second.
        /// </summary>
        public void Search()
        {
            onConsole?.Invoke("SOLNOTECSsdp Search");
            string search = "M-SEARCH * HTTP/1.1\r\n" +
                            String.Format("HOST: {0}:{1}", _mIp, _mPort) + "\r\n" +
                            "MAN:   \"ssdp:discover\"\r\n" +
                            "MX:    1\r\n" +
                            "ST:    urn:" + _filter + "\r\n" +
                            "\r\n";
            Send(search);
        }

        /// <summary>
        /// Advertises the location as an http URL with the given host and port, sent to the
        /// multicast group like every other message.
        /// </summary>
        public void Respond(string ip, int port)
        {
            onConsole?.Invoke(string.Format("SOLNOTECSsdp Response {0}:{1}", ip, port));
            string response = "HTTP/1.1 200 OK\r\n" +
                              "CACHE-CONTROL: max-age=3600\r\n" +
                              "ST:        solnotec-license-manager\r\n" +
                              "USN:       solnotec-license-manager\r\n" +
                              "SERVER:    SOLNOTEC License Manager\r\n" +
                              String.Format("LOCATION:  http://{0}:{1}", ip, port) + "\r\n" +
                              "\r\n";
            onConsole?.Invoke("Respond: " + response);
            Send(response);
        }

        /// <summary>
        /// The LOCATION line here is host:port without a scheme, which is the form LicenseKey
        /// splits at the colon.
        /// </summary>
        public void Notify(string ip, int port, string filter)
        {
            onConsole?.Invoke(string.Format("SOLNOTECSsdp Notify {0}:{1}:{2}", ip, port, filter));
            string response = "NOTIFY * HTTP/1.1\r\n" +
                              String.Format("HOST:      {0}:{1}", _mIp, _mPort) + "\r\n" +
                              "NT:        " + filter + "\r\n" +
                              "NTS:       ssdp:alive\n\r" +
                              "USN:       solnotec-license-manager\r\n" +
                              "SERVER:    SOLNOTEC License Manager\r\n" +
                              String.Format("LOCATION:  {0}:{1}", ip, port) + "\r\n" +
                              "\r\n";
            onConsole?.Invoke(response ?? "");
            Send(response);
        }

        /// <summary>
        /// Always sends from the unicast client to the multicast group, so Start must have run
        /// first. Any failure, including a missing client, goes to onException.
        /// </summary>
        public void Send(string message)
        {
            try
            {
                byte[] sendBytes = Encoding.UTF8.GetBytes(message);
                IPEndPoint groupEP = new IPEndPoint(IPAddress.Parse(_mIp), _mPort);
                int bytesSent = _uClient.Send(sendBytes, sendBytes.Length, groupEP);
                onConsole?.Invoke(string.Format("SOLNOTECSsdp Send {0}", bytesSent));
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSsdp Send", e);
            }
        }

        /// <summary>
        /// By default it listens for multicast only. If another socket holds port 1900 or 57377,
        /// the error is reported and isRunning stays false.
        /// </summary>
        public void Start(bool mc = true, bool uc = false)
        {
            try
            {
                onConsole?.Invoke(string.Format("SOLNOTECSsdp Start {0}:{1}", mc, uc));
                devFlags = new Developing();
                _filter = devFlags.getParameter("filter", "solnotec-license-manager:device:license:1");
                onConsole?.Invoke(string.Format("SOLNOTECSsdp Start {0}:{1}:{2}", _mIp, _mPort, _filter));
                _uClient = new UdpClient(_uPort);
                _uClient.MulticastLoopback = true;
                _mClient = new UdpClient(_mPort);
                _mClient.MulticastLoopback = true;
                _mClient.JoinMulticastGroup(IPAddress.Parse(_mIp));
                isRunning = true;
                if (uc) UCBegin();
                if (mc) MCBegin();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSsdp Start", e);
            }
        }

        /// <summary>
        /// isRunning is cleared first so callbacks that complete during the close do not start a
        /// new receive.
        /// </summary>
        public void Stop()
        {
            onConsole?.Invoke("SOLNOTECSsdp Stop");
            isRunning = false;
            if (_timer != null) _timer.Dispose();
            if (_uClient != null) _uClient.Close();
            if (_uClient != null) _uClient.Dispose();
            if (_mClient != null) _mClient.Close();
            if (_mClient != null) _mClient.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
