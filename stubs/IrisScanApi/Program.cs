// Starts the IRIS scan API stand-in on 127.0.0.1 for IRIS (see README "Stand-ins in stubs/"):
// dotnet run -- <port> (8080 is the port of IRIS's shipped settings.json). Runs until stopped.
using IRIS.Stubs;

using var api = new IrisScanApi(int.Parse(args[0]));
Console.WriteLine($"IRIS scan API at http://127.0.0.1:{api.Port}/iris");
await Task.Delay(Timeout.Infinite);
