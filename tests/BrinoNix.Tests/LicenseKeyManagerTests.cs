/*
 * Tests LicenseKeyManager against a real HTTP server and against an empty port. The first test
 * starts the PosServer app on a free loopback port and checks that its refusal message reaches the
 * caller. The other tests point the manager at a port where nothing listens. FreePort is also used
 * by the other test classes to pick their ports.
 */
using System.Net;
using System.Net.Sockets;
using BrinoNix.Services;
using Microsoft.AspNetCore.Builder;
using PosServer;
using Xunit;

// The test classes run one after another, so none takes the free port that another is about to bind
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrinoNix.Tests;

public class LicenseKeyManagerTests
{
    [Fact]
    public async Task ActivationIsRefusedByTheLicenseServerWithItsMessage()
    {
        // The port comes from FreePort, so this app instance has its own server and no other test
        // shares it.
        var url = $"http://127.0.0.1:{FreePort()}";
        await using var server = PosServerApp.Build(new[] { "--urls", url });
        await server.StartAsync();

        var result = await new LicenseKeyManager(url).ActivateLicenseAsync("ABCD1234EFGH5678", "");

        Assert.False(result.IsValid);
        Assert.Contains("accepts no license key", result.Message);
    }

    [Fact]
    public async Task ActivationWithTheServerUnreachableIsNotValidAndSaysSo()
    {
        // Nothing is started on this port, so the connection fails and the manager has to turn
        // that failure into a result.
        var manager = new LicenseKeyManager($"http://127.0.0.1:{FreePort()}");

        var result = await manager.ActivateLicenseAsync("ABCD1234EFGH5678", "");

        Assert.False(result.IsValid);
        Assert.Contains("Could not reach the license server", result.Message);
    }

    [Fact]
    public async Task NothingStoredIsNotValidOfflineOrOnline()
    {
        // A new manager starts with no stored key, and the test checks both ValidateLicense and
        // ValidateLicenseAsync.
        var manager = new LicenseKeyManager($"http://127.0.0.1:{FreePort()}");

        Assert.False(manager.ValidateLicense().IsValid);
        Assert.False((await manager.ValidateLicenseAsync()).IsValid);
    }

    /// <summary>
    /// Binding to port 0 makes the OS choose an unused loopback port, and stopping the listener
    /// frees that port for the caller to bind.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
