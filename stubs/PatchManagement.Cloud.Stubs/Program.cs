// Starts the PM cloud stand-in on 127.0.0.1 for a hand run of the PM server (see README "Starting the
// programs"): dotnet run -- <port> <secret> [folder]. The folder may hold packages/*.json (one package
// each, as the cloud describes it), files/* (served at /files/{name}), lan.json (the site's LAN keys) and
// policy.json (the WU policy). Prints each request it answers and runs until stopped.
using System.Text.Json;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models.Api.PackageDetails;
using PatchManagement.Cloud.Stubs;

using var cloud = new CloudStandIn(int.Parse(args[0]));
cloud.Authorize(args[1]);
var folder = args.Length > 2 ? args[2] : null;
if (folder is not null)
{
    foreach (var file in Directory.Exists(Path.Combine(folder, "files")) ? Directory.EnumerateFiles(Path.Combine(folder, "files")) : [])
        cloud.AddFile(Path.GetFileName(file), File.ReadAllBytes(file));
    foreach (var file in Directory.Exists(Path.Combine(folder, "packages")) ? Directory.EnumerateFiles(Path.Combine(folder, "packages"), "*.json") : [])
        cloud.AddPackage(JsonSerializer.Deserialize<PackageDetailsData>(File.ReadAllText(file), JsonOptions.Default)!);
    if (File.Exists(Path.Combine(folder, "lan.json")))
        cloud.SetLanKeys(JsonSerializer.Deserialize<LanWire>(File.ReadAllText(Path.Combine(folder, "lan.json")), JsonOptions.Default)!);
    if (File.Exists(Path.Combine(folder, "policy.json")))
        cloud.SetPolicy(File.ReadAllText(Path.Combine(folder, "policy.json")));
}
cloud.Answered += (request, status) => Console.WriteLine($"{request.Method} {request.Path} -> {status} ({request.Body.Length} bytes)");
Console.WriteLine($"PM cloud stand-in at {cloud.Url}");
await Task.Delay(Timeout.Infinite);
