/*
 * Carries the email and password sent with a login request.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record LoginRequest(string Email, string Password);
