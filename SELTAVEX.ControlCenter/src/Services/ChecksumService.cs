/*
 * Produces lowercase hex SHA-256 digests; the file overload opens the file read-only and delegates
 * to the stream overload, which reads to end of stream.
 */
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>Computes and compares SHA-256 checksums for files and streams.</summary>
public sealed class ChecksumService : IChecksumService
{
    /// <summary>Opens <paramref name="filePath"/> for reading and returns its SHA-256 as a lowercase hex string.</summary>
    public string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return ComputeSha256(stream);
    }

    /// <summary>
    /// Hashes <paramref name="stream"/> from its current position to end-of-stream.
    /// Convert.ToHexString returns uppercase, so the result is lowercased for
    /// compatibility with server-supplied checksums.
    /// </summary>
    public string ComputeSha256(Stream stream)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(stream);
        // The 32-byte digest becomes 64 hex characters, lowercased so ordinal comparisons with
        // lowercase expected values match.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
