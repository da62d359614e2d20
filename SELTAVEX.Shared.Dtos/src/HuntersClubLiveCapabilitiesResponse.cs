/*
 * Carries a user's identity, role, live-feature flags, environment, canary mode and minimum client
 * version as one immutable record.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Member access and availability are false when callers leave them out.
/// </summary>
public sealed record HuntersClubLiveCapabilitiesResponse(
    Guid UserId,
    string Email,
    string DisplayName,
    string Role,
    bool HuntersClubLiveViewer,
    bool HuntersClubLiveHost,
    string Environment,
    bool CanaryMode,
    string MinimumClientVersion,
    bool HuntersClubLiveMemberAccess = false,
    bool HuntersClubLiveAvailable = false);
