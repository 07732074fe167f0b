// Starts the portal and update-mirror stand-ins on 127.0.0.1 for a hand run of the Guardian server
// (see README "Starting the programs"): dotnet run -- <portal port> <mirror port> <mirror folder>.
// Prints each upload the portal takes whole (route, host, file name) and runs until stopped.
using Guardian.Servers.Stubs;

using var portal = new PortalStandIn(port: int.Parse(args[0]));
using var mirror = new UpdateMirrorStandIn(args[2], int.Parse(args[1]));
portal.Uploaded += (route, upload) => Console.WriteLine($"portal received {route} from {upload.Hostname}: {upload.FileName}");
Console.WriteLine($"Portal at {portal.Url}{portal.ApiPath}, update mirror at {mirror.Url} serving {mirror.Folder}");
await Task.Delay(Timeout.Infinite);
