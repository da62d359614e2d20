using System;

namespace SELTAVEX.Shared.Dtos;

public sealed record GexFeedSessionRequest(string Fingerprint);

/// <summary>
/// The session token stops working at ExpiresAtUtc; PollSeconds sets the client's polling interval.
/// </summary>
public sealed record GexFeedSessionResponse(
    string Token,
    DateTimeOffset ExpiresAtUtc,
    int PollSeconds);

public sealed record GexFeedPoint(double Strike, double Call, double Put, double Net);

/// <summary>
/// Every level can be null when unavailable; Basis is a required string.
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
