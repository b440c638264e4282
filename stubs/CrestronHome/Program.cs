// Stand-in for Crestron Home, the host: `key=value` arguments override attribute defaults; standard input carries the installer's commands.
using System;
using System.Linq;
using CrestronHome;

Host host = new Host(Console.WriteLine);
host.Install(args.Where(x => x.Contains('=')).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1)));
string line;
while ((line = Console.ReadLine()) != null && host.Execute(line.Trim()))
{
}
if (line == null) host.Execute("quit");
Environment.Exit(0);
