/*
 * Outcome of an install check: success flag, message, and optional version and Sha256 values.
 */
namespace SELTAVEX.ControlCenter.Models;

public sealed record AtasInstallVerificationResult(
    bool Success,
    string Message,
    string? Version = null,
    string? Sha256 = null);
