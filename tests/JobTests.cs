/*
 * Runs the client's jobs end to end as xUnit facts against the server that the class fixture
 * starts once and shares with every test in the class, so its in-memory sessions and pool run
 * counts carry over from one test to the next. Tests that need an account build their own
 * ApiClient on the fixture's URL. The expected names, balances, ids, counts and file bytes come
 * from that server's seed data and files folder, so changing those changes these tests.
 */
using System.Security.Cryptography;
using BountyTrainer.Client;

namespace BountyTrainer.Tests;

/// <summary>Each job of the app, through ApiClient and Updater against the stand-in server.</summary>
public sealed class JobTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Signs in as an account without security keys, so the password alone completes the login and
    /// the client returns already holding a session; the login's outcome is not checked here.
    /// </summary>
    private async Task<ApiClient> SignInAsync()
    {
        var api = new ApiClient(server.Url);
        await api.LoginAsync("ada@example.com", "ada-password");
        return api;
    }

    [Fact]
    public async Task SignInWithPasswordLoadsTheAccount()
    {
        var api = new ApiClient(server.Url);
        // A wrong password must surface as an ApiException that keeps the server's 401 and its
        // error text exactly as sent.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ada@example.com", "not-it"));
        Assert.Equal(401, wrong.StatusCode);
        Assert.Equal("The email or password is wrong.", wrong.Message);

        var outcome = await api.LoginAsync("ada@example.com", "ada-password");
        Assert.False(outcome.TwoFactorRequired);
        Assert.Equal("Ada Lovelace", outcome.User!.Name);
        Assert.Equal(12500, api.CurrentUser!.WalletBalance);
    }

    [Fact]
    public async Task SecurityKeyAccountWaitsForAKeyThatThisMachineCannotGive()
    {
        var api = new ApiClient(server.Url);
        // The password is right, but the account has enrolled keys, so the server only answers
        // that a second factor is required and no user is loaded yet.
        var outcome = await api.LoginAsync("grace@example.com", "grace-password");
        Assert.True(outcome.TwoFactorRequired);
        Assert.Null(outcome.User);
        Assert.Null(api.CurrentUser);

        // Window handle 0 is passed; the failure is expected to carry status 0, the code this
        // client gives errors raised on the machine rather than by the server, and the account
        // must still not be signed in.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.CompleteSecurityKeyAsync(0));
        Assert.Equal(0, ex.StatusCode);
        Assert.Null(api.CurrentUser);
    }

    [Fact]
    public async Task SearchFiltersOpenPoolsByQueryAndCategory()
    {
        var api = await SignInAsync();
        // A blank query and an empty category both count as no filter, so this lists every open
        // pool; the uppercase LLAMA shows the match ignores case.
        Assert.Equal(4, (await api.GetPoolsAsync("  ", "")).Count);
        Assert.Equal(["p-support-bot"], (await api.GetPoolsAsync("LLAMA")).Select(p => p.Id));
        var rlhf = Assert.Single(await api.GetPoolsAsync(category: "RLHF"));
        // The subtitle includes the pool's run count, so this expectation only holds while no run
        // has been added to that pool.
        Assert.Equal("RLHF training  ·  12 runs  ·  by Alan Turing", rlhf.SubTitle);
    }

    [Fact]
    public async Task ReadingAPoolTellsTheOwnerAndRefusesAnUnknownId()
    {
        var api = await SignInAsync();
        var own = await api.GetPoolAsync("p-support-bot");
        Assert.True(own.IsOwner);
        // The server builds the dataset link from the request's scheme and host, so it equals the
        // fixture's URL plus /files/ and the file name.
        Assert.Equal(server.Url + "/files/support-chats.jsonl", own.DatasetUrl);
        Assert.False((await api.GetPoolAsync("p-code-eval")).IsOwner);

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetPoolAsync("no-such-pool"));
        Assert.Equal(404, ex.StatusCode);
    }

    [Fact]
    public async Task SubmittingAResultCountsARunButNotOnOnesOwnPool()
    {
        var api = await SignInAsync();
        var input = new ContributionInput { Description = "Ran the benchmark on an RTX 4090.", Url = "https://results.example/run-1" };
        // The run count is read before and after instead of being fixed, because the shared server
        // keeps counts that other tests may have raised.
        int before = (await api.GetPoolAsync("p-code-eval")).Runs;
        await api.SubmitContributionAsync("p-code-eval", input);
        Assert.Equal(before + 1, (await api.GetPoolAsync("p-code-eval")).Runs);

        // The same input is refused with 400 on a pool that the signed-in account owns.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.SubmitContributionAsync("p-support-bot", input));
        Assert.Equal(400, ex.StatusCode);
    }

    [Fact]
    public async Task LoggingOutEndsTheSession()
    {
        var api = await SignInAsync();
        await api.LogoutAsync();
        Assert.Null(api.CurrentUser);
        // Logout drops the session on the server as well, so asking for the account afterwards
        // gets 401.
        var ex = await Assert.ThrowsAsync<ApiException>(api.GetMeAsync);
        Assert.Equal(401, ex.StatusCode);
    }

    [Fact]
    public async Task DownloadingPoolDataSavesTheSameBytesWithinTheCap()
    {
        var api = await SignInAsync();
        var url = (await api.GetPoolAsync("p-support-bot")).DatasetUrl!;
        var dest = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            var progress = new Recorder();
            await ApiClient.DownloadFileAsync(url, dest, progress, CancellationToken.None);
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "files", "support-chats.jsonl")),
                File.ReadAllBytes(dest));
            // The last reported progress value is expected to be 1, the whole file.
            Assert.Equal(1, progress.Values[^1]);

            // A 10-byte cap is below the file's size, so the download must be refused; the finally
            // block deletes the destination either way.
            var ex = await Assert.ThrowsAsync<ApiException>(() =>
                ApiClient.DownloadFileAsync(url, dest, null, CancellationToken.None, maxBytes: 10));
            Assert.Equal("That download is larger than expected.", ex.Message);
        }
        finally
        {
            File.Delete(dest);
        }
    }

    [Fact]
    public async Task UpdateCheckOffersANewerVersionThatCanInstallItself()
    {
        // The fixture's server reports version 1.1.0 from its configuration together with a
        // SHA-256, and both hash and size must match the installer in files/ byte for byte.
        var info = await Updater.CheckAsync(server.Url);
        Assert.NotNull(info);
        Assert.Equal("1.1.0", info.Version);
        Assert.True(info.CanAutoInstall);
        var installer = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "files", "BountyTrainerSetup.exe"));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(installer)), info.Sha256);
        Assert.Equal(installer.Length, info.Size);
    }

    /// <summary>Keeps every reported value, in order, as it is reported.</summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }
}
