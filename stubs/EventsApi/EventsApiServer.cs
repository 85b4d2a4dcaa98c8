// Stand-in for the Wellania events API, which cannot be reached from here; not the real server.
// Serves GET and PUT /v1/events/{requestId}, one request at a time, from events held in memory.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace EventsApi;

public sealed class EventsApiServer : IDisposable
{
    private const string EventsPath = "/v1/events/";
    private readonly HttpListener _listener = new();
    private readonly string _secretKey;
    private readonly Dictionary<string, JsonObject> _events;

    public EventsApiServer(string prefix, string secretKey, JsonArray events)
    {
        _secretKey = secretKey;
        _events = events.Select(e => e!.AsObject()).ToDictionary(e => (string)e["requestId"]!);
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            int status;
            JsonNode? body;
            // A request that Answer cannot read, such as a PUT body that is not a JSON object, gets a 400
            // instead of ending this loop, which would leave the stand-in listening but never answering.
            try { (status, body) = Answer(ctx.Request); }
            catch (Exception e) { (status, body) = (400, Error("bad_request", e.Message)); }
            ctx.Response.StatusCode = status;
            if (body != null)
            {
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body.ToJsonString()));
            }
            ctx.Response.Close();
        }
    }

    private (int, JsonNode?) Answer(HttpListenerRequest req)
    {
        if (req.Headers["Authorization"] != "Bearer " + _secretKey)
        {
            return (401, Error("unauthorized", "invalid secret key"));
        }
        var path = req.RawUrl!.Split('?')[0];
        if (!path.StartsWith(EventsPath, StringComparison.Ordinal) || req.HttpMethod is not ("GET" or "PUT"))
        {
            return (404, null);
        }
        var requestId = Uri.UnescapeDataString(path.Substring(EventsPath.Length));
        if (!_events.TryGetValue(requestId, out var ev))
        {
            return (404, Error("not_found", "no event with requestId " + requestId));
        }
        if (req.HttpMethod == "PUT")
        {
            ev["linkedId"] = (string?)JsonNode.Parse(req.InputStream)!["linkedId"];
        }
        return (200, ev);
    }

    private static JsonObject Error(string code, string message)
        => new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    public void Dispose() => _listener.Close();
}
