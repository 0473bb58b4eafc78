using BountyTrainer.Stubs;
using Microsoft.AspNetCore.Builder;

namespace BountyTrainer.Tests;

/// <summary>The stand-in server, started on a free loopback port for the tests that share it.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = BountyServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}
