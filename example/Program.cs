// Starts the host on a script file, or on standard input with "-".
using System;
using System.IO;

if (args.Length != 1) { System.Console.Error.WriteLine("usage: dotnet run --project example -- SCRIPT|-"); return 2; }
using var host = new Host(System.Console.Out);
System.Console.WriteLine("[Host] config file: " + host.ConfigPath);
using TextReader script = args[0] == "-" ? System.Console.In : File.OpenText(args[0]);
for (string line; (line = script.ReadLine()) != null;)
    if (!host.Execute(line)) break;
return 0;
