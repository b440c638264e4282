// Stand-in for a WattBox's SSH interface (a device): password login, the shell's login dialog and its ?, ! and ~ lines.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;
using Microsoft.DevTunnels.Ssh.Tcp;

namespace WattBoxSim
{
    public class SshInterface : IDisposable
    {
        private WattBox _box { get; set; }
        private SshServer _server { get; set; }

        public SshInterface(WattBox box, string address, int port = 22)
        {
            _box = box;
            _server = new SshServer(SshSessionConfiguration.Default, new TraceSource("WattBoxSim"));
            _server.Credentials = new SshServerCredentials(SshAlgorithms.PublicKey.ECDsaSha2Nistp256.GenerateKeyPair());
            _server.SessionAuthenticating += (sender, e) =>
            {
                if (e.AuthenticationType == SshAuthenticationType.ClientPassword && e.Username == _box.Username && e.Password == _box.Password)
                    e.AuthenticationTask = Task.FromResult(new ClaimsPrincipal(new ClaimsIdentity("password")));
            };
            _server.ChannelRequest += (sender, e) =>
            {
                if (e.RequestType == ChannelRequestTypes.Terminal)
                    e.IsAuthorized = true;
                else if (e.RequestType == ChannelRequestTypes.Shell)
                {
                    e.IsAuthorized = true;
                    e.ResponseContinuation = (message) => { Task.Run(() => runShell((SshChannel)sender)); return Task.CompletedTask; };
                }
            };
            _server.AcceptSessionsAsync(port, IPAddress.Parse(address));
        }

        private async Task runShell(SshChannel channel)
        {
            SshStream stream = new SshStream(channel);
            Action push = () => writeLine(stream, "~OutletStatus=" + _box.Status);
            string username = null;
            bool password = false;
            try
            {
                writeLine(stream, "Username:");
                byte[] buffer = new byte[1024];
                StringBuilder line = new StringBuilder();
                while (true)
                {
                    int count = await stream.ReadAsync(buffer, 0, buffer.Length);
                    if (count == 0) break;
                    foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
                    {
                        if (c != '\r' && c != '\n')
                        {
                            line.Append(c);
                            continue;
                        }
                        if (line.Length == 0) continue;
                        string received = line.ToString();
                        line.Clear();
                        if (password)
                            handleLine(stream, received);
                        else if (username == null)
                        {
                            username = received;
                            writeLine(stream, "Password:");
                        }
                        else if (username == _box.Username && received == _box.Password)
                        {
                            password = true;
                            _box.onStatusChanged += push;
                            writeLine(stream, "Successfully Logged In!");
                        }
                        else
                        {
                            username = null;
                            writeLine(stream, "Invalid Login");
                            writeLine(stream, "Username:");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _box.onStatusChanged -= push;
            }
        }

        private void handleLine(SshStream stream, string received)
        {
            _box.receive(received);
            string[] parts = received.Split('=', 2);
            string[] values = parts.Length > 1 ? parts[1].Split(',', 2) : new string[0];
            int outlet = values.Length == 2 && int.TryParse(values[0], out int n) && n >= 1 && n <= _box.Outlets.Count ? n : 0;
            switch (parts[0])
            {
                case "?Model": writeLine(stream, "?Model=" + _box.Model); return;
                case "?OutletCount": writeLine(stream, "?OutletCount=" + _box.Outlets.Count); return;
                case "?OutletName":
                    lock (_box) writeLine(stream, "?OutletName=" + string.Join(",", _box.Outlets.Select(x => "{" + x.Name + "}")));
                    return;
                case "?OutletStatus": writeLine(stream, "?OutletStatus=" + _box.Status); return;
                case "!OutletSet" when outlet > 0 && (values[1] == "ON" || values[1] == "OFF" || values[1] == "RESET"):
                    writeLine(stream, "#OK");
                    if (values[1] == "RESET") _box.resetOutlet(outlet);
                    else _box.setOutlet(outlet, values[1] == "ON");
                    return;
                case "!OutletNameSet" when outlet > 0:
                    lock (_box) _box.Outlets[outlet - 1].Name = values[1];
                    writeLine(stream, "#OK");
                    return;
                case "!OutletModeSet" when outlet > 0 && (values[1] == "0" || values[1] == "1" || values[1] == "2"):
                    lock (_box) _box.Outlets[outlet - 1].Mode = values[1] == "0" ? "enabled" : values[1] == "1" ? "disabled" : "reset";
                    writeLine(stream, "#OK");
                    return;
            }
            writeLine(stream, "#Error");
        }

        private void writeLine(Stream stream, string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            lock (stream)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
