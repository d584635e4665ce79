/*
 * Starts the licence and trial server stand-in from the command line until it is stopped:
 *   LicenceServer --certificate <file.cer> [--port <n>]
 * It prints the https address to point the desktop's licence address at.
 */
using LicenceServer;

string? Value(string name)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
}

await using var server = await LicenceStandIn.StartAsync(Value("--certificate"), int.TryParse(Value("--port"), out var port) ? port : 0);
Console.WriteLine($"Licence stand-in listening on {server.Address}; it refuses every request.");
await server.WaitForShutdownAsync();
