using System;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Audience defaults to "HuntersClub" when a caller omits it, so responses and requests built
/// without it still name that audience.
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

public sealed record HuntersClubLiveAccessResponse(
    bool Allowed,
    bool MeetingEnded,
    string Message,
    string? CorrelationId = null);

/// <summary>
/// Role is a plain int with no range check here, and ExpiresAtUtc is a DateTime whose UTC kind is
/// not enforced by the record.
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
