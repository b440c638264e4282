/*
 * Sends and receives UDP text on a single port. Start binds a client to that port on every local
 * address, joins the address as a multicast group when asked, and starts a thread that blocks in
 * Receive. For each datagram, that thread raises onDataBytes and then onDataString. Each send uses
 * a fresh socket aimed at the configured address and port. Sent text is encoded as UTF-8, while
 * received text is decoded as ASCII.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECUdp : IDisposable
    {
        
        public Action<string> onConsole;
        public Action<string> onDataString;
        public Action<byte[]> onDataBytes;
        public Action<string, Exception> onException;

        private string _ip { get; set; }
        private int _port { get; set; }
        private bool _multicast { get; set; }
        private UdpClient _client { get; set; }
        private Thread _thread { get; set; }
        private IPEndPoint _receiveEP { get; set; }
        private IPEndPoint _sendEP { get; set; }

        /// <summary>
        /// Only stores settings; no socket is opened until Start. An ip that cannot be parsed
        /// throws here.
        /// </summary>
        public SOLNOTECUdp(string ip, int port, bool multicast = false)
        {
            _ip = ip;
            _port = port;
            _multicast = multicast;
            _receiveEP = new IPEndPoint(IPAddress.Any, _port);
            _sendEP = new IPEndPoint(IPAddress.Parse(_ip), _port);
        }

        public void Start()
        {
            try
            {
                if (onConsole != null) onConsole(string.Format("SOLNOTECUdp Start {0}:{1}", _ip, _port));
                // A binding failure, such as a port already in use, is reported to onException,
                // and no thread starts.
                _client = new UdpClient(_port) {DontFragment = true, MulticastLoopback = false};
                if (_multicast) _client.JoinMulticastGroup(IPAddress.Parse(_ip));
                _thread = new Thread(onDataReceived);
                _thread.Start();
            }
            catch (Exception e)
            {
                if (onException != null) onException("Network Listener Start", e);
            }
        }

        /// <summary>
        /// Aborts the receive thread and disposes the client; called before Start, it only logs.
        /// </summary>
        public void Stop()
        {
            if (onConsole != null) onConsole("SOLNOTECUdp Stop");
            if (_thread != null) _thread.Abort();
            if (_client != null) _client.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The outer loop restarts receiving after any reported exception, so the thread keeps
        /// running until Stop aborts it. A ThreadAbortException is swallowed without a report.
        /// </summary>
        private void onDataReceived()
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECUdp onDataReceived Started"));
            IPEndPoint receiver = new IPEndPoint(IPAddress.Any, _port);
            while (true)
            {
                try
                {
                    while (true)
                    {
                        byte[] data = _client.Receive(ref receiver);
                        if (onConsole != null) onConsole(string.Format("SOLNOTECUdp onDataReceived {0}", data.Length));
                        if (onDataBytes != null) onDataBytes(data);
                        string message = Encoding.ASCII.GetString(data);
                        if (onDataString != null) onDataString(message);
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception e)
                {
                    if (onException != null) onException("SOLNOTECUdp onDataReceived", e);
                }
            }
        }

        public void Send(string data)
        {
            if (onConsole != null) onConsole("SOLNOTECUdp Send String " + data);
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                Send(bytes);
            }
            catch (Exception e)
            {
                if (onException != null) onException("SOLNOTECUdp Send String", e);
            }
        }

        /// <summary>
        /// Each call opens, uses and disposes its own socket; the listening client is never used
        /// for sending.
        /// </summary>
        public void Send(byte[] data)
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECUdp Send Bytes {0}", data.Length));
            try
            {
                var sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sender.SendTo(data, _sendEP);
                sender.Dispose();
            }
            catch (Exception e)
            {
                if (onException != null) onException("SOLNOTECUdp Send Bytes ", e);
            }
        }
    }
}
