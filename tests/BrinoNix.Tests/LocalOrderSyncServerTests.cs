/*
 * Drives LocalOrderSyncServer over HTTPS the way the WebView page does. Lists replace the three
 * callbacks, and each test checks what reached them. xUnit builds a new instance for each test, so
 * each test gets its own port, server, client and lists: the constructor sets them up,
 * InitializeAsync starts the server, and DisposeAsync closes the client and then the server. The
 * tests cover the orders GET, order and status POSTs, the server-sent event stream, the 400 and
 * 503 answers, and CORS preflight.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BrinoNix.Services;
using Xunit;

namespace BrinoNix.Tests;

public class LocalOrderSyncServerTests : IAsyncLifetime
{
    private readonly int _port = LicenseKeyManagerTests.FreePort();
    private readonly LocalOrderSyncServer _server;
    private readonly HttpClient _client;
    /// <summary>
    /// These lists record each call the server makes to the save and status callbacks, so the tests
    /// can check whether the server reached a callback and what it passed.
    /// </summary>
    private readonly List<string> _saved = new();
    private readonly List<(string LocalId, string Status)> _statusUpdates = new();

    public LocalOrderSyncServerTests()
    {
        _server = new LocalOrderSyncServer(_port);
        // Set as MainWindow sets them, with IndexedDB replaced by lists
        _server.GetOrdersCallback = () => Task.FromResult("{\"orders\":[{\"local_id\":\"A1\"}]}");
        // The raw JSON string is recorded, so the test below can check that the posted body
        // reaches the callback byte for byte.
        _server.SaveOrderCallback = orderJson => { _saved.Add(orderJson); return Task.FromResult(true); };
        _server.UpdateOrderStatusCallback = (localId, status) => { _statusUpdates.Add((localId, status)); return Task.FromResult(true); };

        // Trusts only the server's own self-signed certificate, as MainWindow's WebView2 does
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                certificate?.Subject.Contains("LocalOrderSync") == true
        };
        // The client connects over HTTPS to the loopback port and uses the certificate callback
        // above, because the server's certificate is self-signed.
        _client = new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{_port}") };
    }

    public Task InitializeAsync() => _server.StartAsync();

    public Task DisposeAsync()
    {
        _client.Dispose();
        _server.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task GetReturnsTheCallbacksOrders()
    {
        var body = await _client.GetStringAsync("/api/orders");

        Assert.Equal("A1", JsonDocument.Parse(body).RootElement.GetProperty("orders")[0].GetProperty("local_id").GetString());
    }

    [Fact]
    public async Task PostedOrderIsSavedAndPushedToEventClients()
    {
        // ResponseHeadersRead lets GetAsync return once the headers arrive, since the event
        // stream's body never finishes by itself.
        using var events = await _client.GetAsync("/api/orders/events", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await events.Content.ReadAsStreamAsync());
        // The first line is the ": connected" comment, so the subscription is in place before the
        // order is posted and the push cannot be missed.
        Assert.Equal(": connected", await reader.ReadLineAsync());

        var response = await _client.PostAsync("/api/orders",
            new StringContent("{\"local_id\":\"B2\",\"total\":120}", Encoding.UTF8, "application/json"));

        Assert.True((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        Assert.Equal("{\"local_id\":\"B2\",\"total\":120}", Assert.Single(_saved));
        string? line;
        // Blank lines separate events, so they are skipped, and each read has a 10-second limit so
        // a missing push fails the test instead of hanging it.
        do line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        while (line == "");
        Assert.StartsWith("data: ", line);
        // The text after the "data: " prefix is JSON, and the pushed order sits under its "order"
        // property.
        var pushed = JsonDocument.Parse(line!["data: ".Length..]).RootElement;
        Assert.Equal("B2", pushed.GetProperty("order").GetProperty("local_id").GetString());
    }

    [Fact]
    public async Task StopEndsTheEventStreams()
    {
        using var events = await _client.GetAsync("/api/orders/events", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await events.Content.ReadAsStreamAsync());
        Assert.Equal(": connected", await reader.ReadLineAsync());

        // Stop runs on a pool thread under a timeout, so a Stop that blocks on open streams fails
        // the test instead of hanging it.
        await Task.Run(_server.Stop).WaitAsync(TimeSpan.FromSeconds(10));

        // ReadToEndAsync finishes only when the server closes the stream, and an empty trimmed
        // result means no event came after the connect line.
        Assert.Equal("", (await reader.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(10))).Trim());
    }

    [Fact]
    public async Task StatusUpdateReachesTheCallbackWithItsIdAndStatus()
    {
        // The anonymous object is sent as {"status":"ready"}, and the order id comes from the path
        // segment, B2.
        var response = await _client.PostAsJsonAsync("/api/orders/B2/status", new { status = "ready" });

        Assert.True(response.IsSuccessStatusCode);
        Assert.Equal(("B2", "ready"), Assert.Single(_statusUpdates));
    }

    /// <summary>
    /// The cases are an empty body, a body that is not JSON, and a status body that has "state"
    /// instead of "status". Each one must get a 400 before any callback runs.
    /// </summary>
    [Theory]
    [InlineData("/api/orders", "")]
    [InlineData("/api/orders", "not json")]
    [InlineData("/api/orders/B2/status", "{\"state\":\"ready\"}")]
    public async Task BadBodyAnswers400AndReachesNoCallback(string path, string body)
    {
        var response = await _client.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"));

        Assert.Equal(400, (int)response.StatusCode);
        Assert.Empty(_saved);
        Assert.Empty(_statusUpdates);
    }

    [Fact]
    public async Task UnsetCallbackAnswers503()
    {
        // The callback is cleared after the server has started, so the 503 shows that the server
        // checks the callback on each request.
        _server.GetOrdersCallback = null;

        var response = await _client.GetAsync("/api/orders");

        Assert.Equal(503, (int)response.StatusCode);
    }

    [Fact]
    public async Task PreflightFromAnotherOriginIsAllowed()
    {
        var request = new HttpRequestMessage(HttpMethod.Options, "/api/orders");
        // The preflight comes from a different origin on the LAN, and the server must allow it and
        // answer with a wildcard origin.
        request.Headers.Add("Origin", "https://192.168.1.20:3000");
        request.Headers.Add("Access-Control-Request-Method", "POST");
        request.Headers.Add("Access-Control-Request-Headers", "content-type");

        var response = await _client.SendAsync(request);

        Assert.True(response.IsSuccessStatusCode);
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }
}
