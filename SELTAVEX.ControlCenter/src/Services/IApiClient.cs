/*
 * Declares the client contract for the vendor's account API: sign-in flows, account and product
 * data, machine registration and licences, package downloads, and the optional chart-platform,
 * chat-community, alert and support features. Members without bodies must be written by every
 * implementation. Members with default bodies can be left out: those defaults do nothing, return
 * fixed "unavailable" or "not linked" data built by the private factories at the end, or throw
 * NotSupportedException. As a result, callers see a neutral state rather than an error, except
 * where a default throws. Every call takes an optional CancellationToken.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using SELTAVEX.Shared.Dtos;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>
/// A default body is reached only through an IApiClient-typed reference, and a class that declares
/// a member with the same signature replaces it.
/// </summary>
public interface IApiClient
{
    Task<LoginResponse> LoginAsync(string email, string password, CancellationToken ct = default);
    Task<RefreshResponse> RefreshAsync(string refreshToken, CancellationToken ct = default);
    Task<MagicLinkStartResponse> StartMagicLinkAsync(string email, CancellationToken ct = default);
    Task<MagicLinkPollResponse> PollMagicLinkAsync(string sessionId, CancellationToken ct = default);
    /// <summary>
    /// Completes at once without sending anything, so callers can't tell it apart from a reset
    /// request that succeeded.
    /// </summary>
    Task RequestPasswordResetAsync(string email, CancellationToken ct = default) =>
        Task.CompletedTask;
    Task RequestPasswordChangeLinkAsync(CancellationToken ct = default) =>
        Task.CompletedTask;
    Task<WhopOAuthStartResponse> StartWhopOAuthAsync(CancellationToken ct = default);
    Task<WhopOAuthPollResponse> PollWhopOAuthAsync(string sessionId, CancellationToken ct = default);
    Task SetPasswordAsync(string password, CancellationToken ct = default);
    Task<MeResponse> GetMeAsync(CancellationToken ct = default);
    Task<ProductListResponse> GetProductsAsync(CancellationToken ct = default);
    Task<FundingPromoDto> GetFundingPromoAsync(CancellationToken ct = default);
    Task<AnnouncementListResponse> GetActiveAnnouncementsAsync(CancellationToken ct = default);
    Task<LauncherUpdateResponse> GetLauncherUpdateAsync(string currentVersion, CancellationToken ct = default);
    Task<InstallationReportResponse> ReportInstallationAsync(InstallationReportRequest req, CancellationToken ct = default);
    Task<MachineRegisterResponse> RegisterMachineAsync(MachineRegisterRequest req, CancellationToken ct = default);
    Task<MachineListResponse> GetMachinesAsync(CancellationToken ct = default);
    Task<SecondMachineRequestListResponse> GetSecondMachineRequestsAsync(CancellationToken ct = default);
    Task<SecondMachineRequestCreateResponse> CreateSecondMachineRequestAsync(SecondMachineRequestCreateRequest req, CancellationToken ct = default);
    Task<MachineActionResponse> ReleaseMachineAsync(MachineReleaseRequest req, CancellationToken ct = default);
    Task<MachineActionResponse> ResetMachinesAsync(MachineResetRequest req, CancellationToken ct = default);
    Task<string> GetLicenseAsync(string fingerprintHash, CancellationToken ct = default);
    /// <summary>
    /// packageType comes after the token, so a caller that wants to pass it without a token must
    /// use a named argument.
    /// </summary>
    Task DownloadPackageAsync(string productId, string destinationPath, CancellationToken ct = default, string? packageType = null);
    /// <summary>The signed ATAS X catalog, with its exact text for the signature check.</summary>
    Task<(AtasCatalogResponse Catalog, string Text)> GetAtasCatalogAsync(CancellationToken ct = default);
    /// <summary>
    /// This is a plain, non-async body, so the exception is thrown at the moment of the call,
    /// before any await, rather than arriving in a faulted task.
    /// </summary>
    Task RequestBetaAccessAsync(string productId, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// A null result means no guide, so callers must handle it even when the API is fully
    /// implemented.
    /// </summary>
    Task<UserGuideDto?> GetUserGuideAsync(string productId, CancellationToken ct = default) =>
        Task.FromResult<UserGuideDto?>(null);
    Task DownloadUserGuidePdfAsync(string productId, string destinationPath, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// Each call builds a new unlinked placeholder, so all four TradingView defaults report the
    /// same state no matter what username was passed.
    /// </summary>
    Task<TradingViewMeResponse> GetTradingViewAsync(CancellationToken ct = default) =>
        Task.FromResult(EmptyTradingView());
    Task<TradingViewMeResponse> SaveTradingViewUsernameAsync(string username, CancellationToken ct = default) =>
        Task.FromResult(EmptyTradingView());
    Task<TradingViewMeResponse> RemoveTradingViewUsernameAsync(CancellationToken ct = default) =>
        Task.FromResult(EmptyTradingView());
    Task<TradingViewMeResponse> ResyncTradingViewAsync(CancellationToken ct = default) =>
        Task.FromResult(EmptyTradingView());
    Task<DiscordAccessMeResponse> GetDiscordAccessAsync(CancellationToken ct = default) =>
        Task.FromResult(EmptyDiscordAccess());
    Task<DiscordAccessMeResponse> ClaimDiscordAccessAsync(string discordUsername, CancellationToken ct = default) =>
        Task.FromResult(EmptyDiscordAccess());
    Task<DiscordAccessMeResponse> SyncDiscordAccessAsync(CancellationToken ct = default) =>
        Task.FromResult(EmptyDiscordAccess());
    /// <summary>
    /// Reports the account as not linked, with every detail field null.
    /// </summary>
    Task<DiscordLinkStatusDto> GetDiscordLinkAsync(CancellationToken ct = default) =>
        Task.FromResult(new DiscordLinkStatusDto(false, null, null, null, null));
    /// <summary>
    /// Like the other throwing defaults, this fails at the call itself rather than in the returned
    /// task.
    /// </summary>
    Task<DiscordLinkAuthorizationDto> StartDiscordLinkAsync(CancellationToken ct = default) =>
        throw new NotSupportedException();
    Task UnlinkDiscordAsync(CancellationToken ct = default) =>
        Task.CompletedTask;
    /// <summary>
    /// Reports alerts as not enabled, together with a message the UI can show.
    /// </summary>
    Task<TelegramAlertsStatusDto> GetTelegramAlertsStatusAsync(CancellationToken ct = default) =>
        Task.FromResult(new TelegramAlertsStatusDto(false, null, "Telegram alerts are being configured."));
    Task<SupportTicketListResponse> GetSupportTicketsAsync(CancellationToken ct = default) =>
        Task.FromResult(EmptySupportTickets());
    /// <summary>
    /// The requested ticketId is copied into the placeholder summary so the caller's view keeps its
    /// identifier.
    /// </summary>
    Task<SupportTicketDetailResponse> GetSupportTicketAsync(string ticketId, CancellationToken ct = default) =>
        Task.FromResult(EmptySupportTicket(ticketId));
    Task<SupportTicketMutationResponse> CreateSupportTicketAsync(SupportTicketCreateRequest req, CancellationToken ct = default) =>
        Task.FromResult(new SupportTicketMutationResponse("Support tickets are unavailable.", null, null));
    /// <summary>
    /// The default ignores attachmentPaths and forwards to CreateSupportTicketAsync, so a client
    /// that overrides only that method still accepts requests, but sends no attachments.
    /// </summary>
    Task<SupportTicketMutationResponse> CreateSupportRequestAsync(SupportTicketCreateRequest req, IReadOnlyList<string> attachmentPaths, CancellationToken ct = default) =>
        CreateSupportTicketAsync(req, ct);
    /// <summary>
    /// The ticketId is echoed back in the response while the last field stays null.
    /// </summary>
    Task<SupportTicketMutationResponse> ReplyToSupportTicketAsync(string ticketId, SupportTicketReplyRequest req, CancellationToken ct = default) =>
        Task.FromResult(new SupportTicketMutationResponse("Support tickets are unavailable.", ticketId, null));

    /// <summary>
    /// As private static interface members, these factories are hidden from implementers and
    /// callable only from the default bodies above; tier "none" with empty script and grant arrays
    /// describes an account with nothing granted.
    /// </summary>
    private static TradingViewMeResponse EmptyTradingView() =>
        new(null, "Not linked", "No TradingView username is linked, so no TradingView scripts can be granted.",
            new TradingViewTierSummaryDto("none", null, Array.Empty<string>()),
            Array.Empty<TradingViewScriptAccessDto>(),
            Array.Empty<TradingViewGrantStatusDto>());

    private static DiscordAccessMeResponse EmptyDiscordAccess() =>
        new(false, false, null, false, null, "not_eligible", Array.Empty<string>(), null, "Discord access is included with eligible SELTAVEX products.");

    /// <summary>
    /// Array.Empty returns a shared instance, so the placeholders allocate no new arrays.
    /// </summary>
    private static SupportTicketListResponse EmptySupportTickets() =>
        new(false, "support@vendor.example", null, Array.Empty<SupportTicketSummaryDto>());

    /// <summary>
    /// Builds a summary with the title "Support ticket", the status "Unavailable", a zero count and
    /// no messages.
    /// </summary>
    private static SupportTicketDetailResponse EmptySupportTicket(string ticketId) =>
        new(false, "support@vendor.example", null,
            new SupportTicketSummaryDto(ticketId, null, null, "Support ticket", "Unavailable", "Normal", string.Empty, null, null, 0, null),
            Array.Empty<SupportTicketMessageDto>());
}
