/*
 * STAND-IN, not the vendor's service: a small ASP.NET Core replacement for the SELTAVEX account API
 * that the Control Center's ApiClient calls (paths under /api/v1), so the app can run and be tested
 * where the real API can't be had. It keeps accounts, products, machines, Discord, Telegram and
 * TradingView state and support tickets in memory, loaded from data/stub-data.json, and builds each
 * product's package zip at start from the files under packages/, serving it with its real SHA-256.
 * The licence endpoint stands in for a licence server and always refuses. GEX feed sessions are
 * issued to accounts with an active membership. It serves the ATAS X catalog and ATAS packages,
 * whose indicator DLL is built at start; manifests and catalog are signed with its own keys/ pair.
 * Start: dotnet run --project stubs/SELTAVEX.StubApi -- --urls http://127.0.0.1:5080
 * Options: --TokenLifetimeSeconds N (access tokens, default 900), --LinkLifetimeSeconds N (sign-in links, default 600).
 * A magic link is "clicked" by opening the confirm URL it logs; Whop sign-in by opening its authorization URL.
 */
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using SELTAVEX.Shared;
using SELTAVEX.Shared.Dtos;

namespace SELTAVEX.StubApi;

public static class Program
{
    public static void Main(string[] args) => StubApi.Build(args).Run();
}

public static class StubApi
{
    /// <summary>The address the started app listens on, e.g. after binding port 0.</summary>
    public static string Address(WebApplication app)
        => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var s = new StubState(AppContext.BaseDirectory,
            TimeSpan.FromSeconds(builder.Configuration.GetValue("TokenLifetimeSeconds", 900)),
            TimeSpan.FromSeconds(builder.Configuration.GetValue("LinkLifetimeSeconds", 600)));
        var log = app.Logger;

        // Bearer tokens this stand-in issued are required everywhere but sign-in and signed downloads.
        app.Use(async (c, next) =>
        {
            var path = c.Request.Path.Value ?? "";
            if (path.StartsWith("/api/v1/") && !path.StartsWith("/api/v1/auth/") && !c.Request.Query.ContainsKey("sig"))
            {
                var header = c.Request.Headers.Authorization.ToString();
                var account = header.StartsWith("Bearer ") ? s.AccountForAccessToken(header[7..]) : null;
                if (account is null) { c.Response.StatusCode = 401; await c.Response.WriteAsJsonAsync(new { error = "unauthorized" }); return; }
                c.Items["account"] = account;
            }
            await next();
        });
        static Account Me(HttpContext c) => (Account)c.Items["account"]!;
        static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
        static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

        // --- sign-in -----------------------------------------------------------------------
        app.MapPost("/api/v1/auth/login", (LoginRequest r) =>
        {
            lock (s)
            {
                var a = s.Find(r.Email);
                return a is null || a.Password != r.Password ? Error(401, "Invalid email or password.") : Results.Json(s.Issue(a));
            }
        });
        app.MapPost("/api/v1/auth/refresh", (RefreshRequest r) =>
        {
            lock (s)
            {
                if (!s.RefreshTokens.Remove(r.RefreshToken, out var email)) return Error(401, "Invalid refresh token.");
                var login = s.Issue(s.Find(email)!);
                return Results.Json(new RefreshResponse(login.AccessToken, login.RefreshToken, login.AccessTokenExpiresAt));
            }
        });
        app.MapPost("/api/v1/auth/magic/start", (MagicLinkStartRequest r, HttpContext c) =>
        {
            lock (s)
            {
                var session = s.NewSession(r.Email.Trim());
                log.LogInformation("Magic link for {Email}: {Url}", r.Email, $"{Base(c)}/api/v1/auth/magic/confirm?sessionId={session.Id}");
                return Results.Json(new MagicLinkStartResponse(session.Id, 1, (int)s.LinkLifetime.TotalSeconds));
            }
        });
        app.MapGet("/api/v1/auth/magic/confirm", (string sessionId) =>
        {
            lock (s) return s.Confirm(sessionId, null) ? Results.Text("Signed in. Return to the Control Center.") : Error(404, "Unknown or expired link.");
        });
        app.MapGet("/api/v1/auth/magic/poll", (string sessionId) =>
        {
            lock (s) { var (status, login) = s.Poll(sessionId); return status is null ? Error(404, "Unknown session.") : Results.Json(new MagicLinkPollResponse(status, login)); }
        });
        app.MapPost("/api/v1/auth/whop/start", (HttpContext c) =>
        {
            lock (s)
            {
                var session = s.NewSession(null);
                return Results.Json(new WhopOAuthStartResponse(session.Id, $"{Base(c)}/api/v1/auth/whop/authorize?sessionId={session.Id}", 1, (int)s.LinkLifetime.TotalSeconds));
            }
        });
        // The Whop consent page: signs in the account that holds a Whop membership.
        app.MapGet("/api/v1/auth/whop/authorize", (string sessionId) =>
        {
            lock (s) return s.Confirm(sessionId, s.Accounts.FirstOrDefault(a => a.Whop)?.Email) ? Results.Text("Whop sign-in complete.") : Error(404, "Unknown or expired session.");
        });
        app.MapGet("/api/v1/auth/whop/poll", (string sessionId) =>
        {
            lock (s) { var (status, login) = s.Poll(sessionId); return status is null ? Error(404, "Unknown session.") : Results.Json(new WhopOAuthPollResponse(status, login)); }
        });
        app.MapPost("/api/v1/auth/password/forgot", (PasswordResetRequest r) =>
        {
            // No reset email is sent here. A matching address only raises PasswordLinksSent, and
            // the reply is the same whether or not the address belongs to an account.
            lock (s) { if (s.Find(r.Email) is { } a) a.PasswordLinksSent++; }
            return Results.Ok(new { sent = true });
        });
        app.MapPost("/api/v1/auth/password/change-link", (HttpContext c) =>
        {
            lock (s)
            {
                var header = c.Request.Headers.Authorization.ToString();
                var a = header.StartsWith("Bearer ") ? s.AccountForAccessToken(header[7..]) : null;
                if (a is null) return Error(401, "unauthorized");
                // As with the forgot route, nothing is mailed. The call only counts the request
                // for the bearer's account.
                a.PasswordLinksSent++;
                return Results.Ok(new { sent = true });
            }
        });
        app.MapPost("/api/v1/auth/password", (SetPasswordRequest r, HttpContext c) =>
        {
            lock (s)
            {
                var header = c.Request.Headers.Authorization.ToString();
                var a = header.StartsWith("Bearer ") ? s.AccountForAccessToken(header[7..]) : null;
                if (a is null) return Error(401, "unauthorized");
                if (r.Password.Length < 8) return Error(400, "Password must have at least 8 characters.");
                a.Password = r.Password;
                return Results.Ok(new { updated = true });
            }
        });

        // --- account, products, packages -----------------------------------------------------
        app.MapGet("/api/v1/me/", (HttpContext c) =>
        {
            lock (s)
            {
                var a = Me(c);
                return Results.Json(new MeResponse(a.Email, a.Role,
                    new SubscriptionDto(a.Entitlements.Count > 0 ? "active" : "none", null, null),
                    a.Entitlements.Select(id => new EntitlementDto(id, true, "Active", "subscription"))
                        .Concat(a.EndedEntitlements.Select(id => new EntitlementDto(id, false, "Expired", "subscription"))).ToList(), true,
                    a.Entitlements.Contains("seltavex-core")));
            }
        });
        app.MapGet("/api/v1/products/", (HttpContext c) => { lock (s) return Results.Json(new ProductListResponse(s.Products.Select(p => s.ProductFor(Me(c), p)).ToList())); });
        app.MapPost("/api/v1/products/{id}/beta-request", (string id, HttpContext c) =>
        {
            lock (s)
            {
                var p = s.Products.FirstOrDefault(x => x.Dto.Id == id);
                if (p is null) return Error(404, "Unknown product.");
                if (!p.Dto.BetaRequestable) return Error(400, "This product takes no beta requests.");
                Me(c).BetaRequests.Add(id);
                return Results.Ok(new { status = "pending" });
            }
        });
        app.MapGet("/api/v1/products/{id}/user-guide", (string id) =>
        {
            var guide = s.Products.FirstOrDefault(x => x.Dto.Id == id)?.UserGuide;
            return guide is null ? Error(404, "No user guide.") : Results.Json(guide);
        });
        app.MapGet("/api/v1/packages/{id}/download-url", (string id, HttpContext c) =>
        {
            lock (s)
            {
                var p = s.Products.FirstOrDefault(x => x.Dto.Id == id);
                if (p?.Zip is null) return Error(404, "No package for this product.");
                if (!Me(c).Entitlements.Contains(id)) return Error(403, "No access to this product.");
                var sig = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var expires = DateTime.UtcNow.AddMinutes(5);
                s.DownloadSignatures[sig] = (id, expires);
                return Results.Json(new DownloadUrlResponse($"{Base(c)}/api/v1/packages/{id}/download?sig={sig}", expires) { Sha256 = p.ZipSha256 });
            }
        });
        app.MapGet("/api/v1/packages/{id}/download", (string id, HttpContext c) =>
        {
            lock (s)
            {
                var p = s.Products.FirstOrDefault(x => x.Dto.Id == id);
                if (p?.Zip is null) return Error(404, "No package for this product.");
                var sig = c.Request.Query["sig"].ToString();
                var allowed = sig.Length > 0
                    ? s.DownloadSignatures.TryGetValue(sig, out var grant) && grant.ProductId == id && grant.ExpiresAt > DateTime.UtcNow
                    : Me(c).Entitlements.Contains(id);
                return allowed ? Results.File(p.Zip, "application/zip", id + ".zip") : Error(403, "Download not allowed.");
            }
        });
        app.MapGet("/api/v1/atas/catalog", () => Results.Text(s.AtasCatalog, "application/json"));
        app.MapPost("/api/v1/installations/report", (InstallationReportRequest r, HttpContext c) =>
        {
            lock (s) { var id = Guid.NewGuid(); Me(c).Installations.Add((id, r)); return Results.Json(new InstallationReportResponse(id)); }
        });

        // --- machines and licence -----------------------------------------------------------
        app.MapPost("/api/v1/machine/register", (MachineRegisterRequest r, HttpContext c) =>
        {
            lock (s)
            {
                var a = Me(c);
                var machine = a.Machines.FirstOrDefault(m => m.FingerprintHash == r.FingerprintHash);
                if (machine is null) a.Machines.Add(machine = new MachineDto(Guid.NewGuid(), r.FingerprintHash, r.DisplayName ?? "Machine", DateTime.UtcNow, DateTime.UtcNow));
                return Results.Json(new MachineRegisterResponse(machine, a.Machines.Count, a.Machines.Count > StubState.MaxMachines, StubState.MaxMachines, a.ResetsRemaining));
            }
        });
        app.MapGet("/api/v1/me/machines", (HttpContext c) =>
        {
            lock (s) { var a = Me(c); return Results.Json(new MachineListResponse(a.Machines.ToList(), a.Machines.Count, StubState.MaxMachines, a.Machines.Count >= StubState.MaxMachines, a.ResetsRemaining)); }
        });
        app.MapPost("/api/v1/me/release-machine", (MachineReleaseRequest r, HttpContext c) =>
        {
            lock (s)
            {
                var a = Me(c);
                var removed = a.Machines.RemoveAll(m => m.Id == r.MachineId) > 0;
                return Results.Json(s.MachineAction(a, removed, removed ? "Machine released." : "Unknown machine."));
            }
        });
        app.MapPost("/api/v1/me/reset-machines", (MachineResetRequest r, HttpContext c) =>
        {
            lock (s)
            {
                var a = Me(c);
                if (a.ResetsRemaining <= 0) return Results.Json(s.MachineAction(a, false, "No self-service resets remain."));
                a.ResetsRemaining--;
                a.Machines.Clear();
                return Results.Json(s.MachineAction(a, true, "All machines were reset."));
            }
        });
        app.MapGet("/api/v1/me/second-machine-requests", (HttpContext c) =>
        {
            lock (s) return Results.Json(new SecondMachineRequestListResponse(Me(c).SecondMachineRequests.ToList(), StubState.VpsCta));
        });
        app.MapPost("/api/v1/me/second-machine-requests", (SecondMachineRequestCreateRequest r, HttpContext c) =>
        {
            lock (s)
            {
                var request = new SecondMachineRequestDto(Guid.NewGuid(), r.RequestedMachineName ?? "Second machine", r.Purpose ?? "", r.IsVps, r.VpsProvider,
                    r.SubmittedIp, c.Connection.RemoteIpAddress?.ToString(), "pending", null, null, null, null, null, DateTime.UtcNow, DateTime.UtcNow);
                Me(c).SecondMachineRequests.Add(request);
                return Results.Json(new SecondMachineRequestCreateResponse(request, "Your request is pending review.", StubState.VpsCta));
            }
        });
        // A licence server is not rebuilt here: every licence request is refused.
        app.MapGet("/api/v1/license/", () => Error(403, "Licence server stand-in: no licence is issued."));

        // A GEX feed session for the signed-in account's machine: a fresh token on every call.
        app.MapPost("/api/v1/gex/session", (GexFeedSessionRequest r, HttpContext c) =>
        {
            lock (s)
            {
                if (Me(c).Entitlements.Count == 0) return Error(403, "No active membership includes the GEX feed.");
                var token = "gex1_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                return Results.Json(new GexFeedSessionResponse(token, DateTimeOffset.UtcNow.AddHours(1), 5));
            }
        });

        // --- Discord, Telegram, TradingView -----------------------------------------------------
        app.MapGet("/api/v1/me/discord-access", (HttpContext c) => { lock (s) return Results.Json(s.DiscordAccess(Me(c), Base(c))); });
        app.MapPost("/api/v1/me/discord-access/claim", (DiscordAccessClaimRequest r, HttpContext c) =>
        {
            lock (s)
            {
                var a = Me(c);
                if (a.Entitlements.Count == 0) return Error(403, "No active membership includes Discord access.");
                if (string.IsNullOrWhiteSpace(r.DiscordUsername)) return Error(400, "Discord username is required.");
                a.DiscordClaim = r.DiscordUsername.Trim();
                a.DiscordSyncedAt = null;
                return Results.Json(s.DiscordAccess(a, Base(c)));
            }
        });
        app.MapPost("/api/v1/me/discord-access/sync", (HttpContext c) =>
        {
            lock (s)
            {
                var a = Me(c);
                if (a.DiscordClaim is null) return Error(400, "Claim a Discord username first.");
                // Syncing marks the claimed roles active at once. It does not check with Discord
                // whether the user has joined a server.
                a.DiscordSyncedAt = DateTime.UtcNow;
                return Results.Json(s.DiscordAccess(a, Base(c)));
            }
        });
        app.MapGet("/api/v1/discord/link/me", (HttpContext c) => { lock (s) return Results.Json(Me(c).DiscordLink ?? new DiscordLinkStatusDto(false, null, null, null, null)); });
        app.MapPost("/api/v1/discord/link/start", (HttpContext c) =>
        {
            lock (s)
            {
                var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
                s.DiscordStates[state] = Me(c).Email;
                return Results.Json(new DiscordLinkAuthorizationDto($"{Base(c)}/discord/authorize?state={state}", DateTime.UtcNow.Add(s.LinkLifetime)));
            }
        });
        // Discord's consent page: links a Discord identity derived from the account.
        app.MapGet("/discord/authorize", (string state) =>
        {
            lock (s)
            {
                if (!s.DiscordStates.Remove(state, out var email)) return Error(404, "Unknown state.");
                var name = email.Split('@')[0];
                // The Discord user ID is the first 18 hex characters of the email's SHA-256, not a
                // decimal Discord snowflake. The same email therefore always links the same ID,
                // and both names are the part of the email before the '@'.
                s.Find(email)!.DiscordLink = new DiscordLinkStatusDto(true, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email)))[..18], name, name, DateTime.UtcNow);
                return Results.Text("Discord linked.");
            }
        });
        app.MapDelete("/api/v1/discord/link", (HttpContext c) => { lock (s) { Me(c).DiscordLink = null; return Results.NoContent(); } });
        app.MapGet("/api/v1/telegram-alerts/status", (HttpContext c) =>
        {
            lock (s)
            {
                var available = Me(c).Entitlements.Count > 0;
                // The join link points at this server's own /telegram/join path, not at Telegram.
                return Results.Json(new TelegramAlertsStatusDto(available, available ? $"{Base(c)}/telegram/join" : "",
                    available ? "Telegram alerts are included with your membership." : "Telegram alerts need an active membership."));
            }
        });
        app.MapGet("/api/v1/me/tradingview", (HttpContext c) => { lock (s) return Results.Json(s.TradingView(Me(c))); });
        app.MapPut("/api/v1/me/tradingview/username", (TradingViewUsernameUpdateRequest r, HttpContext c) =>
        {
            lock (s)
            {
                if (string.IsNullOrWhiteSpace(r.Username)) return Error(400, "TradingView username is required.");
                var a = Me(c);
                a.TradingViewUsername = r.Username.Trim();
                a.TradingViewSyncedAt = null;
                return Results.Json(s.TradingView(a));
            }
        });
        app.MapDelete("/api/v1/me/tradingview/username", (HttpContext c) =>
        {
            lock (s) { var a = Me(c); a.TradingViewUsername = null; a.TradingViewSyncedAt = null; return Results.Json(s.TradingView(a)); }
        });
        app.MapPost("/api/v1/me/tradingview/resync", (HttpContext c) =>
        {
            lock (s)
            {
                var a = Me(c);
                if (a.TradingViewUsername is null) return Error(400, "Link a TradingView username first.");
                // A resync marks every grant "granted" straight away. TradingView is not
                // contacted, and the username is not checked to see whether it exists there.
                a.TradingViewSyncedAt = DateTime.UtcNow;
                return Results.Json(s.TradingView(a));
            }
        });

        // --- support, announcements, launcher, promo -----------------------------------------
        app.MapGet("/api/v1/support/tickets", (HttpContext c) => { lock (s) return Results.Json(new SupportTicketListResponse(true, StubState.SupportEmail, "", Me(c).Tickets.Select(t => t.Summary).ToList())); });
        app.MapGet("/api/v1/support/tickets/{id}", (string id, HttpContext c) =>
        {
            lock (s) { var t = Me(c).Tickets.FirstOrDefault(x => x.Summary.Id == id); return t is null ? Error(404, "Unknown ticket.") : Results.Json(t.Detail()); }
        });
        app.MapPost("/api/v1/support/tickets", (SupportTicketCreateRequest r, HttpContext c) => { lock (s) return s.CreateTicket(Me(c), r.Subject, r.Message); });
        app.MapPost("/api/v1/support/requests", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            var files = form.Files.Select(f => f.FileName).ToList();
            lock (s) return s.CreateTicket(Me(c), form["subject"].ToString(), form["message"].ToString(), files);
        }).DisableAntiforgery();
        app.MapPost("/api/v1/support/tickets/{id}/reply", (string id, SupportTicketReplyRequest r, HttpContext c) =>
        {
            lock (s)
            {
                var a = Me(c);
                var t = a.Tickets.FirstOrDefault(x => x.Summary.Id == id);
                if (t is null) return Error(404, "Unknown ticket.");
                if (string.IsNullOrWhiteSpace(r.Message)) return Error(400, "Reply is empty.");
                t.Add(a.Email, r.Message, []);
                return Results.Json(new SupportTicketMutationResponse("Reply sent.", id, t.Detail()));
            }
        });
        app.MapGet("/api/v1/announcements/active", () => Results.Json(new AnnouncementListResponse(s.Announcements)));
        app.MapGet("/api/v1/launcher/update", (string currentVersion) =>
        {
            var latest = Version.Parse(s.Launcher.LatestVersion);
            var minimum = Version.Parse(s.Launcher.MinimumRequiredVersion);
            var current = Version.TryParse(currentVersion, out var v) ? v : new Version(0, 0);
            return Results.Json(new LauncherUpdateResponse(s.Launcher.LatestVersion, s.Launcher.MinimumRequiredVersion, current < minimum, "", "",
                current < latest ? "A newer Control Center is available." : null, current < minimum ? "Update the Control Center to continue." : null));
        });
        app.MapGet("/api/v1/funding-promo", () => s.FundingPromo is null ? Results.NoContent() : Results.Json(s.FundingPromo));
        return app;
    }
}

public sealed class Account
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Role { get; set; } = "customer";
    public bool Whop { get; set; }
    public List<string> Entitlements { get; set; } = [];
    /// <summary>Products whose entitlement has ended: listed in /me with no access.</summary>
    public List<string> EndedEntitlements { get; set; } = [];
    internal List<MachineDto> Machines { get; } = [];
    internal List<SecondMachineRequestDto> SecondMachineRequests { get; } = [];
    internal HashSet<string> BetaRequests { get; } = [];
    internal List<(Guid Id, InstallationReportRequest Report)> Installations { get; } = [];
    internal List<Ticket> Tickets { get; } = [];
    internal int ResetsRemaining { get; set; } = 1;
    internal int PasswordLinksSent { get; set; }
    internal string? DiscordClaim { get; set; }
    internal DateTime? DiscordSyncedAt { get; set; }
    internal DiscordLinkStatusDto? DiscordLink { get; set; }
    internal string? TradingViewUsername { get; set; }
    internal DateTime? TradingViewSyncedAt { get; set; }
}

internal sealed record StubProduct(ProductDto Dto, JsonNode? UserGuide, byte[]? Zip, string? ZipSha256, string? PackageVersion);

internal sealed record TradingViewScript(string PineId, string Title, string ScriptType, string ProductId);

internal sealed record LauncherInfo(string LatestVersion, string MinimumRequiredVersion);

internal sealed class Ticket(SupportTicketSummaryDto summary)
{
    public SupportTicketSummaryDto Summary { get; private set; } = summary;
    private readonly List<SupportTicketMessageDto> _messages = [];

    public void Add(string email, string body, IReadOnlyList<string> attachments)
    {
        _messages.Add(new SupportTicketMessageDto(Guid.NewGuid().ToString("N"), email, email, false, body + string.Concat(attachments.Select(a => "\n[attachment] " + a)), DateTimeOffset.UtcNow));
        Summary = Summary with { UpdatedAt = DateTimeOffset.UtcNow, ReplyCount = _messages.Count - 1 };
    }

    public SupportTicketDetailResponse Detail() => new(true, StubState.SupportEmail, "", Summary, _messages.ToList());
}

internal sealed class StubState
{
    public const int MaxMachines = 2;
    public const string SupportEmail = "support@vendor-site.example";
    public static readonly VpsCtaDto VpsCta = new("Run your platform on a VPS as your second machine.", "See VPS offers", "https://www.vendor-site.example/vps");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private sealed class Session(string id, DateTime expiresAt)
    {
        public string Id { get; } = id;
        public DateTime ExpiresAt { get; } = expiresAt;
        public string? Email { get; set; }
        public bool Confirmed { get; set; }
        public bool Consumed { get; set; }
    }

    public readonly List<Account> Accounts;
    public readonly List<StubProduct> Products = [];
    public readonly List<TradingViewScript> Scripts;
    public readonly List<AnnouncementDto> Announcements;
    public readonly FundingPromoDto? FundingPromo;
    public readonly LauncherInfo Launcher;
    /// <summary>The signed ATAS X catalog text, listing each product whose package has a compatibility block.</summary>
    public readonly string AtasCatalog;
    private readonly RSA _key = RSA.Create();
    public readonly Dictionary<string, (string Email, DateTime ExpiresAt)> AccessTokens = [];
    public readonly Dictionary<string, string> RefreshTokens = [];
    public readonly Dictionary<string, (string ProductId, DateTime ExpiresAt)> DownloadSignatures = [];
    public readonly Dictionary<string, string> DiscordStates = [];
    private readonly Dictionary<string, Session> _sessions = [];
    private readonly TimeSpan _tokenLifetime;
    public readonly TimeSpan LinkLifetime;
    private int _ticketNumber;

    public StubState(string root, TimeSpan tokenLifetime, TimeSpan linkLifetime)
    {
        _tokenLifetime = tokenLifetime;
        LinkLifetime = linkLifetime;
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "data", "stub-data.json")))!;
        Accounts = data["accounts"].Deserialize<List<Account>>(Json)!;
        Scripts = data["tradingViewScripts"].Deserialize<List<TradingViewScript>>(Json)!;
        Announcements = data["announcements"]!.AsArray().Select(n => new AnnouncementDto(Guid.NewGuid(), (string)n!["title"]!, (string)n["message"]!,
            (string)n["severity"]!, null, null, null, null, "all", true, false, DateTime.UtcNow)).ToList();
        FundingPromo = data["fundingPromo"].Deserialize<FundingPromoDto?>(Json);
        Launcher = data["launcher"].Deserialize<LauncherInfo>(Json)!;
        _key.ImportFromPem(File.ReadAllText(Path.Combine(root, "keys", "stub-manifest-key.pem")));
        var releases = new List<AtasCatalogProduct>();
        foreach (var node in data["products"]!.AsArray())
        {
            var dto = node.Deserialize<ProductDto>(Json)! with { LatestVersion = (string?)node!["package"]?["version"] ?? "-" };
            byte[]? zip = node["package"] is { } package ? BuildZip(Path.Combine(root, "packages", dto.Id), dto, package) : null;
            var sha = zip is null ? null : Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
            Products.Add(new StubProduct(dto, node["userGuide"]?.DeepClone(), zip, sha, (string?)node["package"]?["version"]));
            if (node["package"]?["compatibility"] is { } c)
                releases.Add(new AtasCatalogProduct(dto.Id, dto.Name, (string)c["assemblyName"]!, (string)c["indicatorType"]!, (string)c["assemblyName"]! + ".dll",
                    (string)node["package"]!["version"]!, (string)c["tfm"]!, (string)node["package"]!["minLauncherVersion"]!, sha!, zip!.Length));
        }
        AtasCatalog = Sign(JsonSerializer.SerializeToNode(new AtasCatalogResponse(1, "beta", "atas-x", releases, ""))!.AsObject());
    }

    /// <summary>Sets the document's signature: RSA SHA-256 PKCS#1 over its canonical bytes without it, as the app checks.</summary>
    private string Sign(JsonObject document)
    {
        document["signature"] = Convert.ToBase64String(_key.SignData(CanonicalJson.BytesWithoutSignature(document.ToJsonString()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return document.ToJsonString();
    }

    /// <summary>An assembly that defines only the indicator type, standing in for a built ATAS indicator.</summary>
    private static byte[] IndicatorAssembly(string assemblyName, string indicatorType)
    {
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(assemblyName), typeof(object).Assembly);
        assembly.DefineDynamicModule(assemblyName).DefineType(indicatorType, TypeAttributes.Public).CreateType();
        using var dll = new MemoryStream();
        assembly.Save(dll);
        return dll.ToArray();
    }

    /// <summary>Zips the product's files with a signed manifest.json that carries each file's real size and SHA-256.</summary>
    private byte[] BuildZip(string folder, ProductDto dto, JsonNode package)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            var files = new JsonArray();
            foreach (var file in package["files"]!.AsArray())
            {
                var source = (string)file!["source"]!;
                var bytes = package["compatibility"] is { } c && source == (string)c["assemblyName"]! + ".dll"
                    ? IndicatorAssembly((string)c["assemblyName"]!, (string)c["indicatorType"]!) : File.ReadAllBytes(Path.Combine(folder, source));
                using (var entry = zip.CreateEntry(source).Open()) entry.Write(bytes);
                files.Add(new JsonObject
                {
                    ["source"] = source, ["destination"] = (string)file["destination"]!,
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), ["size"] = bytes.Length
                });
            }
            var manifest = new JsonObject
            {
                ["manifestVersion"] = 1, ["productId"] = dto.Id, ["productName"] = dto.Name, ["version"] = (string)package["version"]!,
                ["type"] = dto.Type, ["minLauncherVersion"] = package["minLauncherVersion"]?.DeepClone(), ["files"] = files,
                ["compatibility"] = package["compatibility"]?.DeepClone()
            };
            using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            writer.Write(Sign(manifest));
        }
        return buffer.ToArray();
    }

    public Account? Find(string email) => Accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    public LoginResponse Issue(Account a)
    {
        var access = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var refresh = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var expires = DateTime.UtcNow.Add(_tokenLifetime);
        AccessTokens[access] = (a.Email, expires);
        RefreshTokens[refresh] = a.Email;
        return new LoginResponse(access, refresh, expires, a.Email, a.Role);
    }

    public Account? AccountForAccessToken(string token)
    {
        lock (this) return AccessTokens.TryGetValue(token, out var t) && t.ExpiresAt > DateTime.UtcNow ? Find(t.Email) : null;
    }

    public (string Id, DateTime ExpiresAt) NewSession(string? email)
    {
        var session = new Session(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), DateTime.UtcNow.Add(LinkLifetime)) { Email = email };
        _sessions[session.Id] = session;
        return (session.Id, session.ExpiresAt);
    }

    /// <summary>Marks a session signed in, for its own email (magic link) or the given one (Whop).</summary>
    public bool Confirm(string id, string? email)
    {
        if (!_sessions.TryGetValue(id, out var session) || session.ExpiresAt <= DateTime.UtcNow || session.Consumed) return false;
        session.Email = email ?? session.Email;
        return session.Confirmed = session.Email is not null && Find(session.Email) is not null;
    }

    /// <summary>pending, expired, consumed, or confirmed with the login once.</summary>
    public (string? Status, LoginResponse? Login) Poll(string id)
    {
        if (!_sessions.TryGetValue(id, out var session)) return (null, null);
        if (session.Consumed) return ("consumed", null);
        if (session.Confirmed)
        {
            session.Consumed = true;
            return ("confirmed", Issue(Find(session.Email!)!));
        }
        return session.ExpiresAt <= DateTime.UtcNow ? ("expired", null) : ("pending", null);
    }

    public ProductDto ProductFor(Account a, StubProduct p)
    {
        var access = a.Entitlements.Contains(p.Dto.Id);
        var action = access ? (p.Zip is null ? "" : "install")
            : p.Dto.BetaRequestable ? (a.BetaRequests.Contains(p.Dto.Id) ? "beta_request_pending" : "request_beta") : "";
        return p.Dto with
        {
            AccessAllowed = access, LicenseStatus = access ? "Active" : "No Access", Action = action,
            HasPackage = p.Zip is not null, BetaRequestStatus = a.BetaRequests.Contains(p.Dto.Id) ? "pending" : null
        };
    }

    public MachineActionResponse MachineAction(Account a, bool success, string message)
        => new(success, message, a.Machines.ToList(), a.Machines.Count, MaxMachines, a.Machines.Count >= MaxMachines, a.ResetsRemaining);

    public DiscordAccessMeResponse DiscordAccess(Account a, string baseUrl)
    {
        var eligible = a.Entitlements.Count > 0;
        var roles = a.DiscordSyncedAt is null ? [] : a.Entitlements.Select(e => "member:" + e).ToList();
        var status = !eligible ? "ineligible" : a.DiscordClaim is null ? "unclaimed" : a.DiscordSyncedAt is null ? "pending" : "active";
        // The invite link is a path on this server rather than a Discord invite.
        return new DiscordAccessMeResponse(eligible, a.DiscordClaim is not null, a.DiscordClaim, a.DiscordSyncedAt is not null,
            eligible ? baseUrl + "/discord/invite" : null, status, roles, a.DiscordSyncedAt,
            status switch
            {
                "ineligible" => "Discord access needs an active membership.",
                "unclaimed" => "Enter your Discord username to claim your roles.",
                "pending" => "Join the server, then sync your roles.",
                _ => "Your Discord roles are active."
            });
    }

    public TradingViewMeResponse TradingView(Account a)
    {
        var desired = Scripts.Where(x => a.Entitlements.Contains(x.ProductId)).Select(x => new TradingViewScriptAccessDto(x.PineId, x.Title, x.ScriptType)).ToList();
        var grants = a.TradingViewUsername is null ? [] : desired.Select(x => new TradingViewGrantStatusDto(x.PineId, x.Title, a.TradingViewUsername.ToLowerInvariant(), true,
            a.TradingViewSyncedAt is null ? "pending" : "granted", a.TradingViewSyncedAt is null ? null : "grant", null, a.TradingViewSyncedAt)).ToList();
        return new TradingViewMeResponse(a.TradingViewUsername, a.TradingViewUsername is null ? "Not linked" : a.TradingViewSyncedAt is null ? "Pending" : "Synced",
            a.TradingViewUsername is null ? "No TradingView username is linked." : $"{grants.Count} script(s) for {a.TradingViewUsername}.",
            new TradingViewTierSummaryDto(a.Entitlements.Count > 0 ? "active" : "none", null, a.Entitlements.ToList()), desired, grants);
    }

    public IResult CreateTicket(Account a, string subject, string message, IReadOnlyList<string>? attachments = null)
    {
        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(message))
            return Results.Json(new { error = "Subject and message are required." }, statusCode: 400);
        var number = ++_ticketNumber;
        var ticket = new Ticket(new SupportTicketSummaryDto(Guid.NewGuid().ToString("N"), number, number, subject.Trim(), "open", "normal", a.Email,
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 0, ""));
        ticket.Add(a.Email, message.Trim(), attachments ?? []);
        a.Tickets.Add(ticket);
        return Results.Json(new SupportTicketMutationResponse("Ticket created.", ticket.Summary.Id, ticket.Detail()));
    }
}
