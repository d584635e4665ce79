/*
 * Starts the llama-server stand-in with the arguments the desktop's launch plan passes to
 * llama-server (--host, --port, --api-key, --alias; the model, projector and tuning flags are
 * taken and ignored, since the stand-in loads no model). It serves until it is stopped.
 */
using LlamaServer;

string? Value(string name)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
}

if (!int.TryParse(Value("--port"), out var port))
{
    Console.Error.WriteLine("Usage: llama-server --port <n> [--host 127.0.0.1] [--api-key <key>] [--alias <name>] ...");
    return 2;
}
if (Value("--host") is { } host && host != "127.0.0.1" && host != "localhost")
{
    Console.Error.WriteLine("The stand-in listens on 127.0.0.1 only.");
    return 2;
}

await using var server = await LlamaStandIn.StartAsync(port, Value("--api-key"), Value("--alias") ?? "model");
Console.WriteLine($"llama-server stand-in listening on {server.Address}");
await server.WaitForShutdownAsync();
return 0;
