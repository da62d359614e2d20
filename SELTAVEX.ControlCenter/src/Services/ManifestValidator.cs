/*
 * Checks a package manifest and throws ManifestValidationException at the first rule that fails;
 * it returns normally when every rule passes. It checks the manifest version, product id, version
 * string and file list, then each file's paths, destination folder, extensions and uniqueness, and
 * finally the minimum launcher version. The package type chooses one of two rule sets for
 * destination folders and allowed extensions.
 */
using System.IO;
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

public sealed class ManifestValidator : IManifestValidator
{
    private static readonly HashSet<string> AllowedNt8PackageExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        { ".dll", ".cs", ".xml", ".json", ".config", ".txt", ".pdb" };

    private static readonly HashSet<string> AllowedMt5PackageExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        { ".dll", ".ex5" };

    /// <summary>
    /// A null expectedProductId skips the id check; otherwise the ids must match exactly, case
    /// included. The launcher check runs only when MinLauncherVersion parses, so a missing or
    /// malformed minimum never rejects.
    /// </summary>
    public void Validate(Manifest manifest, string? expectedProductId, Version? installedLauncherVersion)
    {
        ValidateHeader(manifest, expectedProductId);
        ValidateFiles(manifest);
        ValidateLauncher(manifest, installedLauncherVersion);
    }

    /// <summary>The rules every package type shares: manifest version, product id, version string and a non-empty file list.</summary>
    internal static void ValidateHeader(Manifest manifest, string? expectedProductId)
    {
        if (manifest.ManifestVersion != 1)
            throw new ManifestValidationException($"Unsupported manifestVersion: {manifest.ManifestVersion}");

        if (expectedProductId is not null &&
            !string.Equals(manifest.ProductId, expectedProductId, StringComparison.Ordinal))
        {
            throw new ManifestValidationException(
                $"productId mismatch: expected '{expectedProductId}', got '{manifest.ProductId}'");
        }

        if (!Version.TryParse(manifest.Version, out _))
            throw new ManifestValidationException($"Invalid version string: '{manifest.Version}'");

        if (manifest.Files is null || manifest.Files.Count == 0)
            throw new ManifestValidationException("Manifest has no files");
    }

    private static void ValidateFiles(Manifest manifest)
    {
        bool isMt5 = IsMt5Package(manifest.Type);
        var destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            ValidateRelativePath(file.Source, "source");
            ValidateDestinationPath(file.Destination, isMt5);
            ValidateAllowedExtension(file.Source, "source", isMt5);
            ValidateAllowedExtension(file.Destination, "destination", isMt5);

            // Separators are unified and the set ignores case, so templates\A.xml and
            // templates/a.XML count as the same destination.
            string destinationKey = file.Destination.Replace('\\', '/');
            if (!destinations.Add(destinationKey))
                throw new ManifestValidationException($"Duplicate destination in manifest: '{file.Destination}'");
        }
    }

    internal static void ValidateLauncher(Manifest manifest, Version? installedLauncherVersion)
    {
        if (Version.TryParse(manifest.MinLauncherVersion, out var minVersion) &&
            installedLauncherVersion < minVersion)
        {
            throw new ManifestValidationException(
                $"Launcher {installedLauncherVersion} is older than the package's required minimum {minVersion}");
        }
    }

    /// <summary>
    /// Rejects empty, rooted, any path containing a colon, and any "." or ".." segment after
    /// splitting on both separators; bin/Custom/../x.dll fails.
    /// </summary>
    private static void ValidateRelativePath(string path, string label)
    {
        if (string.IsNullOrEmpty(path))
            throw new ManifestValidationException($"Empty {label} path");
        if (Path.IsPathRooted(path))
            throw new ManifestValidationException($"Absolute {label} path not allowed: '{path}'");
        if (path.Contains(':'))
            throw new ManifestValidationException($"Drive letter in {label} path not allowed: '{path}'");
        foreach (var segment in path.Replace('\\', '/').Split('/'))
            if (segment == ".." || segment == ".")
                throw new ManifestValidationException($"Path traversal segment in {label} path: '{path}'");
    }

    private static void ValidateDestinationPath(string destination, bool isMt5)
    {
        ValidateRelativePath(destination, "destination");
        string normalized = destination.Replace('\\', '/');
        // Prefixes are compared case-sensitively after normalizing separators, so BIN/Custom/x.dll
        // is rejected.
        if (isMt5
            ? !normalized.StartsWith("MQL5/Indicators/", StringComparison.Ordinal) &&
              !normalized.StartsWith("MQL5/Libraries/", StringComparison.Ordinal)
            : !normalized.StartsWith("bin/Custom/", StringComparison.Ordinal) &&
              !normalized.StartsWith("templates/", StringComparison.Ordinal))
        {
            throw new ManifestValidationException(isMt5
                ? $"MT5 destination must be under MQL5/Indicators/ or MQL5/Libraries/: '{destination}'"
                : $"Destination must be under bin/Custom/ or templates/: '{destination}'");
        }
    }

    private static void ValidateAllowedExtension(string path, string label, bool isMt5)
    {
        // GetExtension takes only the last extension, so x.dll.txt is checked as .txt. A name
        // without one yields an empty string, which neither set contains.
        string extension = Path.GetExtension(path);
        var allowed = isMt5 ? AllowedMt5PackageExtensions : AllowedNt8PackageExtensions;
        if (!allowed.Contains(extension))
            throw new ManifestValidationException($"Unsupported {label} file extension: '{path}'");
    }

    /// <summary>
    /// A null type, or one not starting with mt5- in any case, selects the default rule set.
    /// </summary>
    internal static bool IsMt5Package(string? packageType) =>
        packageType?.StartsWith("mt5-", StringComparison.OrdinalIgnoreCase) == true;
}
