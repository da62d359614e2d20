/*
 * Immutable records combining an account's email, role, subscription and per-product entitlements
 * into one response.
 */
using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

public sealed record SubscriptionDto(
    string Status,
    DateTime? ExpiresAt,
    DateTime? GracePeriodEndsAt,
    string? DisplayName = null);

public sealed record EntitlementDto(
    string ProductId,
    bool Access,
    string LicenseStatus,
    string Source);

/// <summary>
/// The two trailing flags default to false when a caller omits them.
/// </summary>
public sealed record MeResponse(
    string Email,
    string Role,
    SubscriptionDto Subscription,
    IReadOnlyList<EntitlementDto> Entitlements,
    bool HasPassword = false,
    bool AtasBetaEnabled = false);
