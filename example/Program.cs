using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using ChallengeResponseTool.DsmService;
using MIDENIA.Utilities;

if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <developer token> <serial number> [<serial number> ...]");
    return 1;
}

Trace.Listeners.Add(new ConsoleTraceListener());
MemoryLeakTracer.TraceStart("Example", typeof(Program));

foreach (var serialNumber in args[1..])
{
    MemoryLeakTracer.TraceStart(serialNumber, typeof(Program));
    MemoryLeakTracer.TraceEnd(serialNumber, typeof(Program));
}

var stream = new MemoryStream();
new DataContractSerializer(typeof(ServiceTools)).WriteObject(stream, ServiceTools.DSM);
Console.WriteLine(Encoding.UTF8.GetString(stream.ToArray()));

MemoryLeakTracer.TraceEnd("Example", typeof(Program));
return 0;
