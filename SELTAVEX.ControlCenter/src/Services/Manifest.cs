/*
 * The manifest.json that every product package carries at its root, with the exception that
 * manifest validation throws.
 */
using System.Text.Json.Serialization;
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

public sealed record Manifest(
    [property: JsonPropertyName("manifestVersion")] int ManifestVersion,
    [property: JsonPropertyName("productId")] string ProductId,
    [property: JsonPropertyName("productName")] string? ProductName,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("minLauncherVersion")] string? MinLauncherVersion,
    [property: JsonPropertyName("files")] IReadOnlyList<ManifestFile> Files,
    [property: JsonPropertyName("compatibility")] AtasManifestCompatibility? Compatibility = null,
    [property: JsonPropertyName("signature")] string? Signature = null);

public sealed record ManifestFile(
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("destination")] string Destination,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size);

public sealed class ManifestValidationException(string message) : Exception(message);

/// <summary>Checks a downloaded package against the SHA-256 the API reported for it.</summary>
public static class PackageDownloadIntegrity
{
    /// <summary>
    /// A mismatch deletes the file and throws. An installer (.exe) is never kept without a
    /// checksum to prove it; other packages carry their own signed manifest hashes.
    /// </summary>
    public static void Verify(string path, string? expectedSha256, bool requireChecksum)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            if (!requireChecksum) return;
            File.Delete(path);
            throw new InvalidDataException("The download has no checksum to verify it.");
        }
        if (string.Equals(new ChecksumService().ComputeSha256(path), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase)) return;
        File.Delete(path);
        throw new InvalidDataException("The downloaded package failed its SHA-256 check.");
    }
}

/// <summary>The VPS call to action a product card shows, trimmed and with blank parts dropped.</summary>
public sealed record VpsCtaCopy(string? Text, string? ButtonText, string? Url)
{
    public static VpsCtaCopy Normalize(SELTAVEX.Shared.Dtos.VpsCtaDto dto) =>
        new(Clean(dto.Text), Clean(dto.ButtonText), Clean(dto.Url));

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
