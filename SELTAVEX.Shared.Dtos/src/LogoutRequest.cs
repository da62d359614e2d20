/*
 * Carries the refresh token supplied when asking to log out.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record LogoutRequest(string RefreshToken);
