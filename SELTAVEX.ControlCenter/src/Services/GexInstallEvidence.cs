/*
 * Checks that the GEX installation under a root matches an expected version and returns the six
 * files that prove it. ReadFiles reads the version.json receipt and requires its product id and
 * version to match. It confines the active release to the root's releases folder and requires
 * every expected file to exist and the NT8 assembly's SHA-256 to equal the receipt's value. Any
 * mismatch throws IOException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SELTAVEX.ControlCenter.Services;

internal static class GexInstallEvidence
{
    internal static string InstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "SELTAVEX", "GEX");

    internal static IReadOnlyList<string> ReadFiles(string root, string expectedVersion)
    {
        var receipt = Path.Combine(root, "version.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(receipt));
        var r = doc.RootElement;
        if (r.GetProperty("productId").GetString() != "seltavex-gex" ||
            r.GetProperty("version").GetString() != expectedVersion)
            throw new IOException("SELTAVEX GEX installer did not confirm the requested version.");
        var assembly = r.GetProperty("nt8AssemblyPath").GetString()!;
        var release = Path.GetFullPath(r.GetProperty("activeRelease").GetString()!);
        // The trailing separator makes the prefix test reject sibling folders such as releases-old
        // that share the name's prefix.
        var releases = Path.GetFullPath(Path.Combine(root, "releases")) + Path.DirectorySeparatorChar;
        if (!release.StartsWith(releases, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(assembly), "SELTAVEXGex.dll", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid SELTAVEX GEX installation paths.");
        var paths = new[] { receipt, assembly, Path.Combine(root, "tools", "nssm.exe"),
            Path.Combine(release, "runtime", "python.exe"), Path.Combine(release, "app", "monitor.py"),
            Path.Combine(release, "app", "SeltavexGexServiceLicense.exe") };
        if (paths.Any(p => !File.Exists(p))) throw new IOException("SELTAVEX GEX installation is incomplete.");
        using var stream = File.OpenRead(assembly);
        // Case is ignored because ToHexString yields uppercase while the receipt's case is not
        // fixed.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)),
            r.GetProperty("assemblySha256").GetString(), StringComparison.OrdinalIgnoreCase))
            throw new IOException("SELTAVEX GEX installed assembly failed its checksum check.");
        return paths;
    }

    internal static string? FindUninstaller()
    {
        // Only the exact unins000.exe under Program Files\SELTAVEX\GEX is accepted; anything else
        // yields null.
        var exact = Path.Combine(InstallRoot, "unins000.exe");
        return File.Exists(exact) ? exact : null;
    }
}
