/*
 * Runs WebSocketPrintService against a live PosServer app on a free port, with outlet 7.
 * PosState's request log shows which pending-queue fetches the service made. Each test gets a new
 * server and service through InitializeAsync and DisposeAsync. The tests cover connecting with a
 * token the server issued, falling back to polling when the stream is refused, and Stop ending all
 * traffic.
 */
using System.Net.Http.Json;
using System.Text.Json;
using BrinoNix.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PosServer;
using Xunit;

namespace BrinoNix.Tests;

public class WebSocketPrintServiceTests : IAsyncLifetime
{
    private readonly string _url = $"http://127.0.0.1:{LicenseKeyManagerTests.FreePort()}";
    private readonly HttpClient _client = new();
    private WebApplication _posServer = null!;
    private WebSocketPrintService _service = null!;
    private int _stateChanges;

    /// <summary>
    /// This reads the PosState singleton from the running app's service container, where the app
    /// logs each request it answers.
    /// </summary>
    private IReadOnlyCollection<string> Requests => _posServer.Services.GetRequiredService<PosState>().Requests;

    public async Task InitializeAsync()
    {
        _posServer = PosServerApp.Build(new[] { "--urls", _url });
        await _posServer.StartAsync();
        // Printing needs WPF's Dispatcher, absent here; the handler is only handed on
        _service = new WebSocketPrintService(new PrintHandler(null!));
        // The count is updated with Interlocked because the event can be raised on a thread other
        // than the test's.
        _service.ConnectionStateChanged += (_, _) => Interlocked.Increment(ref _stateChanges);
        _service.SetApiUrl(_url);
        _service.SetOutletId("7");
    }

    public async Task DisposeAsync()
    {
        _service.Dispose();
        _client.Dispose();
        await _posServer.DisposeAsync();
    }

    /// <summary>
    /// The token comes from the server's token endpoint, so the stream accepts it. The other tests
    /// send a made-up string to get a refusal.
    /// </summary>
    private async Task<string> IssueTokenAsync()
    {
        var response = await _client.PostAsync($"{_url}/print-server/token", null);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    private async Task WaitForAsync(Func<bool> condition)
    {
        // The loop checks the condition up to 100 times, 100 ms apart (about 10 seconds), and then
        // asserts it once more, so a timeout shows up as a failed assertion.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    private int PendingRequests() => Requests.Count(r => r == "GET /api/print-queue/pending 7");

    [Fact]
    public async Task StartConnectsAndAQueuedJobIsFetched()
    {
        var token = await IssueTokenAsync();
        _service.SetAuthToken(token, 10080);

        await _service.Start();

        Assert.True(_service.IsEnabled && _service.IsConnected && !_service.IsFallbackMode);
        Assert.True(_stateChanges > 0);
        // Connecting triggers one fetch of pending jobs.
        await WaitForAsync(() => PendingRequests() == 1); // jobs queued while it was off

        var request = new HttpRequestMessage(HttpMethod.Post, $"{_url}/api/print-queue")
        {
            Content = JsonContent.Create(new { type = "kot", print_data = new { items = Array.Empty<object>() }, order_number = "42" })
        };
        // The job is posted with the issued token and outlet 7, which matches the service's
        // outlet, so the server pushes it to the open stream. The service then fetches the pending
        // queue a second time.
        request.Headers.Add("Authorization", $"Bearer {token}");
        request.Headers.Add("X-Outlet-Id", "7");
        (await _client.SendAsync(request)).EnsureSuccessStatusCode();

        await WaitForAsync(() => PendingRequests() == 2);
    }

    [Fact]
    public async Task RefusedStreamFallsBackToPolling()
    {
        // The server never issued this token, so the stream connection is refused and Start must
        // still leave the service enabled in fallback mode.
        _service.SetAuthToken("not-issued-by-the-server", 10080);

        await _service.Start();

        Assert.True(_service.IsEnabled && _service.IsFallbackMode && !_service.IsConnected);
        await WaitForAsync(() => PendingRequests() >= 1);
    }

    [Fact]
    public async Task StopDisablesAndSendsNothingMore()
    {
        _service.SetAuthToken("not-issued-by-the-server", 10080);
        await _service.Start();

        await _service.Stop();
        var answered = Requests.Count;
        // The 3.5-second wait is long enough for a poll to show up. The request count must stay
        // the same, which shows that Stop also ended the fallback polling.
        await Task.Delay(3500);

        Assert.False(_service.IsEnabled || _service.IsConnected || _service.IsFallbackMode);
        Assert.Equal(answered, Requests.Count);
    }
}
