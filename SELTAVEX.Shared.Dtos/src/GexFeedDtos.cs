/*
 * Immutable records for a fingerprint-based session exchange and a versioned snapshot that nests
 * per-market strike points and a forecast.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

public sealed record GexFeedSessionRequest(string Fingerprint);

/// <summary>
/// PollSeconds is a plain int, and the record applies no range check to it.
/// </summary>
public sealed record GexFeedSessionResponse(
    string Token,
    DateTimeOffset ExpiresAtUtc,
    int PollSeconds);

public sealed record GexFeedPoint(double Strike, double Call, double Put, double Net);

/// <summary>
/// Every level is nullable so a forecast can leave any of them out, but Basis is not nullable.
/// </summary>
public sealed record GexFeedForecast(
    DateTimeOffset AsOfUtc,
    double? GammaFlip,
    double? CallWall,
    double? PutWall,
    double? Mvc,
    double? Spot,
    double? NetGex,
    string Basis);


public sealed record GexFeedSnapshot(
    int SchemaVersion,
    string Provider,
    DateTimeOffset ServedAtUtc,
    IReadOnlyList<GexFeedMarket> Markets);

/// <summary>
/// The timestamps and Spot may be null, while Points and Forecast are declared non-nullable.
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
