/*
 * Records for a magic-link sign-in: an email starts a session, which is then polled at the given
 * interval until it expires.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record MagicLinkStartRequest(string Email);

public sealed record MagicLinkStartResponse(
    string SessionId,
    int PollIntervalSeconds,
    int ExpiresInSeconds);

/// <summary>
/// Login is nullable, so a poll can report a Status without any login.
/// </summary>
public sealed record MagicLinkPollResponse(
    string Status,
    LoginResponse? Login);
