/*
 * Wraps the server's HTTP API for the desktop client. One HttpClient with a shared cookie
 * container carries the session from sign-in through later pool and contribution calls. Sign-in
 * starts with LoginAsync; when the server asks for a second factor, CompleteSecurityKeyAsync
 * fetches assertion options, runs the blocking WebAuthn call on an STA thread and posts the result
 * for verification. GetMeAsync then confirms the session and fills CurrentUser. Every server call
 * except LogoutAsync passes its response through ThrowIfError, which turns a non-success status
 * into ApiException. DownloadFileAsync is separate: it uses its own HttpClient with no cookies to
 * stream an external file to disk, with an optional size cap.
 */
using System;
using System.Buffers.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BountyTrainer.Client;

/// <summary>
/// User is null when TwoFactorRequired is true; otherwise it holds the account fetched by
/// GetMeAsync.
/// </summary>
public sealed record LoginOutcome(bool TwoFactorRequired, UserAccount? User);

/// <summary>
/// StatusCode carries the HTTP status of a failed server call, 500 for an unreadable body, or 0 for
/// failures raised locally, such as missing WebAuthn support or an oversized download.
/// </summary>
public sealed class ApiException : Exception
{
    public int StatusCode { get; }
    public ApiException(int statusCode, string message) : base(message) => StatusCode = statusCode;
}

/// <summary>
/// Talks to the BountyTrainer server. Holds the session cookie for the lifetime of the
/// instance.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Shared by every JSON read and write here: camelCase property names on output,
    /// case-insensitive matching on input.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _http;
    /// <summary>
    /// Kept alongside the handler so CompleteSecurityKeyAsync can look for the session cookie and
    /// AbsorbCookies can add to it.
    /// </summary>
    private readonly CookieContainer _cookies;

    public string BaseUrl { get; }
    public UserAccount? CurrentUser { get; private set; }

    public ApiClient(string baseUrl)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _cookies = new CookieContainer();
        var handler = new HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true,
            AllowAutoRedirect = true
        };
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(BaseUrl),
            Timeout = TimeSpan.FromSeconds(100)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BountyTrainerDesktop/1.0");
    }

    /// <summary>Starts a sign-in. The result is either complete or needs a security-key tap.</summary>
    public async Task<LoginOutcome> LoginAsync(string email, string password)
    {
        // Under the camelCase policy the anonymous object is sent as an object with email and
        // password properties.
        var res = await _http.PostAsJsonAsync("/api/auth/login", new { email, password }, Json);
        await ThrowIfError(res);

        var body = await res.Content.ReadAsStringAsync();
        // A blank success body is parsed as an empty object, so it counts as a completed sign-in
        // with no second factor.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        // Only a literal JSON true starts the second step; false, a string or a missing property
        // fall through to GetMeAsync.
        if (doc.RootElement.TryGetProperty("twoFactorRequired", out var tf) && tf.ValueKind == JsonValueKind.True)
        {
            return new LoginOutcome(true, null);
        }

        // GetMeAsync already sets CurrentUser; this assignment stores the same account again.
        CurrentUser = await GetMeAsync();
        return new LoginOutcome(false, CurrentUser);
    }

    /// <summary>
    /// Completes sign-in using a security key via Windows WebAuthn.
    /// </summary>
    public async Task<UserAccount> CompleteSecurityKeyAsync(nint ownerWindow)
    {
        if (!WebAuthn.IsAvailable())
        {
            throw new ApiException(0, "This version of Windows has no security-key support.");
        }

        // 1) Get a WebAuthn request-options object from the server.
        var optRes = await _http.PostAsync("/api/2fa/authenticate/options", null);
        await ThrowIfError(optRes);

        string body = await optRes.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // A missing challenge property throws from GetProperty instead; only a JSON null value
        // reaches this ApiException.
        string challenge = root.GetProperty("challenge").GetString()
            ?? throw new ApiException(500, "Server did not return a challenge.");
        // The RP ID asserted by the authenticator — prefer the server's, fall back to our host.
        string rpId = root.TryGetProperty("rpId", out var rpIdEl) && rpIdEl.ValueKind == JsonValueKind.String
            ? rpIdEl.GetString()!
            : new Uri(BaseUrl).Host;
        // Optional fields fall back when absent or of the wrong JSON kind: userVerification to
        // "preferred", timeout to 60000 ms.
        string uv = root.TryGetProperty("userVerification", out var uvEl) && uvEl.ValueKind == JsonValueKind.String
            ? uvEl.GetString()!
            : "preferred";
        // GetInt32 throws for a number that is not a whole Int32, such as 1.5.
        int timeoutMs = root.TryGetProperty("timeout", out var timeoutEl) && timeoutEl.ValueKind == JsonValueKind.Number
            ? timeoutEl.GetInt32()
            : 60000;

        // The keys the account is enrolled with.
        var allow = new List<byte[]>();
        // Entries without a string id are skipped, and each id is base64url text decoded to raw
        // credential bytes. If the server sends no list, an empty one is passed on.
        if (root.TryGetProperty("allowCredentials", out var allowEl) && allowEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in allowEl.EnumerateArray())
            {
                if (item.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                {
                    allow.Add(Base64Url.DecodeFromChars(idEl.GetString()!));
                }
            }
        }

        // 2) Launch Windows WebAuthn which hands off to the keys.
        var assertion = await RunOnStaThread(() =>
            WebAuthn.GetAssertion(ownerWindow, rpId, BaseUrl, challenge, allow, uv, timeoutMs));

        // 3) Verify at the server — this is what establishes the login session.
        var verifyRes = await _http.PostAsJsonAsync("/api/2fa/authenticate/verify", new { attestationResponse = assertion }, Json);
        // A failed verification throws here, before any cookies are copied.
        await ThrowIfError(verifyRes);
        // Copies the verify response's Set-Cookie headers into the container by hand, against
        // BaseUrl.
        AbsorbCookies(verifyRes);

        // A 401 here means the verified key did not yield a usable session; other failures
        // propagate unchanged.
        try
        {
            CurrentUser = await GetMeAsync();
        }
        catch (ApiException ex) when (ex.StatusCode == 401)
        {
            // Distinguish a session the server rejected from one it never set.
            bool savedSession = _cookies.GetCookies(new Uri(BaseUrl)).Cast<Cookie>()
                .Any(c => c.Name == "bt_session");
            // The message depends on whether a cookie named bt_session is stored for BaseUrl.
            throw new ApiException(401, savedSession
                ? "Your security key was verified, but the session was rejected. Please try again."
                : "Your security key was verified, but the server returned no session. Please try again.");
        }
        // GetMeAsync either throws or sets CurrentUser to a non-null account, so the
        // null-forgiving operator holds.
        return CurrentUser!;
    }

    /// <summary>Copies any Set-Cookie value from a response into the cookie container.</summary>
    private void AbsorbCookies(HttpResponseMessage res)
    {
        if (!res.Headers.TryGetValues("Set-Cookie", out var setCookies)) return;
        var uri = new Uri(BaseUrl);
        foreach (var header in setCookies)
        {
            // Each header is applied on its own, and a malformed one is swallowed so the remaining
            // headers still apply.
            try { _cookies.SetCookies(uri, header); } catch { /* ignore a malformed header */ }
        }
    }

    /// <summary>
    /// Both sign-in paths call this to confirm the session; a JSON null body becomes ApiException
    /// 500.
    /// </summary>
    public async Task<UserAccount> GetMeAsync()
    {
        var res = await _http.GetAsync("/api/auth/me");
        await ThrowIfError(res);
        var user = await res.Content.ReadFromJsonAsync<UserAccount>(Json) ?? throw new ApiException(500, "Could not read account.");
        CurrentUser = user;
        return user;
    }

    /// <summary>
    /// The logout status is not checked. Network failures and error responses both still clear
    /// CurrentUser; the cookie container is not emptied.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            await _http.PostAsync("/api/auth/logout", null);
        }
        catch
        {
            // Best effort — clear local state regardless.
        }
        CurrentUser = null;
    }

    /// <summary>Runs a blocking WebAuthn call on a dedicated STA thread.</summary>
    private static Task<T> RunOnStaThread<T>(Func<T> func)
    {
        // The task completes from the worker thread with func's result or its exception, so
        // awaiting it rethrows a WebAuthn failure. IsBackground keeps the thread from holding the
        // process open.
        var tcs = new TaskCompletionSource<T>();
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        { IsBackground = true };
        // Apartment state has to be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// The pool marketplace, optionally filtered by a search query and a category.
    /// </summary>
    public async Task<List<PoolSummary>> GetPoolsAsync(string? query = null, string? category = null)
    {
        // Only non-blank filters are added, each escaped. For example, query "a b" with category
        // "ml" gives /api/client/pools?query=a%20b&category=ml.
        var qs = new List<string>();
        if (!string.IsNullOrWhiteSpace(query)) qs.Add("query=" + Uri.EscapeDataString(query));
        if (!string.IsNullOrWhiteSpace(category)) qs.Add("category=" + Uri.EscapeDataString(category));
        var url = "/api/client/pools" + (qs.Count > 0 ? "?" + string.Join("&", qs) : "");
        var res = await _http.GetAsync(url);
        await ThrowIfError(res);
        // A JSON null body yields an empty list rather than an error.
        return await res.Content.ReadFromJsonAsync<List<PoolSummary>>(Json) ?? new List<PoolSummary>();
    }

    public async Task<PoolDetail> GetPoolAsync(string id)
    {
        var res = await _http.GetAsync("/api/client/pools/" + Uri.EscapeDataString(id));
        await ThrowIfError(res);
        return await res.Content.ReadFromJsonAsync<PoolDetail>(Json) ?? throw new ApiException(500, "Could not read pool.");
    }

    public async Task SubmitContributionAsync(string bountyId, ContributionInput input)
    {
        var res = await _http.PostAsJsonAsync("/api/bounties/" + Uri.EscapeDataString(bountyId) + "/contributions", input, Json);
        await ThrowIfError(res);
    }

    /// <summary>
    /// Downloads a file from an external URL to <paramref name="destPath"/>, reporting progress
    /// as a fraction. <paramref name="maxBytes"/>, when positive, caps the accepted size.
    /// </summary>
    public static async Task DownloadFileAsync(string url, string destPath,
        IProgress<double>? progress, CancellationToken ct, long maxBytes = 0)
    {
        // A separate client, so neither the session cookie nor BaseAddress apply; the infinite
        // timeout leaves cancellation to ct.
        using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BountyTrainerDesktop/1.0");

        // ResponseHeadersRead returns once headers arrive, so the length check below runs before
        // any body bytes are read.
        using var res = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
            throw new ApiException((int)res.StatusCode, $"Download failed (HTTP {(int)res.StatusCode}).");

        // -1 marks an unknown length; in that case the only progress report is the final 1.
        long total = res.Content.Headers.ContentLength ?? -1;
        // A positive cap rejects an oversized advertised length before the file is created, e.g.
        // maxBytes 1000 against Content-Length 1500.
        if (maxBytes > 0 && total > maxBytes)
            throw new ApiException(0, "That download is larger than expected.");

        await using var input = await res.Content.ReadAsStreamAsync(ct);
        // File.Create overwrites any existing file at destPath.
        await using var output = File.Create(destPath);
        var buffer = new byte[81920];
        long readSoFar = 0;
        int n;
        while ((n = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
            readSoFar += n;
            // Catches a server that keeps streaming (chunked encoding, no Content-Length)
            // past the advertised/expected size.
            if (maxBytes > 0 && readSoFar > maxBytes)
                throw new ApiException(0, "That download is larger than expected.");
            // Fraction of the advertised length, e.g. 40960 of 81920 bytes reports 0.5.
            if (total > 0) progress?.Report((double)readSoFar / total);
        }
        progress?.Report(1);
    }

    private static async Task ThrowIfError(HttpResponseMessage res)
    {
        if (res.IsSuccessStatusCode) return;
        // The default message carries the status, e.g. "Request failed (HTTP 404)."; a JSON body
        // with a string error property replaces it, and an unparsable body keeps the default.
        string message = $"Request failed (HTTP {(int)res.StatusCode}).";
        try
        {
            var body = await res.Content.ReadAsStringAsync();
            if (!string.IsNullOrWhiteSpace(body))
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                {
                    message = err.GetString() ?? message;
                }
            }
        }
        catch
        {
            // ignore parse errors and use the default message
        }
        throw new ApiException((int)res.StatusCode, message);
    }
}
