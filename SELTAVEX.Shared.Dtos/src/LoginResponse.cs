using System;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Login result: access and refresh tokens, access expiry, email and role.
/// </summary>
public sealed record LoginResponse(
    string AccessToken,
    string RefreshToken,
    DateTime AccessTokenExpiresAt,
    string Email,
    string Role);
