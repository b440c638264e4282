// Stand-in for the SOLNOTEC License Manager (a licence server, another product): announces itself, prints each request and refuses it.
using System;
using System.Linq;
using System.Threading;
using SOLNOTEC.License;
using SOLNOTEC.Support;

var settings = args.Where(x => x.Contains('=')).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));
string group = settings.TryGetValue("group", out string g) ? g : "239.255.255.251";
int port = settings.TryGetValue("port", out string p) ? int.Parse(p) : 57378;
SOLNOTECUdp udp = new SOLNOTECUdp(group, port, true);
udp.onException += (area, e) => Console.WriteLine($"License Manager {area}: {e.Message}");
udp.onDataString += message =>
{
    if (!message.StartsWith("C|")) return;
    string answer = "M|" + message.Split('|')[1] + "|L|false";
    Console.WriteLine($"License Manager request {message}, answer {answer}");
    udp.Send(answer);
};
udp.Start();
SOLNOTECSsdp ssdp = new SOLNOTECSsdp();
ssdp.onException += (area, e) => Console.WriteLine($"License Manager {area}: {e.Message}");
ssdp.Start(false);
Console.WriteLine($"License Manager announcing {group}:{port}");
while (true)
{
    ssdp.Notify(group, port, "solnotec-license-manager:device:license:1");
    Thread.Sleep(5000);
}
