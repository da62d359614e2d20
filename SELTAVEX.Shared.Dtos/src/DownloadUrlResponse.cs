/*
 * Immutable record of a URL with its expiry, plus an optional hash and version.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

public sealed record DownloadUrlResponse(string Url, DateTime ExpiresAt)
{
    public string? Sha256 { get; init; }
    public string? MinLauncherVersion { get; init; }
}
