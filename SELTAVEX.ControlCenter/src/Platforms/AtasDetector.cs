/*
 * Finds ATAS X for the signed-in Windows user: the install folder under Program Files, the
 * per-user Indicators folder under Documents\ATAS, the .NET runtime the platform targets (read
 * from its runtimeconfig) and whether the platform process is running.
 */
using System.Diagnostics;
using System.Text.Json;
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.ControlCenter.Services;

namespace SELTAVEX.ControlCenter.Platforms;

public sealed class AtasDetector : IAtasDetector
{
    internal const string RequiredTfm = "net10.0";
    internal static readonly string[] ProcessNames = ["OFT.Platform", "ATAS"];
    private readonly string _installRoot;
    private readonly string _userRoot;
    private readonly Func<bool> _isRunning;

    public AtasDetector() : this(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ATAS X"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ATAS"),
        () => ProcessNames.Any(n => Process.GetProcessesByName(n).Length > 0)) { }

    internal AtasDetector(string installRoot, string userRoot, Func<bool> isRunning)
    {
        _installRoot = installRoot;
        _userRoot = userRoot;
        _isRunning = isRunning;
    }

    public AtasDetectionResult Detect()
    {
        if (!Directory.Exists(_installRoot) || !Directory.Exists(_userRoot))
            return new AtasDetectionResult(null, null, false, null, false, _isRunning(), "ATAS X is not installed for this Windows user.");
        var tfm = ReadRuntimeTfm(_installRoot);
        var compatible = tfm == RequiredTfm;
        return new AtasDetectionResult(_installRoot, Path.Combine(_userRoot, "Indicators"), true, tfm, compatible, _isRunning(),
            compatible ? null : $"ATAS X targets {tfm ?? "an unknown runtime"}; a {RequiredTfm} ATAS X installation is required.");
    }

    /// <summary>Reads "tfm" from the first *.runtimeconfig.json in the install folder.</summary>
    private static string? ReadRuntimeTfm(string installRoot)
    {
        var config = Directory.EnumerateFiles(installRoot, "*.runtimeconfig.json").FirstOrDefault();
        if (config is null) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(config));
        return doc.RootElement.TryGetProperty("runtimeOptions", out var options) && options.TryGetProperty("tfm", out var tfm)
            ? tfm.GetString() : null;
    }
}
