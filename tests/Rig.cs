/*
 * Builds one test rig: a simulated WattBox configured from space-separated key=value settings,
 * served over the XML or SSH interface on its own loopback address, plus a Host with the driver
 * installed against it. Every line the Host prints is collected in Output. Tests drive the rig
 * with Host.Execute and check results by polling through waitFor, expect, saw, since or received,
 * because results arrive asynchronously. Static helpers send UDP multicast, write driver files
 * into Folder for the length of one test body, and hand out addresses. Dispose sends quit to the
 * Host and releases the XML interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CrestronHome;
using WattBoxSim;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WattBox.Tests
{
    public sealed class Rig : IDisposable
    {
        public const string Folder = "/user/Data/ThirdParty/SOLNOTEC/";
        private static int _next = 10;
        private static readonly List<SshInterface> _ssh = new List<SshInterface>();
        private XmlInterface _xml { get; set; }

        public string Address { get; }
        public WattBoxSim.WattBox Box { get; }
        public Host Host { get; }
        public List<string> Output { get; } = new List<string>();

        public Rig(string kind, string attributes = "", string settings = "", string address = null, bool credentials = true)
        {
            Address = address ?? nextAddress();
            Box = new WattBoxSim.WattBox(parse(settings));
            if (kind == "xml") _xml = new XmlInterface(Box, Address);
            if (kind == "ssh") lock (_ssh) _ssh.Add(new SshInterface(Box, Address));
            Host = new Host(line => { lock (Output) Output.Add(line); });
            // Credentials come first in the string, so a matching key in attributes overrides
            // them, because parse keeps the last value; for example, "password=wrong" replaces
            // wattbox.
            Host.Install(parse((credentials ? $"ipAddress={Address} username=admin password=wattbox " : "") + attributes));
        }

        public static string nextAddress()
        {
            return "127.0.0." + Interlocked.Increment(ref _next);
        }

        private static Dictionary<string, string> parse(string pairs)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            // A duplicate key keeps its last value, and a token with no '=' makes Substring throw.
            // The value is everything after the first '=', so "a=b=c" maps a to "b=c".
            foreach (string pair in pairs.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                values[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
            return values;
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds, and returns false after the timeout instead
        /// of throwing, so callers must assert the result.
        /// </summary>
        public static bool waitFor(Func<bool> condition, int milliseconds = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void expect(string key, string value)
        {
            // The wait result is ignored; a timeout surfaces as this Assert.Equal failure, which
            // shows the actual value.
            waitFor(() => Host.Value(key) == value);
            Assert.Equal(value, Host.Value(key));
        }

        public bool saw(string line)
        {
            lock (Output) return Output.Contains(line);
        }

        public int mark()
        {
            lock (Output) return Output.Count;
        }

        /// <summary>
        /// With the mark taken before a command, this returns only the lines the Host printed after
        /// it.
        /// </summary>
        public List<string> since(int mark)
        {
            lock (Output) return Output.Skip(mark).ToList();
        }

        public bool received(string line)
        {
            lock (Box) return Box.Received.Contains(line);
        }

        public int receivedCount(string line)
        {
            lock (Box) return Box.Received.Count(x => x == line);
        }

        public static void send(string group, int port, string message)
        {
            using (UdpClient client = new UdpClient())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse(group), port));
            }
        }

        public static void notify(string filter, string location)
        {
            // Sends an SSDP-style NOTIFY to the standard multicast group and port, with the given
            // NT and LOCATION headers.
            send("239.255.255.250", 1900, "NOTIFY * HTTP/1.1\r\nNT:        " + filter + "\r\nLOCATION:  " + location + "\r\n\r\n");
        }

        public static void withFiles(Dictionary<string, string> files, Action body)
        {
            // top is the highest directory in the chain that does not exist yet, so cleanup
            // removes only what this call created; if every directory exists, top is null and only
            // the written files are deleted.
            string top = new[] { "/user", "/user/Data", "/user/Data/ThirdParty", Folder }.FirstOrDefault(x => !Directory.Exists(x));
            Directory.CreateDirectory(Folder);
            try
            {
                foreach (KeyValuePair<string, string> file in files)
                    File.WriteAllText(Folder + file.Key, file.Value);
                body();
            }
            finally
            {
                foreach (string name in files.Keys)
                    File.Delete(Folder + name);
                if (top != null) Directory.Delete(top, true);
            }
        }

        public void Dispose()
        {
            // SSH interfaces stay in the static list; only the XML interface is disposed here.
            Host.Execute("quit");
            _xml?.Dispose();
        }
    }
}
