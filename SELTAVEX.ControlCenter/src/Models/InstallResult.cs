/*
 * Outcome of an install run for one product and version; RestartRequired defaults to false.
 */
namespace SELTAVEX.ControlCenter.Models;

public sealed record InstallResult(
    bool Success,
    string Message,
    string ProductId,
    string Version,
    bool RestartRequired = false);
