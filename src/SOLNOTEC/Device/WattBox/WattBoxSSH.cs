/*
 * Drives a WattBox power unit over an SSH shell. Establish connects with up to three attempts,
 * opens a shell stream and starts a thread that reads lines for as long as the stream lasts. Each
 * line first passes through a small login exchange that answers the username and password prompts.
 * Once the success banner arrives, the code sends the four status queries of Refresh. After that,
 * key=value replies update the model, outlet count, names and power state through the base class.
 * Outlet commands change local state and then write text commands through SendLine, which locks
 * the stream because the reader thread also writes during login.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace SOLNOTEC.Device
{
    public class WattBoxSSH : WattBoxTransport
    {
        private byte[] _buffer { get; set; } = new byte[1000];
        
        public WattBoxSSH(string ipaddress, string username, string password) : base(ipaddress, username, password)
        {
        }
        
        private SshClient _client { get; set; }
        
        private ShellStream _stream { get; set; }
        
        private bool _loggedIn { get; set; }

        /// <summary>
        /// Returns true once the client is connected and the reader thread is running. Returns
        /// false if the client cannot be created, if all three connects fail, or if opening the
        /// shell stream throws. The handle argument is not read here.
        /// </summary>
        public override bool Establish(bool handle = false)
        {
            try
            {
                onConsole?.Invoke("SSH Establish");
                onConsole?.Invoke("IPADDRESS: " + _ipaddress);
                onConsole?.Invoke("USERNAME:  " + _username);
                onConsole?.Invoke("PASSWORD:  ********");
                onBegin?.Invoke();
                // Cleared so the reader thread treats incoming lines as login prompts until the
                // success banner appears.
                _loggedIn = false;
                try
                {
                    _client = new SshClient(_ipaddress, _username, _password);
                    _client.ErrorOccurred += handleErrorOccured;
                    // Sends a keep-alive message every 60 seconds on the session.
                    _client.KeepAliveInterval = new TimeSpan(0, 0, 60);
                }
                catch (Exception e)
                {
                    onException?.Invoke("Establish", e);
                    return false;
                }

                // i counts failed attempts only. After the third failure, the i == 3 check raises
                // onConnectionError and returns false. For example, the sequence failure, failure,
                // success leaves i at 2 and established true.
                int i = 0;
                bool established = false;
                while (i < 3 && !established)
                {
                    try
                    {
                        onConsole?.Invoke(string.Format("Attempting SSH Connection {0}", (i + 1)));
                        _client.Connect();
                        established = true;
                    }
                    catch (Exception e)
                    {
                        onException?.Invoke("Establish SSH Connect", e);
                        i++;
                    }

                    if (i == 3 && !established)
                    {
                        if (onConnectionError != null) onConnectionError();
                        return false;
                    }
                }

                // Opens a terminal named SSH with 100 columns, 100 rows, 80 by 50 pixels and a
                // 1000-byte buffer. The thread started next is the only reader of this stream.
                _stream = _client.CreateShellStream("SSH",
                    100, 100,
                    80, 50,
                    1000);
                // The thread is not kept in a field; it ends only when reading throws.
                Thread thread = new Thread(handleReads);
                thread.Start();
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("Establish SSH", e);
            }

            return false;
        }

        private void handleErrorOccured(object sender, ExceptionEventArgs args)
        {
            onException?.Invoke("SSH EXCEPTION", args.Exception);
        }

        private void handleReads()
        {
            try
            {
                // Blocks in ReadLine for each line. Empty lines and the bare #Error reply are
                // logged but not parsed. Any exception is reported once and ends the loop, so a
                // dropped session stops all further parsing.
                while (true)
                {
                    string response = _stream.ReadLine();
                    onConsole?.Invoke("SSH READL:" + response);
                    if (string.IsNullOrEmpty(response)) continue;
                    if (response.Equals("#Error")) continue;
                    handleReceived(response);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("handleReads", e);
            }
        }
        
        /// <summary>
        /// Updates the cached name and notifies listeners without waiting for the unit to confirm.
        /// outlet serves both as the list index and as the number sent, so outlet 3 sends
        /// !OutletNameSet=3,name.
        /// </summary>
        public override void setName(int outlet, string name)
        {
            onConsole?.Invoke(string.Format("SSH setName:{0}:{1}", outlet, name));
            Outlets[outlet].Name = name;
            SendLine(string.Format("!OutletNameSet={0},{1}", outlet, name));
            if (onUpdate != null) onUpdate();
        }
        public override void setMode(int outlet, eWattBoxMode mode)
        {
            onConsole?.Invoke(string.Format("SSH setMode:{0}:{1}", outlet, mode));
            Outlets[outlet].Mode = mode;
            if (onOutletChanged != null) onOutletChanged(outlet);
            if (onUpdate != null) onUpdate();
            // Modes map to codes as enabled 0, disabled 1 and reset 2. Any other mode sends
            // nothing, although local state and events have already changed.
            switch (mode)
            {
                case eWattBoxMode.enabled:
                    SendLine(string.Format("!OutletModeSet={0},0", outlet));
                    break;
                case eWattBoxMode.disabled:
                    SendLine(string.Format("!OutletModeSet={0},1", outlet));
                    break;
                case eWattBoxMode.reset:
                    SendLine(string.Format("!OutletModeSet={0},2", outlet));
                    break;
            }
        }
        
        /// <summary>
        /// Called by the base class with an action. A cycle is handed to spinUpCycle with the
        /// seconds value instead of being sent as a single command.
        /// </summary>
        protected override void handleOutletSet(int outlet, eWattBoxAction action, ushort seconds = 0)
        {
            onConsole?.Invoke(string.Format("SSH handleOutletSet:{0}:{1}", outlet, action));
            switch (action)
            {
                case eWattBoxAction.on:
                    SendLine(string.Format("!OutletSet={0},ON", outlet));
                    break;
                case eWattBoxAction.off:
                    SendLine(string.Format("!OutletSet={0},OFF", outlet));
                    break;
                case eWattBoxAction.cycle:
                    spinUpCycle(outlet, seconds);
                    break;
                case eWattBoxAction.reset:
                    SendLine(string.Format("!OutletSet={0},RESET", outlet));
                    break;
            }
        }
        private void handleReceived(string data)
        {
            // Strips trailing newlines, carriage returns and spaces so prompts such as Password:
            // compare exactly.
            string response = data.TrimEnd('\n', ' ', '\r');
            if (_loggedIn) handleData(response);
            else handleLogin(response);
        }
        private void handleData(string received)
        {
            onConsole?.Invoke("RxData[" + received + "]");
            // Lines without = are ignored. Only the first two parts are used, so for
            // ?OutletName=a=b the handler receives only a.
            if (!received.Contains("=")) return;
            string[] separate = received.Split('=');
            switch (separate[0])
            {
                case "?Model":
                    handleModel(separate[1]);
                    break;
                case "?OutletCount":
                    handleOutletCount(separate[1]);
                    break;
                case "?OutletName":
                    handleOutletNames(separate[1]);
                    break;
                case "?OutletStatus":
                    handleOutletPowered(separate[1]);
                    break;
                // Unsolicited ~OutletStatus updates are parsed the same way as replies to the
                // ?OutletStatus query.
                case "~OutletStatus":
                    handleOutletPowered(separate[1]);
                    break;
            }
        }
        /// <summary>
        /// Raises onEnd after every outlet count reply, once the base class has applied it.
        /// </summary>
        protected override void handleOutletCount(string received)
        {
            onConsole?.Invoke("SSH handleOutletCount: " + received);
            base.handleOutletCount(received);
            if (onEnd != null) onEnd();
        }
        /// <summary>
        /// Prompts are matched whole and case-insensitively. Connecting resets the login flag, and
        /// the username and password prompts are answered. The success banner flushes the stream,
        /// switches to data parsing and sends the status queries. Any other line is only logged.
        /// </summary>
        private void handleLogin(string received)
        {
            onConsole?.Invoke("RxLogIn[" + received + "]");
            if (string.Equals(received, "Connecting", StringComparison.OrdinalIgnoreCase))
            {
                _loggedIn = false;
            }
            else if (string.Equals(received, "Successfully Logged In!", StringComparison.OrdinalIgnoreCase))
            {
                onConsole?.Invoke("Logged in");
                _stream.Flush();
                _loggedIn = true;
                Refresh();
            }
            else if (string.Equals(received, "Username:", StringComparison.OrdinalIgnoreCase))
            {
                SendLine(_username);
            }
            else if (string.Equals(received, "Password:", StringComparison.OrdinalIgnoreCase))
            {
                SendLine(_password, true);
            }
        }
        public override void Refresh()
        {
            SendLine("?Model");
            SendLine("?OutletCount");
            SendLine("?OutletName");
            SendLine("?OutletStatus");
        }
        /// <summary>
        /// The secret flag masks only the console echo; the real text is still written. Locking the
        /// stream serialises writes from the reader thread and from callers.
        /// </summary>
        private void SendLine(string line, bool secret = false)
        {
            onConsole?.Invoke("Tx:[" + (secret ? "********" : line) + "]");
            lock (_stream) _stream.WriteLine(line);
        }
        
        private string createFilename()
        {
            string ipaddy = _ipaddress.Replace('.', ':');
            return "\\user\\SOLNOTEC\\WB:" + ipaddy + ".dat";
        }
        
        /// <summary>
        /// Returns false if no saved file exists. Otherwise it replaces Outlets with one entry per
        /// line of the form index:name:mode:powered, reading only the name and mode fields and
        /// matching the mode case-insensitively.
        /// </summary>
        private bool getSettings()
        {
            onConsole?.Invoke("SSH getSettings");
            string path = createFilename();
            FileInfo f = new FileInfo(path);
            if (!f.Exists) return false;
            Outlets = new List<Outlet>();
            string[] lines = File.ReadAllLines(path);
            foreach (string line in lines)
            {
                onConsole?.Invoke("SSH getSettings:[" + line + "]");
                string[] parts = line.Split(':');
                string name = parts[1];
                var mode = (eWattBoxMode) Enum.Parse(typeof(eWattBoxMode), parts[2], true);
                Outlets.Add(new Outlet(name) {Mode = mode});
            }
            return true;
        }
        
        /// <summary>
        /// Creates the folder and file if needed, then overwrites the file with one line per
        /// outlet, numbered from 0 in list order.
        /// </summary>
        private void putSettings()
        {
            onConsole?.Invoke("SSH putSettings");
            string path = createFilename();
            FileInfo f = new FileInfo(path);
            if (!Directory.Exists(f.DirectoryName)) Directory.CreateDirectory(f.DirectoryName);
            if (!f.Exists) File.Create(path).Dispose();
            int o = 0;
            using (StreamWriter sw = new StreamWriter(path))
            {
                foreach (Outlet outlet in Outlets)
                    sw.WriteLine(string.Format("{0}:{1}:{2}:{3}", o++, outlet.Name, outlet.Mode, outlet.Powered));
            }
        }
    }
}
