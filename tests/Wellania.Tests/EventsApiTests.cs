using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using EventsApi;
using Wellania;
using Xunit;

// Runs WellaniaServer against the events API stand-in, started in-process on a free loopback port.
public sealed class EventsApiTests : IDisposable
{
    private const string Key = "sk_test_local";
    private readonly string _endpoint;
    private readonly EventsApiServer _api;

    public EventsApiTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _endpoint = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _api = new EventsApiServer(_endpoint + "/", Key, JsonNode.Parse("""
            [{"requestId":"req_1","visitorId":"v1"},{"requestId":"a/b?c","visitorId":"v2"}]
            """)!.AsArray());
    }

    public void Dispose() => _api.Dispose();

    private WellaniaServer Client(string key = Key, string path = "") => new(key, _endpoint + path);

    [Fact]
    public async Task FetchReturnsEventsById()
    {
        Assert.Equal("v1", (await Client().GetEventAsync("req_1")).GetProperty("visitorId").GetString());
        Assert.Equal("v2", (await Client().GetEventAsync("a/b?c")).GetProperty("visitorId").GetString());
    }

    [Fact]
    public async Task FetchErrorsCarryStatusCodeAndMessage()
    {
        var e = await Assert.ThrowsAsync<WellaniaException>(() => Client("sk_wrong").GetEventAsync("req_1"));
        Assert.Equal((401, "unauthorized", "invalid secret key"), (e.Status, e.Code, e.Message));
        e = await Assert.ThrowsAsync<WellaniaException>(() => Client().GetEventAsync("req_unknown"));
        Assert.Equal((404, "not_found"), (e.Status, e.Code));
    }

    [Fact]
    public async Task ErrorWithEmptyBodyGetsDefaultCodeAndMessage()
    {
        var e = await Assert.ThrowsAsync<WellaniaException>(() => Client(path: "/extra").GetEventAsync("req_1"));
        Assert.Equal((404, "error", "request failed (404)"), (e.Status, e.Code, e.Message));
    }

    [Fact]
    public async Task LinkSetsLinkedIdThatLaterFetchShows()
    {
        Assert.Equal("user_42", (await Client().UpdateEventAsync("req_1", "user_42")).GetProperty("linkedId").GetString());
        Assert.Equal("user_42", (await Client().GetEventAsync("req_1")).GetProperty("linkedId").GetString());
    }

    [Fact]
    public async Task BadArgumentsAreRefusedBeforeSending()
    {
        // The empty requestId is refused with an ArgumentException, and no request is sent.
        var e = await Assert.ThrowsAsync<ArgumentException>(() => Client().UpdateEventAsync("", ""));
        Assert.Contains("requestId is required", e.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => Client().UpdateEventAsync("req_1", " "));
        Assert.Throws<ArgumentException>(() => Client("pk_test_local"));
    }
}
