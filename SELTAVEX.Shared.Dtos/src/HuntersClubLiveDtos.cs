/*
 * Declares immutable positional records that carry live-session data: status, a start request,
 * viewer and host launch results, access decisions, join credentials, and admin views of
 * configuration and sessions. They hold no logic. The admin response nests one configuration
 * record, an optional current session and a list of recent sessions. Three records give their
 * audience the same default string.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// The start and end times are nullable, so a status can describe a session that has not started or
/// ended. Audience takes its default when omitted.
/// </summary>
public sealed record HuntersClubLiveStatusResponse(
    string Status,
    string Topic,
    DateTime? StartedAtUtc,
    DateTime? EndedAtUtc,
    bool CanEnter,
    string Message,
    string Audience = "HuntersClub");

public sealed record HuntersClubLiveStartRequest(
    string Audience = "HuntersClub");

public sealed record HuntersClubLiveLaunchTicketResponse(
    string ViewerUrl,
    DateTime ExpiresAtUtc);

public sealed record HuntersClubLiveHostLaunchResponse(
    string HostUrl,
    Guid SessionId,
    string Status);

/// <summary>
/// CorrelationId defaults to null, so callers can build this with only the first three values.
/// </summary>
public sealed record HuntersClubLiveAccessResponse(
    bool Allowed,
    bool MeetingEnded,
    string Message,
    string? CorrelationId = null);

/// <summary>
/// Role is a plain int and no field is validated, so any value given is stored unchanged.
/// </summary>
public sealed record HuntersClubLiveJoinPackageResponse(
    string Signature,
    string MeetingNumber,
    string Passcode,
    string DisplayName,
    string Email,
    string RegistrantToken,
    int Role,
    DateTime ExpiresAtUtc);


public sealed record HuntersClubLiveConfigurationStatusDto(
    bool FeatureEnabled,
    string Environment,
    string ApiOrigin,
    string ViewerOrigin,
    string DatabaseIdentity,
    bool EnvironmentGuardReady,
    bool ServerToServerReady,
    bool MeetingSdkReady,
    bool WebhookReady,
    string ConfiguredHost,
    int ParticipantAllowlistCount,
    int HostAllowlistCount,
    string MeetingSdkVersion,
    string ViewerBuildVersion,
    IReadOnlyList<string> ReadinessChecklist,
    IReadOnlyList<string> SafeErrors);

public sealed record HuntersClubLiveAdminSessionDto(
    Guid Id,
    string Status,
    string Topic,
    DateTime CreatedAtUtc,
    DateTime? HostLaunchIssuedAtUtc,
    DateTime? StartedAtUtc,
    DateTime? EndedAtUtc,
    DateTime? LastWebhookAtUtc,
    DateTime? LastZoomSyncAtUtc,
    string? SafeErrorCode,
    string? CorrelationId,
    string Audience = "HuntersClub");

/// <summary>
/// CurrentSession is nullable, so this response can still be built when no session is current.
/// </summary>
public sealed record HuntersClubLiveAdminResponse(
    HuntersClubLiveConfigurationStatusDto Configuration,
    HuntersClubLiveAdminSessionDto? CurrentSession,
    IReadOnlyList<HuntersClubLiveAdminSessionDto> RecentSessions);
