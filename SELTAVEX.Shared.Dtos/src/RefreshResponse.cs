/*
 * Refresh result holding access token, refresh token and access expiry time.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

public sealed record RefreshResponse(
    string AccessToken,
    string RefreshToken,
    DateTime AccessTokenExpiresAt);
