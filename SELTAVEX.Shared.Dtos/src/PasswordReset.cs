/*
 * Request and reply records for a password reset by email; the reply carries only a message.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record PasswordResetRequest(string Email);

public sealed record PasswordResetRequestResponse(string Message);
