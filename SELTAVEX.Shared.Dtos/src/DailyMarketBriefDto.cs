/*
 * Records holding a dated market brief, its visibility window and labelled price levels.
 */
using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// ExpiresAt may be null, leaving the brief with no end time.
/// </summary>
public sealed record DailyMarketBriefDto(
    Guid Id,
    DateTime MarketDate,
    string Title,
    string Summary,
    string MarketBias,
    string SessionName,
    DateTime VisibleFrom,
    DateTime? ExpiresAt,
    IReadOnlyList<DailyMarketLevelDto> Levels);

public sealed record DailyMarketLevelDto(string Label, double Price);
