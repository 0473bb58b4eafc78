// Stand-in for the BountyTrainer server, which can't be had here. It answers only the routes that
// the desktop client calls (src/ApiClient.cs, src/Updater.cs), keeps its state in memory, seeded
// from data/seed.json, and serves the pools' data and a placeholder installer from files/.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace BountyTrainer.Stubs;

public static class BountyServer
{
    private const string SessionCookie = "bt_session";
    private const string PendingCookie = "bt_pending";

    /// <summary>The server, configured from appsettings.json and <paramref name="args"/> (--urls, --Update:Version=…).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        var app = builder.Build();

        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "seed.json")),
            JsonSerializerOptions.Web)!;
        var files = Path.Combine(AppContext.BaseDirectory, "files");
        var sessions = new Dictionary<string, Account>();
        var pending = new Dictionary<string, PendingSignIn>();
        var contributions = new List<(string PoolId, string AccountId, ContributionInput Input)>();
        var state = new object();

        Account? SignedIn(HttpContext ctx)
        {
            lock (state)
                return ctx.Request.Cookies[SessionCookie] is { } token && sessions.TryGetValue(token, out var a) ? a : null;
        }

        PendingSignIn? Pending(HttpContext ctx)
        {
            lock (state)
                return ctx.Request.Cookies[PendingCookie] is { } token && pending.TryGetValue(token, out var p) ? p : null;
        }

        void StartSession(HttpContext ctx, Account account)
        {
            var token = NewToken();
            lock (state) sessions[token] = account;
            ctx.Response.Cookies.Append(SessionCookie, token, new CookieOptions { HttpOnly = true, Path = "/" });
        }

        string Absolute(HttpRequest req, string path) => $"{req.Scheme}://{req.Host}{path}";

        app.MapPost("/api/auth/login", (LoginInput input, HttpContext ctx) =>
        {
            var account = seed.Accounts.FirstOrDefault(a =>
                string.Equals(a.Email, input.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (account is null || account.Password != input.Password)
                return Error(401, "The email or password is wrong.");

            if (account.SecurityKeys.Count > 0)
            {
                var token = NewToken();
                lock (state) pending[token] = new PendingSignIn(account);
                ctx.Response.Cookies.Append(PendingCookie, token, new CookieOptions { HttpOnly = true, Path = "/" });
                return Results.Json(new { twoFactorRequired = true });
            }
            StartSession(ctx, account);
            return Results.Json(new { twoFactorRequired = false });
        });

        app.MapGet("/api/auth/me", (HttpContext ctx) => SignedIn(ctx) is { } a
            ? Results.Json(new { a.Id, a.Name, a.Email, a.Role, a.Bio, a.Hardware, a.WalletBalance, a.TotalEarned })
            : NotSignedIn());

        app.MapPost("/api/auth/logout", (HttpContext ctx) =>
        {
            if (ctx.Request.Cookies[SessionCookie] is { } token)
                lock (state) sessions.Remove(token);
            ctx.Response.Cookies.Delete(SessionCookie);
            return Results.Ok();
        });

        app.MapPost("/api/2fa/authenticate/options", (HttpContext ctx) =>
        {
            if (Pending(ctx) is not { } signIn) return Error(401, "Sign in with your password first.");
            var challenge = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            lock (state) signIn.Challenge = challenge;
            return Results.Json(new
            {
                challenge,
                rpId = ctx.Request.Host.Host,
                allowCredentials = signIn.Account.SecurityKeys.Select(id => new { id, type = "public-key" }),
                userVerification = "preferred",
                timeout = 60000
            });
        });

        app.MapPost("/api/2fa/authenticate/verify", (VerifyInput input, HttpContext ctx) =>
        {
            if (Pending(ctx) is not { } signIn) return Error(401, "Sign in with your password first.");
            var assertion = input.AttestationResponse;
            string? type, challenge;
            try
            {
                using var clientData = JsonDocument.Parse(Base64Url.DecodeFromChars(assertion?.Response?.ClientDataJSON ?? ""));
                type = clientData.RootElement.GetProperty("type").GetString();
                challenge = clientData.RootElement.GetProperty("challenge").GetString();
            }
            catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                return Error(400, "The security key's answer could not be read.");
            }
            lock (state)
            {
                if (type != "webauthn.get" || signIn.Challenge is null || challenge != signIn.Challenge)
                    return Error(400, "The security key answered a different request.");
                if (assertion!.Id is not { } id || !signIn.Account.SecurityKeys.Contains(id))
                    return Error(400, "That security key is not registered to this account.");
                // No real key exists here, so the stand-in accepts the signature instead of checking
                // it against the key's public key.
                pending.Remove(ctx.Request.Cookies[PendingCookie]!);
            }
            ctx.Response.Cookies.Delete(PendingCookie);
            StartSession(ctx, signIn.Account);
            return Results.Json(new { verified = true });
        });

        app.MapGet("/api/client/pools", (string? query, string? category, HttpContext ctx) =>
        {
            if (SignedIn(ctx) is null) return NotSignedIn();
            bool Matches(string? text) =>
                text is not null && text.Contains(query!.Trim(), StringComparison.OrdinalIgnoreCase);
            lock (state)
                return Results.Json(seed.Pools
                    .Where(p => p.Status == "OPEN")
                    .Where(p => string.IsNullOrWhiteSpace(query) || Matches(p.Title) || Matches(p.Description) || Matches(p.ModelName))
                    .Where(p => string.IsNullOrWhiteSpace(category) || p.Category == category)
                    .Select(p => new
                    {
                        p.Id, p.Title, p.ModelName, p.Category, p.RewardPool, p.FundingTarget, p.Deadline,
                        HasDataset = p.Dataset is not null,
                        OwnerName = Owner(p).Name,
                        p.Runs
                    }).ToList());
        });

        app.MapGet("/api/client/pools/{id}", (string id, HttpContext ctx) =>
        {
            if (SignedIn(ctx) is not { } account) return NotSignedIn();
            if (seed.Pools.FirstOrDefault(p => p.Id == id) is not { } p) return Error(404, "That pool does not exist.");
            lock (state)
                return Results.Json(new
                {
                    p.Id, p.Title, p.Description, p.Requirements, p.ModelName, p.Category, p.Status,
                    p.RewardPool, p.FundingTarget, p.Deadline,
                    DatasetUrl = p.Dataset is null ? null : Absolute(ctx.Request, "/files/" + p.Dataset),
                    p.TrainingConfig,
                    OwnerName = Owner(p).Name,
                    p.Runs,
                    IsOwner = p.OwnerId == account.Id,
                    p.Coordinated
                });
        });

        app.MapPost("/api/bounties/{id}/contributions", (string id, ContributionInput input, HttpContext ctx) =>
        {
            if (SignedIn(ctx) is not { } account) return NotSignedIn();
            if (seed.Pools.FirstOrDefault(p => p.Id == id) is not { } pool) return Error(404, "That pool does not exist.");
            if (pool.OwnerId == account.Id) return Error(400, "You can't submit a run to your own pool.");
            if (pool.Coordinated) return Error(400, "This pool pays per work unit: claim a unit on the pool's page.");
            if ((input.Description?.Trim().Length ?? 0) < 10) return Error(400, "Describe your run in at least 10 characters.");
            if (string.IsNullOrWhiteSpace(input.Url) && string.IsNullOrWhiteSpace(input.Content))
                return Error(400, "Add a link to your result or paste it inline.");
            lock (state)
            {
                contributions.Add((pool.Id, account.Id, input));
                pool.Runs++;
            }
            return Results.Json(new { accepted = true }, statusCode: StatusCodes.Status201Created);
        });

        app.MapGet("/downloads/latest.json", (HttpRequest req, IConfiguration config) =>
        {
            var update = config.GetSection("Update");
            var installer = update["Installer"]!;
            var bytes = File.ReadAllBytes(Path.Combine(files, installer));
            return Results.Json(new
            {
                version = update["Version"],
                url = Absolute(req, "/files/" + installer),
                sha256 = update.GetValue<bool>("Sha256") ? Convert.ToHexStringLower(SHA256.HashData(bytes)) : null,
                size = bytes.LongLength,
                notes = update["Notes"]
            });
        });

        app.MapGet("/files/{name}", (string name) =>
        {
            var path = Path.Combine(files, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Error(404, "No such file.");
        });

        Account Owner(Pool p) => seed.Accounts.First(a => a.Id == p.OwnerId);

        return app;
    }

    private static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>Errors carry the text that the client shows: {"error": "..."}.</summary>
    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static IResult NotSignedIn() => Error(401, "Please sign in.");
}

public sealed record LoginInput(string? Email, string? Password);

public sealed record VerifyInput(AssertionInput? AttestationResponse);

public sealed record AssertionInput(string? Id, AssertionResponseInput? Response);

public sealed record AssertionResponseInput(string? ClientDataJSON);

public sealed record ContributionInput(string? Description, string? Url, string? Content, string? GpuType, int? ComputeMinutes);

/// <summary>A password sign-in that still waits for its security key.</summary>
public sealed class PendingSignIn(Account account)
{
    public Account Account { get; } = account;
    public string? Challenge { get; set; }
}

public sealed class Seed
{
    public List<Account> Accounts { get; set; } = [];
    public List<Pool> Pools { get; set; } = [];
}

public sealed class Account
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Role { get; set; }
    public string? Bio { get; set; }
    public string? Hardware { get; set; }
    public int WalletBalance { get; set; }
    public int TotalEarned { get; set; }
    /// <summary>Credential ids (base64url) of the account's enrolled security keys.</summary>
    public List<string> SecurityKeys { get; set; } = [];
}

public sealed class Pool
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string Description { get; set; } = "";
    public string Requirements { get; set; } = "";
    public string? ModelName { get; set; }
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    public int RewardPool { get; set; }
    public int FundingTarget { get; set; }
    public DateTime? Deadline { get; set; }
    /// <summary>The data file's name in files/, or null for a pool without data.</summary>
    public string? Dataset { get; set; }
    public string? TrainingConfig { get; set; }
    public int Runs { get; set; }
    public bool Coordinated { get; set; }
}
