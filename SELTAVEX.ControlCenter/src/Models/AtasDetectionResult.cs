/*
 * Immutable result of platform detection: installation and indicator paths, runtime target,
 * compatibility, running state, optional error.
 */
namespace SELTAVEX.ControlCenter.Models;

public sealed record AtasDetectionResult(
    string? InstallationPath,
    string? IndicatorsPath,
    bool PathExists,
    string? RuntimeTfm,
    bool IsCompatible,
    bool IsRunning,
    string? Error = null);
