/*
 * The service contracts the view models and installers are written against, with the small
 * records and enums they exchange.
 */
using System.IO.Compression;
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>
/// This is a record, so AuthenticatedHttpHandler builds the refreshed tokens with a
/// with-expression, and equality compares all four fields.
/// </summary>
public sealed record StoredTokens(string AccessToken, string RefreshToken, DateTime AccessTokenExpiresAt, string Email);

/// <summary>
/// InstallRoot may be null, in which case ProductUninstaller falls back to the detected NinjaTrader
/// 8 folder.
/// </summary>
public sealed record InstalledRecord(string ProductId, string Version, DateTime InstalledAt, string? ProductName,
    string? PackageFileName, string? PackageSha256, string? InstallRoot, string? PackageType, string? SourceReleaseId);

public sealed record LegacyCleanupRecord(string ProductId, string LegacyFileName, string OriginalPath, string BackupPath,
    DateTime RemovedAt, string Reason);

public sealed record UninstallResult(bool Success, string Message, string? ProductId);

/// <summary>
/// PathExists is about the bin\Custom subfolder, not Path itself.
/// </summary>
public sealed record Nt8DetectionResult(string Path, bool PathExists, bool IsRunning);

public sealed record Mt5DetectionResult(string DataPath, string? OriginPath, bool PathExists, bool IsRunning);

/// <summary>
/// AuthService casts this enum to WhopOAuthPollStatus by underlying value. Both enums must keep the
/// same members in the same order.
/// </summary>
public enum MagicLinkPollStatus { Pending, SignedIn, Expired, Failed }

/// <summary>
/// This must match MagicLinkPollStatus member for member. For example, a SignedIn value of 1 must
/// be SignedIn in both.
/// </summary>
public enum WhopOAuthPollStatus { Pending, SignedIn, Expired, Failed }

public enum BridgeAutoInstallOutcome { NotEntitled, NothingToDo, DeferredNt8Running, Installed, Failed }

public enum LicenseRefreshOutcome { Refreshed, Failed }

public interface IBrowserLauncher { void Open(string url); }

public interface ILogReader { IReadOnlyList<LogEntry> Read(); }

public interface IBackupService
{
    /// <summary>
    /// PackageInstaller passes manifest destinations as the relative paths. ProductUninstaller
    /// passes paths relative to the install root.
    /// </summary>
    BackupRecord CreateBackup(string productId, IEnumerable<(string fullPath, string relativePath)> files);
    /// <summary>
    /// Installers call this only with a record returned by CreateBackup, after a failed write or
    /// delete.
    /// </summary>
    void Restore(BackupRecord record);
}

public interface IChecksumService
{
    string ComputeSha256(string filePath);
    /// <summary>
    /// The stream overload checks zip entries without extracting them. The path overload hashes
    /// whole files, such as the package zip.
    /// </summary>
    string ComputeSha256(Stream stream);
}

/// <summary>
/// The launcher version given is the installer's own, taken from the assembly or injected.
/// </summary>
public interface IManifestValidator { void Validate(Manifest manifest, string? expectedProductId, Version? installedLauncherVersion); }

public interface IManifestSignatureVerifier { bool Verify(string manifestText, string signature); }

public interface IMt5Detector { Mt5DetectionResult Detect(); }

public interface INt8Detector { Nt8DetectionResult Detect(); }

public interface IAtasDetector { AtasDetectionResult Detect(); }

public interface IMachineFingerprint { string Compute(); }

/// <summary>
/// Sign-in saves through SavePersistent or SaveSessionOnly. A token refresh saves through Save.
/// </summary>
public interface ITokenStorage
{
    StoredTokens? Load();
    void Save(StoredTokens tokens);
    void SavePersistent(StoredTokens tokens);
    void SaveSessionOnly(StoredTokens tokens);
    /// <summary>
    /// After a failed refresh this is handed the tokens that request used.
    /// </summary>
    bool ClearIfCurrent(StoredTokens expected);
    void Clear();
}

public interface IAutoUninstaller { Task<AutoUninstallResult> RunAsync(CancellationToken ct = default); }

public interface IBridgeAutoInstaller { Task<BridgeAutoInstallOutcome> EnsureInstalledAsync(CancellationToken ct = default); }

public interface IPackageInstaller
{
    Task<InstallResult> InstallAsync(string zipPath, string? expectedProductId = null,
        bool consentAlreadyGranted = false, bool applyPlatformOnlyArtifacts = true);
}

public interface IAtasPackageInstaller
{
    Task<InstallResult> InstallAsync(string zipPath, string? expectedProductId = null, bool silent = false);
}

public interface IAtasProductUninstaller { Task<UninstallResult> UninstallAsync(CancellationToken ct = default); }

public interface IProductUninstaller { Task<UninstallResult> UninstallAsync(string productId, string productName); }

/// <summary>
/// Returns null both when the product has no row and when any file recorded for it is missing.
/// </summary>
public interface IInstallStateVerifier { InstalledRecord? GetVerifiedInstall(string productId); }

public interface IWindowsUtilityInstaller
{
    bool CanHandle(Product product);
    Task<InstallResult> InstallAsync(string installerPath, Product product);
}

public interface ILicenseRefresher { Task<LicenseRefreshOutcome> RefreshLicenseAsync(CancellationToken ct = default); }

public interface INinjaTraderProcessManager
{
    bool IsRunning();
    int RequestClose();
}

public interface INinjaTraderProcessProvider { IReadOnlyList<INinjaTraderProcessHandle> GetProcesses(); }

/// <summary>
/// On Windows this is implemented by WindowsNinjaTraderProcessHandle, which disposes its Process
/// along with itself.
/// </summary>
public interface INinjaTraderProcessHandle : IDisposable
{
    bool HasExited { get; }
    IntPtr MainWindowHandle { get; }
    string ProcessName { get; }
    int Id { get; }
    bool CloseMainWindow();
}
