/*
 * Records for a Whop OAuth sign-in: starting returns a session and an authorization URL to open,
 * then polls report a status.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record WhopOAuthStartResponse(
    string SessionId,
    string AuthorizationUrl,
    int PollIntervalSeconds,
    int ExpiresInSeconds);

/// <summary>
/// Login and ErrorCode are both optional, so a poll may carry just a status.
/// </summary>
public sealed record WhopOAuthPollResponse(
    string Status,
    LoginResponse? Login,
    string? ErrorCode = null);
