/*
 * Checks client rules: cents shown as dollars, category labels looked up case-sensitively, which
 * update manifests the updater accepts, and the message for errors without a JSON body.
 * Server-based tests start a throwaway loopback app through StartAsync with only the routes they
 * need, and `await using` disposes each one.
 */
using BountyTrainer.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BountyTrainer.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public sealed class RuleTests
{
    [Fact]
    public void MoneyShowsCentsAsDollarsWithInvariantGrouping()
    {
        Assert.Equal("$12.50", Money.FromCents(1250));
        // 123456 cents divides by 100 to 1234.56, shown with a comma thousands separator.
        Assert.Equal("$1,234.56", Money.FromCents(123456));
    }

    [Fact]
    public void CategoryLabelsMatchKeysExactly()
    {
        Assert.Equal("Fine-tuning run", Labels.Category("FINE_TUNING"));
        // A lowercase key finds no label and comes back unchanged.
        Assert.Equal("fine_tuning", Labels.Category("fine_tuning"));
    }

    [Fact]
    public async Task UpdaterOffersOnlyNewerVersionsFromTheSameTrustedServer()
    {
        // Version 1.0.0 is expected not to count as newer, so no update is offered.
        Assert.Null(await CheckManifestAsync("""{"version":"1.0.0","url":"files/setup.exe"}"""));
        // A download on another host is refused even when the version is newer.
        Assert.Null(await CheckManifestAsync("""{"version":"9.0.0","url":"https://elsewhere.example/setup.exe"}"""));

        // A malformed digest still announces the update, but only for installing by hand.
        var info = await CheckManifestAsync("""{"version":"9.0.0","url":"files/setup.exe","sha256":"not-a-digest","size":"big"}""");
        Assert.NotNull(info);
        Assert.False(info.CanAutoInstall);
        // A non-numeric size falls back to 0.
        Assert.Equal(0, info.Size);
        Assert.EndsWith("/files/setup.exe", info.DownloadUrl);
        // The relative URL is resolved against the server that served the manifest.
        Assert.StartsWith("http://127.0.0.1:", info.DownloadUrl);

        Assert.True(Updater.IsTransportTrusted(new Uri("https://updates.example")));
        Assert.True(Updater.IsTransportTrusted(new Uri("http://127.0.0.1:5000")));
        // Plain http is trusted only on loopback.
        Assert.False(Updater.IsTransportTrusted(new Uri("http://updates.example")));
    }

    [Fact]
    public async Task ErrorsWithoutAJsonBodyShowTheStatus()
    {
        await using var app = await StartAsync(_ => { });
        // No routes are mapped, so the call gets a bare 404.
        var ex = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(app.Urls.First()).GetPoolsAsync());
        Assert.Equal(404, ex.StatusCode);
        Assert.Equal("Request failed (HTTP 404).", ex.Message);
    }

    private static async Task<UpdateInfo?> CheckManifestAsync(string manifest)
    {
        await using var app = await StartAsync(a =>
            a.MapGet("/downloads/latest.json", () => Results.Text(manifest, "application/json")));
        // The updater reads /downloads/latest.json from the given base URL.
        return await Updater.CheckAsync(app.Urls.First());
    }

    /// <summary>A bare server on a free loopback port with only the given routes.</summary>
    private static async Task<WebApplication> StartAsync(Action<WebApplication> map)
    {
        // Port 0 lets the OS pick a free port, which app.Urls reports once the app has started.
        var app = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        map(app);
        await app.StartAsync();
        return app;
    }
}
