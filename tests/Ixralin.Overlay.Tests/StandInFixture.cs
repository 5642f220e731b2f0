using Ixralin.Core.Tests;
using Ixralin.Overlay.Services;
using Ixralin.StandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixralin.Overlay.Tests;

/// <summary>
/// The stand-in on a loopback port with the shipped seed, and the overlay's config folder
/// (ApplicationData, from XDG_CONFIG_HOME here) pointed at a temp folder.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication _app = null!;
    internal TempDir Home { get; } = new();
    public string Url { get; private set; } = "";
    public StandInState State => _app.Services.GetRequiredService<StandInState>();

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home.Path);
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Ixralin.slnx"))) root = Path.GetDirectoryName(root)!;
        _app = StandInServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--seed", Path.Combine(root, "stubs", "IxralinStandIn", "seed.json") });
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Home.Dispose();
    }

    /// <summary>A rig as App joins it: config, identity and client, registered unless asked not to.</summary>
    internal async Task<(AppConfig Config, IxralinClient Client)> RigAsync(string name = "rig-one", bool register = true)
    {
        var config = new AppConfig { SupabaseUrl = Url, RigName = name };
        var client = new IxralinClient(new RigIdentity(config, "1.2.3"));
        if (register) Assert.True(await client.RegisterAsync(config));
        return (config, client);
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
