/*
 * Carries the refresh token sent when asking for refreshed tokens.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record RefreshRequest(string RefreshToken);
