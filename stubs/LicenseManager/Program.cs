/*
 * STAND-IN for the DALRIRIO License Manager server, which cannot be had. It is not the real
 * server: it listens on loopback only and ALWAYS refuses — no license, no trial, no seat, and
 * checkout stays unpaid. Start it, then point the app or tests at it:
 *   dotnet run --project stubs/LicenseManager -- 5187
 *   DALRIRIO_LICENSE_MANAGER_URL=http://127.0.0.1:5187   (http://localhost:5187 on Windows)
 * The port comes from the first argument, else LICENSE_MANAGER_PORT, else 5187.
 */
using DALRIRIO.LicenseManagerStandIn;

var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("LICENSE_MANAGER_PORT") ?? "5187");
using var server = new LicenseManagerServer(port);
server.Start();
Console.WriteLine($"License Manager stand-in (refuses everything) on {server.BaseUrl}");
Console.WriteLine($"Set DALRIRIO_LICENSE_MANAGER_URL={server.BaseUrl} for the app. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
