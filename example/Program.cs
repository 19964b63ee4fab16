using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using ChallengeResponseTool.DsmService;
using MIDENIA.Common.Libraries.ChallengeResponse;
using MIDENIA.Common.Libraries.ChallengeResponse.Shared.Models;
using MIDENIA.Utilities;

// A token and at least one serial are needed; args[0] is always the token.
if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <developer token> <serial number> [<serial number> ...]");
    return 1;
}

// Tracer output goes through Trace, so it only reaches the console with this listener.
Trace.Listeners.Add(new ConsoleTraceListener());
var memorySampling = new CancellationTokenSource();
// Registering the source starts memory sampling, which the Cancel at the end stops.
MemoryLeakTracer.RegisterCancellationToken(memorySampling);
MemoryLeakTracer.TraceStart("Example", typeof(Program));

var handler = new ChallengeResponseHandler(args[0]);
var levels = new (string Name, Func<string, string, string> Get, Func<string, string, string, bool> Check)[]
{
    ("Factory", handler.GetFactoryResponseCode, handler.CheckFactoryResponse),
    ("Service", handler.GetServiceResponseCode, handler.CheckServiceResponse),
    ("Development", handler.GetDevelopmentResponseCode, handler.CheckDevelopmentResponse),
    ("SelfService", handler.GetSelfServiceResponseCode, handler.CheckSelfServiceResponse),
};

foreach (var serialNumber in args[1..])
{
    MemoryLeakTracer.TraceStart(serialNumber, typeof(Program));
    // The challenge is traced but never destroyed, so ReportLeaks lists it once per serial.
    var challenge = new FactoryChallenge { Code = handler.GenerateChallengeCode(8), SerialNumber = serialNumber };
    MemoryLeakTracer.TraceConstruction(challenge);
    var response = new FactoryResponse { Code = handler.GetFactoryResponseCode(challenge.Code, challenge.SerialNumber), SerialNumber = serialNumber };
    Console.WriteLine($"{challenge.SerialNumber}: challenge {challenge.Code}");
    foreach (var level in levels)
    {
        var code = level.Get(challenge.Code, challenge.SerialNumber);
        // Each code is checked at its own level, so every line prints True.
        Console.WriteLine($"  {level.Name,-12} {code} {level.Check(challenge.Code, challenge.SerialNumber, code)}");
    }
    // Because the level is part of the hash, a Factory code checked as Service prints False.
    Console.WriteLine($"  Factory response {response.Code} checked as Service: {handler.CheckServiceResponse(challenge.Code, response.SerialNumber, response.Code)}");
    MemoryLeakTracer.TraceEnd(serialNumber, typeof(Program));
}

var stream = new MemoryStream();
new DataContractSerializer(typeof(ServiceTools)).WriteObject(stream, ServiceTools.DSM);
Console.WriteLine(Encoding.UTF8.GetString(stream.ToArray()));

MemoryLeakTracer.TraceEnd("Example", typeof(Program));
MemoryLeakTracer.ReportLeaks();
// CurrentMem stays null until the first sample is taken; interpolating null prints nothing.
Console.WriteLine($"Average memory sampled: {MemoryLeakTracer.CurrentMem} bytes");
memorySampling.Cancel();
return 0;
