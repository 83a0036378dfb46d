// Starts the scanner backend stand-in: ScannerApiServer <port> [--scenario <MockScenario>].
using PelbeNia.Scanner.Api.Mock;
using PelbeNia.Scanner.Stubs;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: ScannerApiServer <port> [--scenario <MockScenario>]");
    return 2;
}

MockScenario? scenario = null;
var scenarioIndex = Array.IndexOf(args, "--scenario");
if (scenarioIndex >= 0)
{
    if (scenarioIndex + 1 >= args.Length || !Enum.TryParse<MockScenario>(args[scenarioIndex + 1], out var parsed))
    {
        Console.Error.WriteLine($"--scenario takes one of: {string.Join(", ", Enum.GetNames<MockScenario>())}");
        return 2;
    }
    scenario = parsed;
}

using var server = new ScannerApiServer(port, scenario);
server.Start();
Console.WriteLine($"Scanner backend stand-in listening on {server.BaseUrl} (Ctrl+C stops it).");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
