/*
 * Immutable records for a user's TradingView link state. TradingViewMeResponse combines the linked
 * username, sync status, a tier summary, the desired scripts and the per-script grant entries.
 * TradingViewUsernameUpdateRequest carries only a new username.
 */
using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

public sealed record TradingViewTierSummaryDto(
    string SubscriptionStatus,
    string? DisplayName,
    IReadOnlyList<string> ActiveTierKeys);

public sealed record TradingViewScriptAccessDto(
    string PineId,
    string Title,
    string ScriptType);

/// <summary>
/// Each entry pairs a boolean Desired with a free-form Actual string, along with the last action,
/// error and sync time.
/// </summary>
public sealed record TradingViewGrantStatusDto(
    string PineId,
    string Title,
    string? NormalizedTradingViewUsername,
    bool Desired,
    string Actual,
    string? LastAction,
    string? LastError,
    DateTime? LastSyncedAt);

public sealed record TradingViewMeResponse(
    string? LinkedUsername,
    string SyncStatus,
    string? Message,
    TradingViewTierSummaryDto Tier,
    IReadOnlyList<TradingViewScriptAccessDto> DesiredScripts,
    IReadOnlyList<TradingViewGrantStatusDto> Grants);

public sealed record TradingViewUsernameUpdateRequest(string Username);
