using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Positional record: System.Text.Json binds it through the constructor, so parameter names and
/// order form the wire contract.
/// </summary>
public sealed record GexFeedSnapshot(
    int SchemaVersion,
    string Provider,
    DateTimeOffset ServedAtUtc,
    IReadOnlyList<GexFeedMarket> Markets);

/// <summary>
/// Time and spot fields are nullable and may be absent when the market has no data.
/// </summary>
public sealed record GexFeedMarket(
    string SourceSymbol,
    string TargetSymbol,
    string Status,
    string Message,
    string ProfileId,
    DateTimeOffset? SourceTimeUtc,
    DateTimeOffset? CapturedAtUtc,
    DateTimeOffset? LastChangedAtUtc,
    string Units,
    string Scope,
    double? Spot,
    IReadOnlyList<GexFeedPoint> Points,
    GexFeedForecast Forecast);
