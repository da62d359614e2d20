/*
 * Chooses one trading-terminal data folder under roaming application data. It reports that folder
 * with its origin path, whether it holds an MQL5 folder and whether any terminal64 process is
 * running. Detect gets candidate folders, the running terminal's install folder and the running
 * flag from three delegates. ResolveDataRoot then prefers the candidate whose origin.txt names
 * that install folder. Paths are compared only after NormalizeDirectory makes them full and strips
 * trailing separators. With no candidates, a placeholder path is returned that need not exist.
 */
using System.Diagnostics;
using System.IO;
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>Discovers MT5 roaming-data directories by reading <c>origin.txt</c> and choosing the
/// instance backed by a running terminal64.exe when identifiable.</summary>
public sealed class Mt5Detector : IMt5Detector
{
    internal const string TerminalProcessName = "terminal64";
    private readonly Func<IReadOnlyList<string>> _candidateRoots;
    private readonly Func<string?> _runningInstallPath;
    private readonly Func<bool> _isAnyTerminalRunning;

    /// <summary>
    /// The public constructor wires in the real file-system and process lookups; the internal one
    /// lets callers supply their own.
    /// </summary>
    public Mt5Detector() : this(CandidateDataRoots, FindRunningInstallPath, IsAnyTerminalRunning) { }
    internal Mt5Detector(Func<IReadOnlyList<string>> candidateRoots,
        Func<string?> runningInstallPath, Func<bool> isAnyTerminalRunning)
    {
        _candidateRoots = candidateRoots;
        _runningInstallPath = runningInstallPath;
        _isAnyTerminalRunning = isAnyTerminalRunning;
    }

    public Mt5DetectionResult Detect()
    {
        var candidates = _candidateRoots();
        string? running = NormalizeDirectory(_runningInstallPath());
        string root = ResolveDataRoot(candidates, running);
        string? originPath = ReadOriginPath(root);
        bool hasMql5 = Directory.Exists(Path.Combine(root, "MQL5"));
        return new Mt5DetectionResult(root, originPath, hasMql5, _isAnyTerminalRunning());
    }

    internal static IReadOnlyList<string> CandidateDataRoots()
    {
        string terminalRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MetaQuotes", "Terminal");
        if (!Directory.Exists(terminalRoot))
            return Array.Empty<string>();
        try
        {
            // Skips the shared Common folder and keeps folders holding origin.txt or MQL5. MQL5
            // holders sort first, then names ignoring case, for a stable order. Access errors
            // yield an empty list.
            return Directory.EnumerateDirectories(terminalRoot)
                .Where(path => !string.Equals(Path.GetFileName(path), "Common", StringComparison.OrdinalIgnoreCase))
                .Where(path => File.Exists(Path.Combine(path, "origin.txt")) ||
                               Directory.Exists(Path.Combine(path, "MQL5")))
                .OrderByDescending(path => Directory.Exists(Path.Combine(path, "MQL5")))
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Example: A has MQL5 and origin X, B lacks MQL5 and has origin Y. With running path Y the
    /// result is B, with no running path it is A, and with no candidates it is the placeholder.
    /// </summary>
    internal static string ResolveDataRoot(IReadOnlyList<string> candidates, string? runningInstallPath)
    {
        if (!string.IsNullOrWhiteSpace(runningInstallPath))
        {
            foreach (var candidate in candidates)
            {
                var origin = NormalizeDirectory(ReadOriginPath(candidate));
                if (string.Equals(origin, runningInstallPath, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
        }

        // Prefer the first candidate that owns MQL5. Otherwise a deterministic first candidate lets the user
        // re-detect after opening the intended terminal.
        foreach (string candidate in candidates)
            if (Directory.Exists(Path.Combine(candidate, "MQL5"))) return candidate;
        if (candidates.Count > 0) return candidates[0];
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MetaQuotes", "Terminal", "MT5-not-detected");
    }

    internal static string? ReadOriginPath(string dataPath)
    {
        try
        {
            string origin = Path.Combine(dataPath, "origin.txt");
            if (!File.Exists(origin)) return null;
            // Surrounding whitespace and double quotes are stripped before normalizing. A blank
            // file yields null, as do a missing file and read errors.
            string value = File.ReadAllText(origin).Trim().Trim('"');
            return string.IsNullOrWhiteSpace(value) ? null : NormalizeDirectory(value);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    internal static bool IsAnyTerminalRunning()
    {
        return Process.GetProcessesByName(TerminalProcessName).Length > 0;
    }

    /// <summary>
    /// Returns the folder of the first terminal64 process whose main module can be read. Processes
    /// that throw are skipped, and null means none was readable.
    /// </summary>
    internal static string? FindRunningInstallPath()
    {
        foreach (var process in Process.GetProcessesByName(TerminalProcessName))
        {
            try
            {
                string? path = process.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(path))
                    return NormalizeDirectory(Path.GetDirectoryName(path));
            }
            catch
            {
                // Elevation/access restrictions must not prevent basic detection.
            }
            finally
            {
                // Runs for every process inspected, including the one whose folder is returned.
                process.Dispose();
            }
        }
        return null;
    }

    /// <summary>
    /// GetFullPath resolves relative parts and trailing separators are trimmed, so C:\Term\ and
    /// C:\Term compare equal. If GetFullPath throws, the trimmed raw text is used.
    /// </summary>
    private static string? NormalizeDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
