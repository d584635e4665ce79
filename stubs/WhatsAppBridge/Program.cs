/*
 * Starts the WhatsApp bridge stand-in the way the desktop starts whatsapp-bridge.exe: the port,
 * token and profile come from DALROVIO_WA_PORT, DALROVIO_WA_TOKEN and DALROVIO_WA_PROFILE, and it
 * stops when the process named by DALROVIO_WA_PARENT_PID ends. DALROVIO_WA_STANDIN_PHONE names the
 * number it reports as linked; each send is recorded as a JSON line in
 * <application data>/DalrovioBilling/WhatsAppSessions/<profile>/stand-in-sent.jsonl.
 */
using System.Diagnostics;
using WhatsAppBridge;

var port = Environment.GetEnvironmentVariable("DALROVIO_WA_PORT");
var token = Environment.GetEnvironmentVariable("DALROVIO_WA_TOKEN");
if (!int.TryParse(port, out var portNumber) || string.IsNullOrWhiteSpace(token))
{
    Console.Error.WriteLine("Set DALROVIO_WA_PORT and DALROVIO_WA_TOKEN (and optionally DALROVIO_WA_PROFILE, DALROVIO_WA_STANDIN_PHONE).");
    return 2;
}
var profile = Environment.GetEnvironmentVariable("DALROVIO_WA_PROFILE") is { Length: > 0 } named ? named : "default";
var record = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
    "DalrovioBilling", "WhatsAppSessions", profile, "stand-in-sent.jsonl");

await using var bridge = await BridgeStandIn.StartAsync(new BridgeOptions(
    portNumber, token, Environment.GetEnvironmentVariable("DALROVIO_WA_STANDIN_PHONE"), record));
Console.WriteLine($"WhatsApp bridge stand-in listening on {bridge.Address}; sends are recorded in {record}.");

if (int.TryParse(Environment.GetEnvironmentVariable("DALROVIO_WA_PARENT_PID"), out var parentId))
{
    // The bridge ends with the desktop that started it.
    _ = Task.Run(async () =>
    {
        while (true)
        {
            try
            {
                using var parent = Process.GetProcessById(parentId);
                if (parent.HasExited) break;
            }
            catch (ArgumentException)
            {
                break;
            }
            await Task.Delay(2000);
        }
        bridge.Stop();
    });
}
await bridge.WaitForShutdownAsync();
return 0;
