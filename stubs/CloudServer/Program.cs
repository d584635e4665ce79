/*
 * Starts the cloud server stand-in from the command line and keeps it running until Ctrl+C:
 *   CloudServer --owner <mobile or e-mail> --password <password> --certificate <file.cer>
 *               [--firm <name>] [--state <code>] [--year-start yyyy-mm-dd] [--devices <n>]
 *               [--catalogue <plans.json>] [--offers <offers.json>] [--downloads <folder>]
 *               [--snapshot <books.ndjson>] [--port <n>]
 * It prints the https address to point the desktop's cloud address at.
 */
using CloudServer;

var given = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    given[args[i].TrimStart('-')] = args[i + 1];
}
if (!given.TryGetValue("owner", out var owner) || !given.TryGetValue("password", out var password))
{
    Console.Error.WriteLine("Usage: CloudServer --owner <mobile or e-mail> --password <password> --certificate <file.cer> [options]");
    return 2;
}

var options = new CloudStandInOptions
{
    OwnerLogin = owner,
    OwnerPassword = password,
    FirmName = given.GetValueOrDefault("firm", "Stand-in Firm"),
    StateCode = given.GetValueOrDefault("state", "27"),
    YearStart = given.TryGetValue("year-start", out var start) ? DateOnly.Parse(start) : null,
    MaximumDevices = given.TryGetValue("devices", out var devices) ? int.Parse(devices) : 3,
    CataloguePath = given.GetValueOrDefault("catalogue"),
    OffersPath = given.GetValueOrDefault("offers"),
    DownloadsFolder = given.GetValueOrDefault("downloads"),
    SnapshotPath = given.GetValueOrDefault("snapshot"),
    CertificatePath = given.GetValueOrDefault("certificate"),
    Port = given.TryGetValue("port", out var port) ? int.Parse(port) : 0,
};

await using var server = await CloudStandIn.StartAsync(options);
Console.WriteLine($"Cloud stand-in listening on {server.Address} (firm {server.Book.FirmId:D}).");
await server.WaitForShutdownAsync();
return 0;

// Declared here so the SDK leaves Program internal: a test assembly that references the stand-in
// keeps its own Program in view.
internal partial class Program;
