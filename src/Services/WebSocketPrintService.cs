using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoNix.Services
{
    /// <summary>
    /// The Print Server service: follows the POS API's print-queue event stream and fetches and
    /// prints the pending jobs at each event. While the stream is refused or lost it falls back to
    /// PrintJobPollingService, and tries the stream again at an interval.
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public class WebSocketPrintService : IDisposable
    {
        private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(15);

        private readonly PrintJobPollingService _pollingService;
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly object _stateLock = new object();
        private CancellationTokenSource? _cancellation;

        public event EventHandler? ConnectionStateChanged;

        public bool IsEnabled { get; private set; }
        public bool IsConnected { get; private set; }
        public bool IsFallbackMode { get; private set; }

        public WebSocketPrintService(PrintHandler printHandler)
        {
            _pollingService = new PrintJobPollingService(printHandler);
        }

        public void SetApiUrl(string url) => _pollingService.SetApiUrl(url);

        public void SetOutletId(string outletId) => _pollingService.SetOutletId(outletId);

        public void SetAuthToken(string token, int expiresInMinutes) => _pollingService.SetAuthToken(token, expiresInMinutes);

        /// <summary>
        /// Returns once the event stream is open or has failed, so the state can be read right after.
        /// </summary>
        public async Task Start()
        {
            if (IsEnabled)
            {
                return;
            }

            IsEnabled = true;
            _cancellation = new CancellationTokenSource();
            var firstAttempt = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var cancellationToken = _cancellation.Token;
            _ = Task.Run(() => RunAsync(firstAttempt, cancellationToken));
            await firstAttempt.Task;
        }

        /// <summary>
        /// Needs no UI thread: MainWindow waits for it on the UI thread while closing.
        /// </summary>
        public Task Stop()
        {
            if (!IsEnabled)
            {
                return Task.CompletedTask;
            }

            lock (_stateLock)
            {
                IsEnabled = false;
                _cancellation?.Cancel();
                _pollingService.Stop();
                IsConnected = false;
                IsFallbackMode = false;
            }
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            Stop();
            _pollingService.Dispose();
            _httpClient.Dispose();
        }

        private async Task RunAsync(TaskCompletionSource firstAttempt, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, $"{_pollingService.ApiBaseUrl}/api/print-queue/events");
                    request.Headers.Add("X-Outlet-Id", _pollingService.OutletId);
                    if (!string.IsNullOrEmpty(_pollingService.AuthToken))
                    {
                        request.Headers.Add("Authorization", $"Bearer {_pollingService.AuthToken}");
                    }

                    using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    if (response.IsSuccessStatusCode && SetState(true, false, cancellationToken))
                    {
                        firstAttempt.TrySetResult();

                        // Jobs queued while the service was off, then again at each event
                        await _pollingService.PollForPrintJobs();
                        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
                        string? line;
                        while ((line = await reader.ReadLineAsync(cancellationToken)) != null)
                        {
                            if (line.StartsWith("data:"))
                            {
                                await _pollingService.PollForPrintJobs();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Refused, unreachable or lost: polling takes over below
                }

                if (!SetState(false, true, cancellationToken))
                {
                    break;
                }
                firstAttempt.TrySetResult();

                try
                {
                    await Task.Delay(ReconnectInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            firstAttempt.TrySetResult();
        }

        /// <summary>
        /// Moves to the stream (polling stops) or to fallback mode (polling starts), unless Stop
        /// has been called meanwhile.
        /// </summary>
        private bool SetState(bool isConnected, bool isFallbackMode, CancellationToken cancellationToken)
        {
            bool changed;
            lock (_stateLock)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }
                if (isFallbackMode)
                {
                    _pollingService.Start();
                }
                else if (IsFallbackMode)
                {
                    _pollingService.Stop();
                }
                changed = IsConnected != isConnected || IsFallbackMode != isFallbackMode;
                IsConnected = isConnected;
                IsFallbackMode = isFallbackMode;
            }
            if (changed)
            {
                ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            }
            return true;
        }
    }
}
