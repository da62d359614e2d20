/*
 * Declares immutable positional records for billing change results, Telegram alert availability,
 * and Discord linking and access state; they hold values only and contain no logic.
 */
using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// AccessEndsAtUtc is nullable, so a result may carry no access end time.
/// </summary>
public sealed record BillingMutationResultDto(
    string MembershipId,
    string Status,
    bool CancelAtPeriodEnd,
    DateTime? AccessEndsAtUtc,
    string Message,
    string ManageUrl
);

public sealed record TelegramAlertsStatusDto(
    bool Available,
    string JoinUrl,
    string Message
);

public sealed record DiscordLinkStatusDto(
    bool Linked,
    string? DiscordUserId,
    string? DiscordUsername,
    string? DiscordGlobalName,
    DateTime? LinkedAt
);

public sealed record DiscordLinkAuthorizationDto(
    string AuthorizationUrl,
    DateTime ExpiresAt
);

/// <summary>
/// DiscordUserIdPresent only says whether an ID exists, while DiscordLinkStatusDto carries the ID
/// itself.
/// </summary>
public sealed record DiscordAccessMeResponse(
    bool Eligible,
    bool Linked,
    string? DiscordUsername,
    bool DiscordUserIdPresent,
    string? JoinUrl,
    string? Status,
    IReadOnlyList<string> MappedRoles,
    DateTime? LastSyncAt,
    string Message
);

public sealed record DiscordAccessClaimRequest(
    string DiscordUsername
);
