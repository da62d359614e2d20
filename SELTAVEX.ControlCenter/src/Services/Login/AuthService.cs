/*
 * Signs the trader in against the account API (password, e-mailed magic link or Whop in the
 * browser), keeps the tokens in the token storage (on disk when "stay signed in", else in memory)
 * and registers this machine after each sign-in. AuthenticatedHttpHandler puts the current access
 * token on every API request and, when the API answers 401, refreshes it once.
 */
using System.Net;
using System.Net.Http.Headers;
using SELTAVEX.Shared.Dtos;

namespace SELTAVEX.ControlCenter.Services.Login;

/// <summary>
/// Sign-in results carry errors as messages instead of throwing. A sign-in only counts once its
/// tokens have been handed to the token storage.
/// </summary>
public sealed class AuthService : IAuthService
{
    private readonly IApiClient _api;
    private readonly ITokenStorage _storage;
    private readonly IMachineFingerprint _fingerprint;

    public AuthService(IApiClient api, ITokenStorage storage, IMachineFingerprint? fingerprint = null)
    {
        _api = api;
        _storage = storage;
        // Without an injected fingerprint a MachineFingerprint is made here, and it supplies the
        // machine id sent with each registration after sign-in.
        _fingerprint = fingerprint ?? new MachineFingerprint();
    }

    /// <summary>
    /// Reads the token storage on every access rather than caching, so tokens saved by
    /// AuthenticatedHttpHandler after a refresh, or cleared by SignOut, show up at once.
    /// </summary>
    public StoredTokens? Current => _storage.Load();

    /// <summary>
    /// Set only by a successful machine registration after sign-in. A failed registration leaves
    /// the previous value in place, and SignOut puts it back to false.
    /// </summary>
    public bool LastMachineLimitWarning { get; private set; }

    /// <summary>
    /// The short overload keeps the trader signed in, so the tokens go to persistent storage.
    /// </summary>
    public Task<SignInResult> SignInAsync(string email, string password) => SignInAsync(email, password, true);

    public async Task<SignInResult> SignInAsync(string email, string password, bool stayLoggedIn)
    {
        try
        {
            // The tokens are saved and the machine registered before success is returned. A
            // registration error is logged inside StoreAsync and does not fail the sign-in.
            await StoreAsync(await _api.LoginAsync(email, password), stayLoggedIn);
            return new SignInResult(true);
        }
        catch (ApiException ex) when (ex.StatusCode == 401)
        {
            // Only a 401 from the login call gets this fixed wording. Network or server errors
            // pass their own message through.
            return new SignInResult(false, "Wrong email or password.");
        }
        catch (Exception ex)
        {
            return new SignInResult(false, ex.Message);
        }
    }

    public async Task<MagicLinkStartResult> StartMagicLinkAsync(string email)
    {
        try
        {
            var r = await _api.StartMagicLinkAsync(email);
            return new MagicLinkStartResult(true, r.SessionId, r.PollIntervalSeconds, r.ExpiresInSeconds);
        }
        catch (Exception ex)
        {
            // On failure the session id is null and both intervals are 0, so callers must check
            // the success flag before they start polling.
            return new MagicLinkStartResult(false, null, 0, 0, ex.Message);
        }
    }

    public Task<MagicLinkPollResult> PollMagicLinkAsync(string sessionId) => PollMagicLinkAsync(sessionId, true);

    public async Task<MagicLinkPollResult> PollMagicLinkAsync(string sessionId, bool stayLoggedIn)
    {
        // The lambda only maps the API's answer to a status string and an optional login.
        // PollAsync does the storing and the status mapping shared with Whop.
        var (status, error) = await PollAsync(async () =>
        {
            var r = await _api.PollMagicLinkAsync(sessionId);
            return (r.Status, r.Login);
        }, stayLoggedIn);
        return new MagicLinkPollResult((MagicLinkPollStatus)status, error);
    }

    public async Task<WhopOAuthStartResult> StartWhopOAuthAsync()
    {
        try
        {
            var r = await _api.StartWhopOAuthAsync();
            return new WhopOAuthStartResult(true, r.SessionId, r.AuthorizationUrl, r.PollIntervalSeconds, r.ExpiresInSeconds);
        }
        catch (Exception ex)
        {
            return new WhopOAuthStartResult(false, null, null, 0, 0, ex.Message);
        }
    }

    public Task<WhopOAuthPollResult> PollWhopOAuthAsync(string sessionId) => PollWhopOAuthAsync(sessionId, true);

    public async Task<WhopOAuthPollResult> PollWhopOAuthAsync(string sessionId, bool stayLoggedIn)
    {
        var (status, error) = await PollAsync(async () =>
        {
            var r = await _api.PollWhopOAuthAsync(sessionId);
            return (r.Status, r.Login);
        }, stayLoggedIn);
        return new WhopOAuthPollResult((WhopOAuthPollStatus)status, error);
    }

    public async Task<SetPasswordResult> SetPasswordAsync(string password)
    {
        try { await _api.SetPasswordAsync(password); return new SetPasswordResult(true); }
        catch (Exception ex) { return new SetPasswordResult(false, ex.Message); }
    }

    public async Task<PasswordResetLinkResult> RequestPasswordResetAsync(string email)
    {
        try
        {
            await _api.RequestPasswordResetAsync(email);
            // This message is the same for any email the API accepts, so the result says nothing
            // about whether the account exists.
            return new PasswordResetLinkResult(true, "If an account exists for that email, a reset link is on its way.");
        }
        catch (Exception ex) { return new PasswordResetLinkResult(false, ex.Message); }
    }

    public async Task<PasswordResetLinkResult> RequestPasswordChangeLinkAsync()
    {
        try
        {
            await _api.RequestPasswordChangeLinkAsync();
            return new PasswordResetLinkResult(true, "Password-change link sent. Check your email.");
        }
        catch (Exception ex) { return new PasswordResetLinkResult(false, ex.Message); }
    }

    public void SignOut()
    {
        // The warning is cleared along with the tokens so that the next account to sign in does
        // not inherit it.
        LastMachineLimitWarning = false;
        _storage.Clear();
    }

    /// <summary>
    /// One poll of a magic-link or Whop session. The statuses of both enums share their order, so
    /// the MagicLinkPollStatus value is cast to the caller's enum.
    /// </summary>
    private async Task<(MagicLinkPollStatus, string?)> PollAsync(Func<Task<(string Status, LoginResponse? Login)>> poll, bool stayLoggedIn)
    {
        try
        {
            var (status, login) = await poll();
            // A login in the answer means sign-in finished, whatever the status string says.
            // Tokens are stored before SignedIn is returned.
            if (login is not null)
            {
                await StoreAsync(login, stayLoggedIn);
                return (MagicLinkPollStatus.SignedIn, null);
            }
            // Matching is exact and case-sensitive. For example, "consumed" maps to Expired, while
            // "revoked" or "Pending" map to Failed with "Sign-in failed: revoked" or "Sign-in
            // failed: Pending".
            return status switch
            {
                "pending" => (MagicLinkPollStatus.Pending, null),
                "expired" or "consumed" => (MagicLinkPollStatus.Expired, "The sign-in link has expired. Request a new one."),
                _ => (MagicLinkPollStatus.Failed, "Sign-in failed: " + status)
            };
        }
        catch (ApiException ex) when (ex.StatusCode is 404 or 410)
        {
            // A 404 or 410 from the poll endpoint means the session is gone, so it reads as
            // Expired just like an expired status.
            return (MagicLinkPollStatus.Expired, "The sign-in link has expired. Request a new one.");
        }
        catch (Exception ex)
        {
            return (MagicLinkPollStatus.Failed, ex.Message);
        }
    }

    private async Task StoreAsync(LoginResponse login, bool stayLoggedIn)
    {
        var tokens = new StoredTokens(login.AccessToken, login.RefreshToken, login.AccessTokenExpiresAt, login.Email);
        // Stay signed in chooses disk storage; otherwise the tokens live only in memory. Either
        // way the storage holds them before registration runs.
        if (stayLoggedIn) _storage.SavePersistent(tokens);
        else _storage.SaveSessionOnly(tokens);
        try
        {
            // The machine is registered with its fingerprint and the Windows version string after
            // every sign-in path: password, magic link and Whop.
            var machine = await _api.RegisterMachineAsync(new MachineRegisterRequest(_fingerprint.Compute(), Environment.OSVersion.VersionString));
            LastMachineLimitWarning = machine.MachineLimitWarning;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Machine registration after sign-in failed");
        }
    }
}

/// <summary>
/// Adds the stored access token to each request. A 401 outside /auth/ refreshes the tokens once
/// and sends the request again; a refresh that fails clears the expired session.
/// </summary>
public sealed class AuthenticatedHttpHandler(ITokenStorage storage, Func<IApiClient> api) : DelegatingHandler(new HttpClientHandler())
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Buffering the body lets the same content be sent again on the retry after a refresh.
        if (request.Content is not null) await request.Content.LoadIntoBufferAsync(ct);
        // The tokens read here are used both for the refresh and for the ClearIfCurrent comparison
        // if the refresh fails.
        var tokens = storage.Load();
        if (tokens is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        var response = await base.SendAsync(request, ct);
        // These pass back unchanged: any answer other than 401, any request sent without tokens,
        // and any 401 from a path under /api/v1/auth/. So a wrong-password login is returned as is
        // instead of starting a refresh.
        if (response.StatusCode != HttpStatusCode.Unauthorized || tokens is null ||
            request.RequestUri?.AbsolutePath.StartsWith("/api/v1/auth/", StringComparison.Ordinal) == true)
            return response;

        RefreshResponse refreshed;
        // api is a factory called at refresh time. Only an ApiException is caught here; any other
        // exception propagates to the caller.
        try { refreshed = await api().RefreshAsync(tokens.RefreshToken, ct); }
        catch (ApiException)
        {
            // The session is cleared only if the storage still holds these same tokens. The caller
            // then receives the original 401.
            storage.ClearIfCurrent(tokens);
            return response;
        }
        // The stored email is kept and only the three token fields are replaced.
        storage.Save(tokens with { AccessToken = refreshed.AccessToken, RefreshToken = refreshed.RefreshToken, AccessTokenExpiresAt = refreshed.AccessTokenExpiresAt });
        // A fresh message is built for the retry. It reuses the buffered content and copied
        // headers, and its Authorization is replaced with the new access token.
        var retry = new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content };
        foreach (var header in request.Headers) retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
        retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshed.AccessToken);
        // The first 401 is disposed before the single retry. Whatever the retry answers, including
        // another 401, is returned as is.
        response.Dispose();
        return await base.SendAsync(retry, ct);
    }
}
