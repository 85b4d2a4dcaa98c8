// Stand-in for the Wellania events API, which cannot be reached from here; not the real server.
// Usage: dotnet run --project stubs/EventsApi -- <listeningPrefix> <secretKey> <eventsFile>
using System.Text.Json.Nodes;
using EventsApi;

using var server = new EventsApiServer(args[0], args[1], JsonNode.Parse(File.ReadAllText(args[2]))!.AsArray());
Console.WriteLine("Wellania events API stand-in listening on " + args[0]);
await Task.Delay(Timeout.Infinite);
