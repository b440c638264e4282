/*
 * Front end that chooses a transport for one device and relays its events to the caller. Connect
 * checks its inputs, probes TCP port 22 to choose WattBoxSSH, otherwise builds WattBoxXML and
 * requires port 80 to answer, then attaches each transport event to a private handler that
 * re-raises the matching public delegate, copies Filter across and calls Establish(true). Names,
 * Outlets, Model, numOutlets and the command methods all forward to that transport. Until a
 * Connect gets past validation and probing, _transport is null and these members throw.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace SOLNOTEC.Device
{
    public class Outlet
    {
        /// <summary>
        /// New outlets start enabled, powered and hidden; handleOutletFilter later sets Display,
        /// and device replies overwrite Mode and Powered.
        /// </summary>
        public Outlet(string name)
        {
            this.Name = name;
            this.Mode = eWattBoxMode.enabled;
            this.Powered = true;
            this.Display = false;
        }

        public string Name { get; set; }
        public eWattBoxMode Mode { get; set; }
        public bool Powered { get; set; }
        /// <summary>
        /// Set by handleOutletPowered to true only when the latest reply flips Powered.
        /// </summary>
        public bool Changed { get; set; }
        public bool Display { get; set; }
    }

    public class WattBoxDevice
    {
        public Action onBegin;
        public Action onEnd;
        public Action onUpdate;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<int> onOutletChanged;
        public Action onConnectionError;
        public Action<int> onCycleOn;
        public Action<int> onCycleOff;
        public Action onInvalidIPAddress;
        public Action onInvalidLogin;
   
        public List<string> Names { get { return _transport.Names; } }
        public List<Outlet> Outlets { get { return _transport.Outlets; } }

        public string Model { get { return _transport.Model; } }
        public int numOutlets { get { return _transport.numOutlets; } }

        /// <summary>
        /// Comma-separated outlet numbers such as "1,3"; empty shows every outlet. Copied to the
        /// transport only inside Connect, so a later change does not reach an existing transport.
        /// </summary>
        public string Filter { get; set;  } = "";
        public bool IsSSH { get; set; }

        public WattBoxDevice()
        {

        }

        private WattBoxTransport _transport { get; set; }

        /// <summary>
        /// Reports problems through delegates instead of throwing: an empty ip raises
        /// onInvalidIPAddress, an empty username or password raises onInvalidLogin, and any
        /// exception goes to onException("Connect", e). These early returns leave the previous
        /// _transport in place.
        /// </summary>
        public void Connect(string ip, string username, string password)
        {
            try
            {
                onConsole?.Invoke("Device Connect");

                if (string.IsNullOrEmpty(ip))
                {
                    onInvalidIPAddress?.Invoke();
                    return;
                }

                if (string.IsNullOrEmpty(username))
                {
                    onInvalidLogin?.Invoke();
                    return;
                }

                if (string.IsNullOrEmpty(password))
                {
                    onInvalidLogin?.Invoke();
                    return;
                }

                // Any answer on port 22 within the timeout selects SSH; a refusal, an error or a
                // timeout selects XML.
                IsSSH = determineProtocol(ip, 22);

                onConsole?.Invoke($"****Version {IsSSH}");

                if (IsSSH)
                    _transport = new WattBoxSSH(ip, username, password);
                else
                {
                    // The XML transport is assigned before port 80 is checked, so when that check
                    // fails _transport holds an unwired, unestablished transport and only
                    // onConnectionError fires.
                    _transport = new WattBoxXML(ip, username, password);
                    if (!determineProtocol(ip,80))
                    {
                        handleOnConnectionError();
                        return;
                    }
                }
                
                // Handlers are attached before Establish so that the events raised during the
                // first load reach the caller.
                _transport.onBegin += handleOnBegin;
                _transport.onEnd += handleOnEnd;
                _transport.onUpdate += handleOnUpdateUI;
                _transport.onConsole += handleOnPrintLine;
                _transport.onException += handleOnException;
                _transport.onOutletChanged += handleOnOutletChanged;
                _transport.onConnectionError += handleOnConnectionError;
                _transport.onCycleOn += handleOnCycleOn;
                _transport.onCycleOff += handleOnCycleOff;

                // Must be set before Establish, because handleOutletNames applies the filter while
                // it parses the names.
                _transport.Filter = Filter;
                _transport.Establish(true);
            }
            catch (Exception e)
            {
                onException?.Invoke("Connect", e);
            }

        }

        /// <summary>
        /// Returns true only if the TCP connect completes within 120000 ms (two minutes). Wait
        /// returns false on timeout, and a failed connect surfaces from Wait as an exception that
        /// is mapped to false. The calling thread blocks for the whole wait.
        /// </summary>
        private bool determineProtocol(string ipaddress, int port)
        {
            try
            {
                onConsole?.Invoke($"determineProtocol {ipaddress}:{port}");

                TcpClient tcpClient = new TcpClient();

                return tcpClient.ConnectAsync(ipaddress, port).Wait(120000);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each relay reads its public delegate at call time, so the caller can reassign delegates
        /// after Connect without rewiring the transport.
        /// </summary>
        private void handleOnBegin()
        {
            onBegin?.Invoke();
        }

        private void handleOnEnd()
        {
            onEnd?.Invoke();
        }

        private void handleOnUpdateUI()
        {
            onUpdate?.Invoke();
        }

        private void handleOnPrintLine(string line)
        {
            onConsole?.Invoke(line);
        }

        private void handleOnException(string line, Exception ex)
        {
            onException?.Invoke(line, ex);
        }

        private void handleOnOutletChanged(int outlet)
        {
            onOutletChanged?.Invoke(outlet);
        }

        private void handleOnConnectionError()
        {
            onConnectionError?.Invoke();
        }

        private void handleOnCycleOn(int outlet)
        {
            onCycleOn?.Invoke(outlet);
        }
        private void handleOnCycleOff(int outlet)
        {
            onCycleOff?.Invoke(outlet);
        }

        public void Refresh()
        {
            _transport.Refresh();
        }

        public void setName(int outlet, string name)
        {
            _transport.setName(outlet, name);
        }

        /// <summary>
        /// Forwards to setMode; WattBoxTransport.setMode is empty and WattBoxXML does not override
        /// it.
        /// </summary>
        public void setState(int outlet, eWattBoxMode mode)
        {
            _transport.setMode(outlet, mode);
        }

        /// <summary>
        /// seconds is used only by the cycle action, as the off time.
        /// </summary>
        public void setOutlet(int outlet, eWattBoxAction action, ushort seconds=0)
        {
            _transport.setOutlet(outlet, action, seconds);
        }
    }
}
