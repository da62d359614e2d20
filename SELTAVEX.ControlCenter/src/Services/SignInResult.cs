/*
 * Holds the outcome of a sign-in: a success flag and an optional error message.
 */
namespace SELTAVEX.ControlCenter.Services;

public sealed record SignInResult(bool Success, string? ErrorMessage = null);
