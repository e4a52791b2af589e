using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using WelneLia.Backend;
using WelneLia.Core.Auth;
using Xunit;

// The game keeps its session in static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelneLia.Tests;

/// <summary>
/// Before any test runs, the game is pointed at a fresh data folder and at a free loopback port,
/// where the backend stand-in is started for the tests that need it.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    [ModuleInitializer]
    internal static void PointTheGameHere()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("welnelia-tests-").FullName);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("WELNELIA_BACKEND_URL", $"http://127.0.0.1:{port}");
    }

    private WebApplication _app;

    /// <summary>The stand-in's own tables, for what only a test may do (an account paid, a family code).</summary>
    public Store Store => _app.Services.GetRequiredService<Store>();

    public async Task InitializeAsync()
    {
        _app = Backend.Backend.Create(["--urls", Environment.GetEnvironmentVariable("WELNELIA_BACKEND_URL")!]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        SupabaseAuth.SignOut();
        await _app.DisposeAsync();
    }

    /// <summary>Creates an account as the register screen does and leaves it signed in.</summary>
    public static async Task<string> NewPlayer(string name)
    {
        string email = $"{name.ToLowerInvariant()}-{Guid.NewGuid():N}@example.test";
        var result = await SupabaseAuth.RegisterAsync(name, email, "secret1");
        Assert.True(result.Success, result.Error);
        return email;
    }
}

[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StandIn>;
