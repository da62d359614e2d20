/*
 * Carries a new password; the current password is optional and defaults to null.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record SetPasswordRequest(
    string Password,
    string? CurrentPassword = null);
