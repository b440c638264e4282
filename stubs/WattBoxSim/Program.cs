// Stand-in for two WattBoxes (devices): one answering HTTP/XML on `xml=` (127.0.0.3:80), one answering SSH on `ssh=` (127.0.0.2:22).
using System;
using System.Linq;
using System.Threading;
using WattBoxSim;

var settings = args.Where(x => x.Contains('=')).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));
string xml = settings.TryGetValue("xml", out string a) ? a : "127.0.0.3";
string ssh = settings.TryGetValue("ssh", out string b) ? b : "127.0.0.2";
WattBox xmlBox = new WattBox(settings) { onConsole = line => Console.WriteLine($"[WattBox XML {xml}] {line}") };
WattBox sshBox = new WattBox(settings) { onConsole = line => Console.WriteLine($"[WattBox SSH {ssh}] {line}") };
using XmlInterface xmlInterface = new XmlInterface(xmlBox, xml);
using SshInterface sshInterface = new SshInterface(sshBox, ssh);
Console.WriteLine($"WattBox XML on {xml}:80, WattBox SSH on {ssh}:22, user {xmlBox.Username}, model {xmlBox.Model}");
Thread.Sleep(Timeout.Infinite);
