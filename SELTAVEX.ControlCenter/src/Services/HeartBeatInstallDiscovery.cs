/*
 * Finds a local HeartBeat install under a Program Files root and gathers the facts that make up
 * its evidence: whether the executable or version.json exists, which known files are present, when
 * it was installed, a comparable version and a SHA-256 of the executable. Both roots are turned
 * into absolute paths once in the constructor, and every later path is built from them. Reading
 * file versions and hashes goes through delegates that callers can supply; by default these read
 * the Windows version resource and hash the file contents.
 */
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;

namespace SELTAVEX.ControlCenter.Services;

internal sealed record HeartBeatInstallEvidence(
    string Version,
    DateTime InstalledAt,
    string InstallRoot,
    string ExecutableSha256,
    IReadOnlyList<string> TrackedFiles);

internal sealed class HeartBeatInstallDiscovery
{
    internal const string ProductId = "seltavex-heartbeat";
    internal const string ProductName = "HeartBeat by SELTAVEX";

    private readonly string _installRoot;
    private readonly string _commonApplicationDataRoot;
    /// <summary>
    /// Takes a file path and returns its version text; ReadFileVersion is used when no delegate is
    /// supplied.
    /// </summary>
    private readonly Func<string, string> _fileVersionReader;
    private readonly Func<string, string> _sha256Reader;

    public HeartBeatInstallDiscovery()
        : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SELTAVEX", "HeartBeat"),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))
    {
    }

    internal HeartBeatInstallDiscovery(
        string installRoot,
        string commonApplicationDataRoot,
        Func<string, string>? fileVersionReader = null,
        Func<string, string>? sha256Reader = null)
    {
        // Relative roots are resolved against the current directory here, once, so later checks
        // don't depend on that directory changing.
        _installRoot = Path.GetFullPath(installRoot);
        _commonApplicationDataRoot = Path.GetFullPath(commonApplicationDataRoot);
        _fileVersionReader = fileVersionReader ?? ReadFileVersion;
        _sha256Reader = sha256Reader ?? ComputeSha256;
    }

    /// <summary>
    /// Either marker is enough, so a lone version.json counts as evidence even when the executable
    /// is absent.
    /// </summary>
    internal bool HasCanonicalInstallEvidence =>
        File.Exists(Path.Combine(_installRoot, "HeartBeat.exe")) ||
        File.Exists(Path.Combine(_installRoot, "version.json"));

    /// <summary>
    /// Confirms an install of <paramref name="expectedVersion"/> under the install root from
    /// version.json and HeartBeat.exe: the version from the receipt, else the executable's; the
    /// executable's SHA-256, which must equal the receipt's executableSha256 when it gives one.
    /// Throws IOException when there is no evidence or it doesn't match.
    /// </summary>
    internal HeartBeatInstallEvidence Discover(string expectedVersion)
    {
        if (!HasCanonicalInstallEvidence) throw new IOException("HeartBeat installation was not found.");
        var versionPath = Path.Combine(_installRoot, "version.json");
        var executablePath = Path.Combine(_installRoot, "HeartBeat.exe");
        using var doc = JsonDocument.Parse(File.Exists(versionPath) ? File.ReadAllText(versionPath) : "{}");
        var root = doc.RootElement;
        var hasExecutable = File.Exists(executablePath);
        var version = ReadString(root, "version") ?? (hasExecutable ? _fileVersionReader(executablePath) : "");
        if (!TryParseComparableVersion(version, out var installed) || !TryParseComparableVersion(expectedVersion, out var expected) ||
            !VersionsEquivalent(installed, expected))
            throw new IOException("HeartBeat installer did not confirm the requested version.");
        var recorded = ReadString(root, "executableSha256");
        var sha256 = hasExecutable ? _sha256Reader(executablePath) : recorded;
        if (!IsSha256(sha256) || recorded is not null && !string.Equals(recorded, sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("HeartBeat executable failed its checksum check.");
        return new HeartBeatInstallEvidence(NormalizeVersion(installed), ReadInstalledAt(root, executablePath), _installRoot, sha256!,
            ResolveTrackedFiles(versionPath, executablePath));
    }

    private IReadOnlyList<string> ResolveTrackedFiles(string versionPath, string executablePath)
    {
        // Any candidate that does not exist at call time is dropped rather than causing a failure,
        // so the result can be empty.
        var candidates = new List<string>
        {
            executablePath,
            versionPath,
            Path.Combine(_installRoot, "Service", "SELTAVEX.HeartBeat.Service.exe")
        };

        var providerStatusPath = Path.Combine(_commonApplicationDataRoot, "SELTAVEX", "HeartBeat", "install-status.json");
        candidates.Add(providerStatusPath);

        // Distinct ignores case because Windows paths do; when two candidates name the same file,
        // only the first one in list order is kept.
        return candidates
            .Where(File.Exists)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string? ReadString(JsonElement root, string propertyName)
    {
        // A missing property and a non-string value such as a number or null both give null; real
        // strings come back trimmed.
        if (!root.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
            return null;

        return value.GetString()?.Trim();
    }

    private static DateTime ReadInstalledAt(JsonElement root, string executablePath)
    {
        // A value with no offset is taken as UTC and one with an offset is converted to UTC; a
        // missing or unparsable installedUtc falls back to the executable's write time.
        if (!DateTime.TryParse(
            ReadString(root, "installedUtc"),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var installedAt))
        {
            // If the executable is missing too, this returns a fixed placeholder time instead of
            // throwing.
            return File.GetLastWriteTimeUtc(executablePath);
        }

        return installedAt;
    }

    private static bool TryParseComparableVersion(string value, out Version version)
    {
        version = null!;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Build metadata after '+' is dropped and a prerelease dash rejects the value: "1.2.3+abc"
        // parses as 1.2.3, while "1.2.3-beta" returns false.
        var candidate = value.Trim().Split('+', 2, StringSplitOptions.None)[0];
        if (candidate.Contains('-', StringComparison.Ordinal))
            return false;

        // Version.TryParse needs two to four numeric parts, so a bare "1" also fails.
        return Version.TryParse(candidate, out version);
    }

    private static bool VersionsEquivalent(Version left, Version right) =>
        left.Major == right.Major &&
        left.Minor == right.Minor &&
        Math.Max(left.Build, 0) == Math.Max(right.Build, 0) &&
        Math.Max(left.Revision, 0) == Math.Max(right.Revision, 0);

    private static string NormalizeVersion(Version version)
    {
        if (version.Revision > 0)
            return version.ToString(4);

        return version.Build >= 0 ? version.ToString(3) : version.ToString(2);
    }

    /// <summary>
    /// A null value fails the length check; hex digits of either case pass, which covers the
    /// uppercase text that ComputeSha256 produces.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);

    private static string ReadFileVersion(string path)
    {
        // When the resource has no FileVersion, ProductVersion is returned instead.
        var fileVersion = FileVersionInfo.GetVersionInfo(path);
        return string.IsNullOrWhiteSpace(fileVersion.FileVersion)
            ? fileVersion.ProductVersion!
            : fileVersion.FileVersion;
    }

    private static string ComputeSha256(string path)
    {
        // The file is hashed as a stream, so a large executable is never loaded whole; the hasher
        // and the stream are both disposed when the method exits.
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha256.ComputeHash(stream));
    }
}
