/*
 * Wraps each account, product, support and package endpoint of the remote API in one async method
 * on top of an injected HttpClient. Every call follows the same path: send the request, pass the
 * response to EnsureOkAsync, which turns any non-success status into an ApiException carrying the
 * status code and body, then deserialize the JSON reply. A few methods differ: 204 or 404 becomes
 * null, the raw text is returned, or the body is streamed to a file. Package downloads first ask
 * the API for a signed URL and then fetch it through a separate HttpClient with no API settings.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.Shared.Dtos;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>
/// Thin wrapper around the SELTAVEX account API.
/// </summary>
public sealed class ApiClient : IApiClient
{
    /// <summary>
    /// Used for every API call. Its paths are relative, so they resolve against the base address
    /// this client was configured with before it reached the constructor.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Used only for the signed package URL in DownloadPackageAsync, so that request never goes
    /// through the API client's configuration.
    /// </summary>
    private readonly HttpClient _downloads;
    /// <summary>
    /// Static, so every instance built without its own download client shares one HttpClient that
    /// has no base address and no default headers.
    /// </summary>
    private static readonly HttpClient SharedDownloadClient = new();

    /// <summary>
    /// The API client is required. The download client is optional and falls back to the shared
    /// static instance when null.
    /// </summary>
    public ApiClient(HttpClient http, HttpClient? downloadClient = null)
    {
        _http = http;
        // Signed URL endpoints must not receive the API base address
        // or Authorization header.
        _downloads = downloadClient ?? SharedDownloadClient;
    }

    /// <summary>Funding promo banner; null when the API returns no content.</summary>
    public async Task<FundingPromoDto?> GetFundingPromoAsync(CancellationToken ct = default)
    {
        // The 204 check must come before EnsureSuccessStatusCode. Other failures here raise
        // HttpRequestException from that call rather than ApiException, so callers catching only
        // ApiException will not see them.
        using var response = await _http.GetAsync("/api/v1/funding-promo", ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            return null;

        response.EnsureSuccessStatusCode();
        // ReadFromJsonAsync uses the web JSON defaults, so property names match camelCase fields
        // without regard to case.
        return await response.Content.ReadFromJsonAsync<FundingPromoDto>(ct);
    }

    public async Task<LoginResponse> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/auth/login", new LoginRequest(email, password), ct);
        await EnsureOkAsync(resp, ct);
        // Most methods below repeat these three steps: send, then EnsureOkAsync, then deserialize
        // the body into the named response type.
        return (await resp.Content.ReadFromJsonAsync<LoginResponse>(ct))!;
    }

    public async Task<RefreshResponse> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/auth/refresh", new RefreshRequest(refreshToken), ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<RefreshResponse>(ct))!;
    }

    public async Task<MagicLinkStartResponse> StartMagicLinkAsync(string email, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/auth/magic/start", new MagicLinkStartRequest(email), ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<MagicLinkStartResponse>(ct))!;
    }

    public async Task<MagicLinkPollResponse> PollMagicLinkAsync(string sessionId, CancellationToken ct = default)
    {
        // The session id is percent-escaped so characters such as & or = cannot break the query
        // string. For example, "a&b" is sent as "a%26b".
        var resp = await _http.GetAsync($"/api/v1/auth/magic/poll?sessionId={Uri.EscapeDataString(sessionId)}", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<MagicLinkPollResponse>(ct))!;
    }

    public async Task RequestPasswordResetAsync(string email, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/auth/password/forgot", new PasswordResetRequest(email), ct);
        await EnsureOkAsync(resp, ct);
    }

    public async Task RequestPasswordChangeLinkAsync(CancellationToken ct = default)
    {
        // new { } serializes to "{}", so the POST carries an empty JSON object rather than no body
        // at all.
        var resp = await _http.PostAsJsonAsync("/api/v1/auth/password/change-link", new { }, ct);
        await EnsureOkAsync(resp, ct);
    }

    public async Task<WhopOAuthStartResponse> StartWhopOAuthAsync(CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/auth/whop/start", new { }, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<WhopOAuthStartResponse>(ct))!;
    }

    public async Task<WhopOAuthPollResponse> PollWhopOAuthAsync(string sessionId, CancellationToken ct = default)
    {
        var resp = await _http.GetAsync($"/api/v1/auth/whop/poll?sessionId={Uri.EscapeDataString(sessionId)}", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<WhopOAuthPollResponse>(ct))!;
    }

    public async Task SetPasswordAsync(string password, CancellationToken ct = default)
    {
        // The second constructor argument is always null from this method; only the new password
        // is supplied.
        var resp = await _http.PostAsJsonAsync("/api/v1/auth/password", new SetPasswordRequest(password, null), ct);
        await EnsureOkAsync(resp, ct);
    }

    public async Task<MeResponse> GetMeAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/me/", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<MeResponse>(ct))!;
    }

    public async Task<MachineRegisterResponse> RegisterMachineAsync(MachineRegisterRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/machine/register", req, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<MachineRegisterResponse>(ct))!;
    }

    public async Task<MachineListResponse> GetMachinesAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/me/machines", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<MachineListResponse>(ct))!;
    }

    public async Task<SecondMachineRequestListResponse> GetSecondMachineRequestsAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/me/second-machine-requests", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<SecondMachineRequestListResponse>(ct))!;
    }

    public async Task<SecondMachineRequestCreateResponse> CreateSecondMachineRequestAsync(
        SecondMachineRequestCreateRequest req,
        CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/me/second-machine-requests", req, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<SecondMachineRequestCreateResponse>(ct))!;
    }

    public async Task<MachineActionResponse> ReleaseMachineAsync(MachineReleaseRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/me/release-machine", req, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<MachineActionResponse>(ct))!;
    }

    public async Task<MachineActionResponse> ResetMachinesAsync(MachineResetRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/me/reset-machines", req, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<MachineActionResponse>(ct))!;
    }

    public async Task<TradingViewMeResponse> GetTradingViewAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/me/tradingview", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<TradingViewMeResponse>(ct))!;
    }

    public async Task<TradingViewMeResponse> SaveTradingViewUsernameAsync(string username, CancellationToken ct = default)
    {
        var resp = await _http.PutAsJsonAsync("/api/v1/me/tradingview/username",
            new TradingViewUsernameUpdateRequest(username), ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<TradingViewMeResponse>(ct))!;
    }

    public async Task<TradingViewMeResponse> RemoveTradingViewUsernameAsync(CancellationToken ct = default)
    {
        var resp = await _http.DeleteAsync("/api/v1/me/tradingview/username", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<TradingViewMeResponse>(ct))!;
    }

    public async Task<TradingViewMeResponse> ResyncTradingViewAsync(CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/me/tradingview/resync", new { }, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<TradingViewMeResponse>(ct))!;
    }

    public async Task<DiscordAccessMeResponse> GetDiscordAccessAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/me/discord-access", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<DiscordAccessMeResponse>(ct))!;
    }

    public async Task<DiscordAccessMeResponse> ClaimDiscordAccessAsync(string discordUsername, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/me/discord-access/claim",
            new DiscordAccessClaimRequest(discordUsername), ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<DiscordAccessMeResponse>(ct))!;
    }

    public async Task<DiscordAccessMeResponse> SyncDiscordAccessAsync(CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/me/discord-access/sync", new { }, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<DiscordAccessMeResponse>(ct))!;
    }

    public async Task<DiscordLinkStatusDto> GetDiscordLinkAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/discord/link/me", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<DiscordLinkStatusDto>(ct))!;
    }

    public async Task<DiscordLinkAuthorizationDto> StartDiscordLinkAsync(CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/discord/link/start", new { }, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<DiscordLinkAuthorizationDto>(ct))!;
    }

    public async Task UnlinkDiscordAsync(CancellationToken ct = default)
    {
        var resp = await _http.DeleteAsync("/api/v1/discord/link", ct);
        await EnsureOkAsync(resp, ct);
    }

    public async Task<TelegramAlertsStatusDto> GetTelegramAlertsStatusAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/telegram-alerts/status", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<TelegramAlertsStatusDto>(ct))!;
    }

    public async Task<SupportTicketListResponse> GetSupportTicketsAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/support/tickets", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<SupportTicketListResponse>(ct))!;
    }

    public async Task<SupportTicketDetailResponse> GetSupportTicketAsync(string ticketId, CancellationToken ct = default)
    {
        // Escaping the id keeps it in a single path segment. A "/" inside the id is sent as %2F
        // instead of adding a segment.
        var resp = await _http.GetAsync($"/api/v1/support/tickets/{Uri.EscapeDataString(ticketId)}", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<SupportTicketDetailResponse>(ct))!;
    }

    public async Task<SupportTicketMutationResponse> CreateSupportTicketAsync(SupportTicketCreateRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/support/tickets", req, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<SupportTicketMutationResponse>(ct))!;
    }

    public async Task<SupportTicketMutationResponse> CreateSupportRequestAsync(
        SupportTicketCreateRequest req,
        IReadOnlyList<string> attachmentPaths,
        CancellationToken ct = default)
    {
        // Disposing the multipart content at method end also disposes each part added to it,
        // including the file streams opened in the loop.
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(req.Subject), "subject");
        content.Add(new StringContent(req.Message), "message");

        // Blank paths are dropped first, then duplicates that differ only by case. For example,
        // ["a.log", "A.LOG", " "] leaves just "a.log".
        foreach (var attachmentPath in attachmentPaths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var fileName = Path.GetFileName(attachmentPath);
            // Paths with no file name, or that do not exist at call time, are skipped silently
            // rather than failing the whole request.
            if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(attachmentPath))
                continue;

            // The share flags let the file be read even while another process still has it open
            // for writing or deletion, such as a log being appended to.
            var stream = new FileStream(attachmentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var fileContent = new StreamContent(stream);
            // The part's content type is taken from the file extension by GuessContentType.
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(attachmentPath));
            // Every file goes under the same field name "attachments", each with its own file
            // name.
            content.Add(fileContent, "attachments", fileName);
        }

        // Subject, message and files are sent together as one multipart POST instead of JSON.
        var resp = await _http.PostAsync("/api/v1/support/requests", content, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<SupportTicketMutationResponse>(ct))!;
    }

    public async Task<SupportTicketMutationResponse> ReplyToSupportTicketAsync(string ticketId, SupportTicketReplyRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync($"/api/v1/support/tickets/{Uri.EscapeDataString(ticketId)}/reply", req, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<SupportTicketMutationResponse>(ct))!;
    }

    public async Task<string> GetLicenseAsync(string fingerprintHash, CancellationToken ct = default)
    {
        // The license is returned as the raw response text with no JSON parsing. The fingerprint
        // hash is escaped into the query string.
        var resp = await _http.GetAsync($"/api/v1/license/?fingerprint={Uri.EscapeDataString(fingerprintHash)}", ct);
        await EnsureOkAsync(resp, ct);
        return await resp.Content.ReadAsStringAsync(ct);
    }

    public async Task<ProductListResponse> GetProductsAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/products/", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<ProductListResponse>(ct))!;
    }

    public async Task<(AtasCatalogResponse Catalog, string Text)> GetAtasCatalogAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/atas/catalog", ct);
        await EnsureOkAsync(resp, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        // JsonSerializer.Deserialize with no options matches property names case-sensitively,
        // unlike ReadFromJsonAsync. The raw text is returned alongside so the caller keeps the
        // exact payload.
        return (JsonSerializer.Deserialize<AtasCatalogResponse>(text)!, text);
    }

    public async Task RequestBetaAccessAsync(string productId, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync(
            $"/api/v1/products/{Uri.EscapeDataString(productId)}/beta-request",
            new BetaAccessRequestSubmission(null), ct);
        await EnsureOkAsync(resp, ct);
    }

    public async Task<UserGuideDto?> GetUserGuideAsync(string productId, CancellationToken ct = default)
    {
        var resp = await _http.GetAsync($"/api/v1/products/{Uri.EscapeDataString(productId)}/user-guide", ct);
        // A 404 means the product has no guide and yields null. Any other failure still throws
        // ApiException.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        await EnsureOkAsync(resp, ct);
        return await resp.Content.ReadFromJsonAsync<UserGuideDto>(ct);
    }

    public async Task DownloadUserGuidePdfAsync(string productId, string destinationPath, CancellationToken ct = default)
    {
        // ResponseHeadersRead returns once headers arrive, so the PDF is streamed into the file
        // rather than buffered in memory first.
        using var resp = await _http.GetAsync(
            $"/api/v1/products/{Uri.EscapeDataString(productId)}/user-guide/pdf",
            HttpCompletionOption.ResponseHeadersRead,
            ct);
        await EnsureOkAsync(resp, ct);

        // Creates the destination folder, including any missing parents. It does nothing if the
        // folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // File.Create truncates any existing file at this path.
        await using var fs = File.Create(destinationPath);
        await resp.Content.CopyToAsync(fs, ct);
    }

    // --- Announcements --------------------------------------------------

    public async Task<AnnouncementListResponse> GetActiveAnnouncementsAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/api/v1/announcements/active", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<AnnouncementListResponse>(ct))!;
    }

    // --- Launcher self-update -------------------------------------------

    public async Task<LauncherUpdateResponse> GetLauncherUpdateAsync(string currentVersion, CancellationToken ct = default)
    {
        // The version string is escaped into the query; the server's reply decides whether an
        // update is offered.
        var resp = await _http.GetAsync($"/api/v1/launcher/update?currentVersion={Uri.EscapeDataString(currentVersion)}", ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<LauncherUpdateResponse>(ct))!;
    }

    // --- Installation reporting -----------------------------------------

    public async Task<InstallationReportResponse> ReportInstallationAsync(InstallationReportRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/installations/report", req, ct);
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<InstallationReportResponse>(ct))!;
    }

    /// <summary>
    /// Download a signed-URL product package to a local file path.
    /// The package is streamed from the signed URL with no Bearer token.
    /// <para/>
    /// MT5 packages fall back to the legacy download endpoint when the
    /// signed-URL request is rejected; other packages are verified after download.
    /// </summary>
    public async Task DownloadPackageAsync(string productId, string destinationPath, CancellationToken ct = default, string? packageType = null)
    {
        // The success of this request is deliberately not checked yet, because a 400 can still
        // lead to the fallback below.
        using var mintResp = await _http.GetAsync($"/api/v1/packages/{Uri.EscapeDataString(productId)}/download-url", ct);

        // The fallback is taken only when both conditions hold. A 400 for any other package type,
        // or any other failure for this type, reaches EnsureOkAsync and throws.
        if (ManifestValidator.IsMt5Package(packageType) && mintResp.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            // The legacy endpoint is called through the API client and written straight to disk
            // with no hash check.
            using var legacyResp = await _http.GetAsync(
                $"/api/v1/packages/{productId}/download",
                HttpCompletionOption.ResponseHeadersRead,
                ct);
            await EnsureOkAsync(legacyResp, ct);

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            await using var legacyOutput = File.Create(destinationPath);
            await legacyResp.Content.CopyToAsync(legacyOutput, ct);
            return;
        }

        // From here on, any non-success status from the URL request throws ApiException.
        await EnsureOkAsync(mintResp, ct);

        var signed = (await mintResp.Content.ReadFromJsonAsync<DownloadUrlResponse>(ct))!;

        // The running assembly's version is used. If it has none, 0.0.0 is used, so any parseable
        // minimum blocks the install.
        var clientVersion = typeof(ApiClient).Assembly.GetName().Version
            ?? new Version(0, 0, 0);
        if (Version.TryParse(signed.MinLauncherVersion, out var minVersion)
            && clientVersion < minVersion)
        {
            throw new System.IO.IOException(
                $"Update SELTAVEX Control Center to {minVersion} or later before installing this product.");
        }

        // The signed URL is fetched through the separate download client, so none of the API
        // client's settings apply to it.
        using var resp = await _downloads.GetAsync(
            signed.Url,
            HttpCompletionOption.ResponseHeadersRead,
            ct);
        await EnsureOkAsync(resp, ct);

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // The explicit block closes the file before Verify runs, so the full download has been
        // flushed when it is read back.
        await using (var output = File.Create(destinationPath))
        {
            await resp.Content.CopyToAsync(output, ct);
        }

        // Passes the expected hash from the signed-URL reply. The third argument is true only when
        // the destination ends in ".exe", compared case-insensitively.
        PackageDownloadIntegrity.Verify(destinationPath, signed.Sha256, Path.GetExtension(destinationPath).Equals(".exe", StringComparison.OrdinalIgnoreCase));
    }

    // --- Internals ------------------------------------------------------

    private static async Task EnsureOkAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Any 2xx status returns without touching the body, leaving it for the caller to read.
        if (resp.IsSuccessStatusCode) return;
        string body;
        // If the error body cannot be read, the placeholder is used so the status code is still
        // reported.
        try { body = await resp.Content.ReadAsStringAsync(ct); }
        catch { body = "<unreadable>"; }
        // Status and body travel together to the caller through ApiException.
        throw new ApiException((int)resp.StatusCode, body);
    }

    private static string GuessContentType(string path)
    {
        // The extension is lowercased before matching. For example, "Report.PDF" maps to
        // application/pdf, while a missing or unknown extension maps to application/octet-stream.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".csv" => "text/csv",
            ".gif" => "image/gif",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".json" => "application/json",
            ".log" or ".txt" => "text/plain",
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
    }
}

/// <summary>
/// Raised by EnsureOkAsync for non-success responses, so callers can branch on StatusCode and
/// inspect the server's Body.
/// </summary>
public sealed class ApiException : Exception
{
    public int StatusCode { get; }
    public string Body { get; }

    /// <summary>
    /// The message embeds both values. For example, a 403 with body "denied" reads "API returned
    /// 403: denied".
    /// </summary>
    public ApiException(int statusCode, string body)
        : base($"API returned {statusCode}: {body}")
    {
        StatusCode = statusCode;
        Body = body;
    }
}
