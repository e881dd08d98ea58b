// Starts the example host and reads its console lines from standard input. An argument turns the
// host's whitelist on.
using System;
using Example;
using NLog;

LogManager.Setup().LoadConfiguration(config => config.ForLogger().WriteToConsole("${level:uppercase=true} ${logger:shortName=true}: ${message}"));
var host = new ExampleHost("Instance", args.Length > 0);
Console.WriteLine("Ready: " + ExampleHost.Lines);

string line;
while ((line = Console.ReadLine()) != null)
{
    foreach (var answer in host.Run(line))
        Console.WriteLine(answer);
    if (line.Trim() == "quit")
        break;
}
