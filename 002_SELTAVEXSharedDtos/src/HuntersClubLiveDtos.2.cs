using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Readiness snapshot for the admin screen. The four Ready flags and the two allowlist counts are
/// reported separately, so a caller can tell which part of the setup is missing.
/// </summary>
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

/// <summary>
/// Nullable timestamps stay null until that stage of the session has happened. Audience defaults to
/// "HuntersClub" when omitted.
/// </summary>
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
/// CurrentSession is null when no session is active; RecentSessions may still list entries.
/// </summary>
public sealed record HuntersClubLiveAdminResponse(
    HuntersClubLiveConfigurationStatusDto Configuration,
    HuntersClubLiveAdminSessionDto? CurrentSession,
    IReadOnlyList<HuntersClubLiveAdminSessionDto> RecentSessions);
