/*
 * Hosts an HTTPS web server on the given port of every network address, using a self-signed
 * certificate made at each start. Requests to the order endpoints go to GetOrdersCallback,
 * SaveOrderCallback or UpdateOrderStatusCallback, and the server answers 503 while the needed
 * callback is unset. Broadcast pushes each successful save or status change to every open event
 * stream. Each stream owns an unbounded channel kept in _eventClients. StartAsync does nothing
 * while a server is running, and Stop clears _app so a later StartAsync builds a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrinoNix.Services
{
    /// <summary>
    /// The LAN "Order Sync" server: a second device reaches this PC's orders over HTTPS at
    /// https://{ip}:{port}, sends its own orders and status changes, and follows the changes made
    /// through this server on the Server-Sent Events stream /api/orders/events.
    /// </summary>
    public class LocalOrderSyncServer : IDisposable
    {
        private readonly int _port;
        private WebApplication? _app;
        /// <summary>
        /// Request threads and Broadcast both use this list, so every access locks the list itself.
        /// The channels are unbounded, so messages queue up for a slow client instead of being
        /// dropped.
        /// </summary>
        private readonly List<Channel<string>> _eventClients = new List<Channel<string>>();

        /// <summary>
        /// The callbacks are read at request time, so one set or replaced after StartAsync takes
        /// effect on the next request.
        /// </summary>
        public Func<Task<string>>? GetOrdersCallback { get; set; }
        public Func<string, string, Task<bool>>? UpdateOrderStatusCallback { get; set; }
        public Func<string, Task<bool>>? SaveOrderCallback { get; set; }

        public LocalOrderSyncServer(int port)
        {
            _port = port;
        }

        public async Task StartAsync()
        {
            if (_app != null)
            {
                return; // Already started
            }

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.Services.AddCors();
            // The certificate names this PC's address as found at start. An address gained later
            // is not in it until the next start.
            var certificate = CreateCertificate();
            builder.WebHost.ConfigureKestrel(options =>
                options.ListenAnyIP(_port, listen => listen.UseHttps(certificate)));

            var app = builder.Build();
            // The second device's page is served from another origin
            app.UseCors(policy => policy.AllowAnyOrigin().WithMethods("GET", "POST").WithHeaders("Content-Type"));

            app.MapGet("/api/orders", async () =>
                GetOrdersCallback == null
                    ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable)
                    : Results.Content(await GetOrdersCallback(), "application/json"));

            app.MapPost("/api/orders", async (HttpRequest request) =>
            {
                // The body is passed on as raw JSON text and not checked as an order. An empty or
                // non-JSON body gives 400 before the callback is looked at, so it gets 400 even
                // when no callback is set.
                var order = await ReadJsonBodyAsync(request);
                if (order == null)
                    return Results.BadRequest(new { success = false });
                var orderJson = order.Value.GetRawText();
                if (SaveOrderCallback == null)
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

                var success = await SaveOrderCallback(orderJson);
                if (success)
                    Broadcast($"{{\"type\":\"order_saved\",\"order\":{orderJson}}}");
                return Results.Json(new { success });
            });

            app.MapPost("/api/orders/{localId}/status", async (string localId, HttpRequest request) =>
            {
                var body = await ReadJsonBodyAsync(request);
                string? status = null;
                // The body must be an object with a non-empty string "status". {"status":5}, {} or
                // a non-JSON body all give 400.
                if (body is { ValueKind: JsonValueKind.Object } root &&
                    root.TryGetProperty("status", out var statusProp) &&
                    statusProp.ValueKind == JsonValueKind.String)
                {
                    status = statusProp.GetString();
                }
                if (string.IsNullOrEmpty(status))
                    return Results.BadRequest(new { success = false });
                if (UpdateOrderStatusCallback == null)
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

                var success = await UpdateOrderStatusCallback(localId, status);
                if (success)
                    Broadcast(JsonSerializer.Serialize(new { type = "order_status", localId, status }));
                return Results.Json(new { success });
            });

            app.MapGet("/api/orders/events", async (HttpContext context) =>
            {
                // The channel is registered before anything is written, so an event broadcast
                // while the headers are still being sent is queued rather than lost.
                var client = Channel.CreateUnbounded<string>();
                lock (_eventClients) _eventClients.Add(client);
                try
                {
                    // Ends when the client goes away or the server stops
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                        context.RequestAborted, app.Lifetime.ApplicationStopping);
                    var ended = linked.Token;
                    context.Response.ContentType = "text/event-stream";
                    context.Response.Headers.CacheControl = "no-cache";
                    // A line starting with a colon is an SSE comment that clients ignore. Writing
                    // and flushing it sends the headers at once, so the client sees the stream
                    // open.
                    await context.Response.WriteAsync(": connected\n\n", ended);
                    await context.Response.Body.FlushAsync(ended);
                    // Waits for messages until the linked token ends. Cancellation then arrives as
                    // OperationCanceledException and is caught below.
                    await foreach (var message in client.Reader.ReadAllAsync(ended))
                    {
                        await context.Response.WriteAsync($"data: {message}\n\n", ended);
                        await context.Response.Body.FlushAsync(ended);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // Removed in finally, so Broadcast does not write to a stream that has ended.
                    lock (_eventClients) _eventClients.Remove(client);
                }
            });

            try
            {
                // If the server fails to start, for example because the port is taken, the app is
                // disposed and the error rethrown. _app stays null, so StartAsync can be called
                // again.
                await app.StartAsync();
            }
            catch
            {
                await app.DisposeAsync();
                throw;
            }
            _app = app;
        }

        public void Stop()
        {
            // Takes and clears _app before stopping, so a second Stop or Dispose returns at once.
            // The call blocks until the server is stopped and disposed.
            var app = _app;
            _app = null;
            if (app == null)
            {
                return;
            }

            // Run off the caller's thread: MainWindow stops the server on the UI thread
            Task.Run(async () =>
            {
                await app.StopAsync();
                await app.DisposeAsync();
            }).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The IPv4 address of the first operational network interface that is not loopback.
        /// </summary>
        public string? GetLocalIPAddress()
        {
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down or loopback are skipped, as is any interface with
                    // only IPv6 or loopback addresses. The first match in the system's listing
                    // order is returned.
                    if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                        networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    foreach (var address in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(address.Address))
                            return address.Address.ToString();
                    }
                }
            }
            catch (Exception)
            {
            }
            // Returns null when no interface qualifies or enumeration throws. CreateCertificate
            // then names only localhost and the loopback address.
            return null;
        }

        private void Broadcast(string message)
        {
            lock (_eventClients)
            {
                foreach (var client in _eventClients)
                {
                    // TryWrite on an unbounded channel does not wait for the reader, so holding
                    // the lock here does not stall on a slow client.
                    client.Writer.TryWrite(message);
                }
            }
        }

        /// <summary>
        /// The request body parsed, when it is JSON, else null.
        /// </summary>
        private static async Task<JsonElement?> ReadJsonBodyAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            var body = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(body))
                return null;
            try
            {
                return JsonSerializer.Deserialize<JsonElement>(body);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// A self-signed certificate with subject CN=LocalOrderSync, naming localhost and this
        /// PC's address; MainWindow's WebView2 accepts it by that subject.
        /// </summary>
        private X509Certificate2 CreateCertificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=LocalOrderSync", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            var localAddress = GetLocalIPAddress();
            if (localAddress != null)
            {
                names.AddIpAddress(IPAddress.Parse(localAddress));
            }
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // Server authentication

            // The certificate is valid from one day in the past, which allows for device clocks
            // set slightly behind, until five years ahead.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
            // On Windows, SslStream cannot use the ephemeral key of a new certificate: re-import it
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
