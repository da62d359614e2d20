/*
 * Defines immutable positional records that carry the outcomes of sign-in steps (link start and
 * poll, browser sign-in start and poll, password set, reset-link send) and of file backups, plus
 * the contract for a local install store. Start results pair a success flag with a session id,
 * poll interval and expiry in seconds, while poll results report a status enum; in every result
 * the error or message text defaults to null when omitted. A backup record groups original/backup
 * path pairs under one backup directory. The store contract is keyed by product id: it upserts
 * install rows, keeps a per-product file list, drops rows on removal, and has two legacy-cleanup
 * members with default bodies. Being records, all result types compare by value, so two results
 * with equal fields are equal.
 */
using System.Text.Json.Nodes;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>
/// Result of <see cref="IAuthService.StartMagicLinkAsync"/>. Tells the
/// caller the session id (for polling), the poll interval the edge function
/// wants, the expiry budget, and whether the request succeeded at all.
/// </summary>
public sealed record MagicLinkStartResult(
    bool Success,
    string? SessionId,
    int PollIntervalSeconds,
    int ExpiresInSeconds,
    string? ErrorMessage = null);

/// <summary>
/// Result of <see cref="IAuthService.PollMagicLinkAsync(string)"/>. The bootstrap
/// method handles the full sequence (poll → consume → setSession) and
/// returns one of these statuses when done.
/// </summary>
public sealed record MagicLinkPollResult(
    MagicLinkPollStatus Status,
    string? ErrorMessage = null);

/// <summary>
/// Result of <see cref="IAuthService.StartWhopOAuthAsync"/>. In the browser-hop
/// flow the same <paramref name="SessionId"/> drives both the OAuth start and
/// the subsequent poll of mode=consume.
/// </summary>
public sealed record WhopOAuthStartResult(
    bool Success,
    string? SessionId,
    string? AuthorizationUrl,
    int PollIntervalSeconds,
    int ExpiresInSeconds,
    string? ErrorMessage = null);

/// <summary>
/// Result of <see cref="IAuthService.PollWhopOAuthAsync(string)"/>. Shared by every
/// OAuth provider (Whop today, Google later) — they all land on the same
/// fl_whop_oauth_states row with the same status semantics.
/// </summary>
public sealed record WhopOAuthPollResult(
    WhopOAuthPollStatus Status,
    string? ErrorMessage = null);

/// <summary>
/// Result of <see cref="IAuthService.SetPasswordAsync"/>.
/// </summary>
public sealed record SetPasswordResult(
    bool Success,
    string? ErrorMessage = null);

/// <summary>
/// Result of <see cref="IAuthService.RequestPasswordResetAsync"/>.
/// </summary>
public sealed record PasswordResetLinkResult(
    bool Success,
    string? Message = null);

/// <summary>
/// Record written to <c>%ProgramData%\BrameVelNode\backups\&lt;ISO-stamp&gt;\</c>
/// at the start of every download cycle. One record per <c>Backup</c> call.
/// </summary>
public sealed record BackupRecord(
    string BackupDir,
    IReadOnlyList<BackedUpFile> Files);

/// <summary>
/// A pair of paths: where the source sat before the operation, and the
/// backup copy we kept (or moved). Mirrors the AHK <c>backupMap</c> entries
/// (<c>cur "||" bak "||" src</c>) but in a typed record.
/// </summary>
public sealed record BackedUpFile(string OriginalPath, string BackupPath);

/// <summary>
/// Local registry tracking which products are installed at which version.
/// Mirrors <c>[InstalledVersions]</c> from <c>Updater/ControlCenter.conf</c> —
/// but unlike that INI (which only records the version per product) this
/// SQLite store also remembers the package file name + SHA-256 so the
/// Uninstall path can set the right registry key and, where relevant, hand
/// off to the AHK runtime for the EXE uninstall flow.
///
/// Database file: <c>%ProgramData%\BrameVelNode\cache\inventory.db</c>
/// Schema is created on first open.
/// </summary>
public interface ILocalDb
{
    /// <summary>Upserts an install record. Called after a successful download + install.</summary>
    /// <param name="productId">Catalog product id (also the on-disk subdirectory).</param>
    /// <param name="version">Installed version (e.g. <c>2.0.039-upd-193</c>).</param>
    /// <param name="installedAt">UTC timestamp of the install run.</param>
    /// <param name="productName">Human-readable name from the catalog.</param>
    /// <param name="packageFileName">
    /// The EXE/ZIP filename (e.g. <c>flc_node_backend-installer-win-x64-…zip</c>).
    /// Drives the Uninstall Registry key suffix lookup against
    /// <c>HKCU\…\Uninstall\&lt;packageFileName without extension&gt;</c>.
    /// </param>
    /// <param name="packageSha256">SHA-256 of the package file as the API reported.</param>
    /// <param name="installRoot">Directory where the package was extracted / copied.</param>
    /// <param name="packageType">Manifest packageType (zip / exe / msi / iss). Long-tail diagnostic.</param>
    /// <param name="sourceReleaseId">Backend release id (currently informational only).</param>
    void RecordInstall(
        string productId,
        string version,
        DateTime installedAt,
        string? productName = null,
        string? packageFileName = null,
        string? packageSha256 = null,
        string? installRoot = null,
        string? packageType = null,
        string? sourceReleaseId = null);

    /// <summary>Returns the install row for a product, or <c>null</c> if never installed (or after <see cref="RemoveInstall"/>).</summary>
    InstalledRecord? GetInstall(string productId);

    /// <summary>All known installs, alphabetical by ProductId. Used by the installed-products list.</summary>
    IReadOnlyList<InstalledRecord> GetAllInstalls();

    /// <summary>
    /// Records the exact destination files for an install. The set is authoritative
    /// for safe uninstall: files are removed only if still reachable from the recorded
    /// per-user install roots.
    /// </summary>
    void RecordInstalledFiles(string productId, IReadOnlyList<string> destinationPaths);

    /// <summary>Returns the exact installed file set learned during install.</summary>
    IReadOnlyList<string> GetInstalledFiles(string productId);

    /// <summary>Drops the product from the registry. Called after a successful uninstall.</summary>
    void RemoveInstall(string productId);

    /// <summary>
    /// Default interface method with an empty body: an implementation that does not override it
    /// accepts the call and keeps nothing, so callers can invoke it on any ILocalDb without a
    /// capability check. As with any C# default interface member, the body is reached only through
    /// an ILocalDb-typed reference, not through a variable of the implementing class unless that
    /// class declares its own member. The arguments tie one removed legacy file to its product, its
    /// old location, the copy kept at backupPath, the removal time and a free-text reason.
    /// </summary>
    void RecordLegacyCleanupFile(
        string productId,
        string legacyFileName,
        string originalPath,
        string backupPath,
        DateTime removedAt,
        string reason)
    {
    }

    /// <summary>
    /// The default returns the shared empty array from Array.Empty, never null, so callers can
    /// iterate the result directly. Without an override, whatever was passed to
    /// RecordLegacyCleanupFile is not returned here; the result is empty for every product id. An
    /// implementation that stores cleanup rows must override both members together.
    /// </summary>
    IReadOnlyList<LegacyCleanupRecord> GetLegacyCleanupFiles(string productId) => Array.Empty<LegacyCleanupRecord>();
}
