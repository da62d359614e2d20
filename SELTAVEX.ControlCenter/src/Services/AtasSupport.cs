/*
 * The parts the ATAS X installer and uninstaller share: where files go (AtasInstallPaths), what a
 * signed ATAS manifest must say (AtasManifestValidator), the installed signed manifest as evidence
 * of ownership (AtasInstalledEvidence), the DLL's metadata identity (AtasAssemblyInspector), the
 * sound files changed with backups (AtasSoundTransaction) and the RSA manifest signature check.
 */
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.ControlCenter.Platforms;
using SELTAVEX.Shared;
using Serilog;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>Destinations inside the ATAS Indicators folder, plus the signed manifest and backups kept per user.</summary>
internal sealed class AtasInstallPaths
{
    public static readonly object OperationLock = new();
    private readonly AtasProductArtifact _artifact;

    /// <param name="stateRoot">Holds manifests and backups; null means %LocalAppData%\IxbeLio\Atas.</param>
    public AtasInstallPaths(AtasDetectionResult detection, string? stateRoot, AtasProductArtifact artifact)
    {
        _artifact = artifact;
        Indicators = Path.GetFullPath(detection.IndicatorsPath ?? throw new InvalidDataException("The ATAS X Indicators folder was not found."));
        Destination = Path.Combine(Indicators, artifact.DllFileName);
        var root = stateRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbeLio", "Atas");
        ManifestPath = Path.Combine(root, artifact.InstallationKey + ".manifest.json");
        Backups = Path.Combine(root, "Backups", artifact.ProductId);
    }

    public string Indicators { get; }
    public string Destination { get; }
    public string ManifestPath { get; }
    public string Backups { get; }

    /// <summary>Maps a manifest destination such as "Indicators/X.ATAS/Sounds/a.wav" into the Indicators folder.</summary>
    public string FileDestination(string destination)
    {
        const string prefix = "Indicators/";
        if (!destination.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("ATAS files must be installed under Indicators/.");
        var full = Path.GetFullPath(Path.Combine(Indicators, destination[prefix.Length..].Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Indicators + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ATAS file destination escapes the Indicators folder.");
        return full;
    }

    /// <summary>Throws when another tracked installation owns any of the destinations.</summary>
    public void RejectOtherTrackedOwner(ILocalDb db, IEnumerable<string> destinations)
    {
        var wanted = destinations.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var record in db.GetAllInstalls())
            if (record.ProductId != _artifact.InstallationKey && db.GetInstalledFiles(record.ProductId).Any(wanted.Contains))
                throw new InvalidDataException($"The ATAS destination is already tracked by {record.ProductId}.");
    }

    /// <summary>Throws when another DLL in the Indicators folder carries this product's assembly or indicator type.</summary>
    public void RejectDuplicateIndicators()
    {
        if (!Directory.Exists(Indicators)) return;
        foreach (var dll in Directory.EnumerateFiles(Indicators, "*.dll"))
            if (!string.Equals(dll, Destination, StringComparison.OrdinalIgnoreCase) && AtasAssemblyInspector.Defines(dll, _artifact))
                throw new InvalidDataException($"Duplicate indicator: {Path.GetFileName(dll)} already defines {_artifact.IndicatorType}.");
    }

    public static bool SameFiles(IReadOnlyList<string> a, IReadOnlyList<string> b)
        => a.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(b.ToHashSet(StringComparer.OrdinalIgnoreCase));

    /// <summary>Writes the signed manifest text through a temp file, so a half-written manifest never stands.</summary>
    public void WriteManifest(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath)!);
        var temp = ManifestPath + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, ManifestPath, true);
    }

    public string NewBackupPath(string extension)
    {
        Directory.CreateDirectory(Backups);
        return Path.Combine(Backups, $"{_artifact.AssemblyName}-{DateTime.UtcNow:yyyyMMddTHHmmssZ}-{Guid.NewGuid():N}{extension}");
    }

    /// <summary>Puts the install row and tracked files back as they were before the operation.</summary>
    public static void RestoreRecord(ILocalDb db, InstalledRecord? record, IReadOnlyList<string> files, AtasProductArtifact artifact)
    {
        db.RemoveInstall(artifact.InstallationKey);
        if (record is not null)
            db.RecordInstall(artifact.InstallationKey, record.Version, record.InstalledAt, record.ProductName, record.PackageFileName,
                record.PackageSha256, record.InstallRoot, record.PackageType, record.SourceReleaseId);
        if (files.Count > 0) db.RecordInstalledFiles(artifact.InstallationKey, files);
    }
}

/// <summary>What a signed ATAS manifest must state for one product artifact.</summary>
internal sealed class AtasManifestValidator(AtasProductArtifact artifact)
{
    public const string PackageType = "atas-x-indicator";

    public static Manifest Parse(string text)
    {
        try { return JsonSerializer.Deserialize<Manifest>(text) ?? throw new InvalidDataException("The manifest is empty."); }
        catch (JsonException ex) { throw new InvalidDataException("The manifest is not valid JSON: " + ex.Message); }
    }

    public void Validate(Manifest manifest, string? expectedProductId, Version launcherVersion)
    {
        // The generic rules apply except its NT8/MT5 file rules; ATAS files are checked by AtasPackageFiles.
        ManifestValidator.ValidateHeader(manifest, expectedProductId ?? artifact.ProductId);
        ManifestValidator.ValidateLauncher(manifest, launcherVersion);
        if (manifest.ProductId != artifact.ProductId) throw new ManifestValidationException($"The package is not {artifact.Name}.");
        if (manifest.Type != PackageType) throw new ManifestValidationException($"Package type must be {PackageType}.");
        var compatibility = manifest.Compatibility;
        if (compatibility?.Tfm != AtasDetector.RequiredTfm || compatibility.AssemblyName != artifact.AssemblyName || compatibility.IndicatorType != artifact.IndicatorType)
            throw new ManifestValidationException("The manifest's ATAS X compatibility does not match " + artifact.Name + ".");
        AtasPackageFiles.Validate(artifact, manifest.Files.Select(f => new AtasPackageFile(f.Source, f.Destination, f.Sha256, f.Size, false)).ToArray(), manifest.MinLauncherVersion ?? "");
    }

    public static bool SameIdentity(AtasProductArtifact a, AtasProductArtifact b)
        => a.ProductId == b.ProductId && a.AssemblyName == b.AssemblyName && a.IndicatorType == b.IndicatorType && a.DllFileName == b.DllFileName;
}

/// <summary>The installed signed manifest, read back as proof of which artifact this Control Center installed.</summary>
internal static class AtasInstalledEvidence
{
    public static (Manifest Manifest, AtasProductArtifact Artifact) Read(string manifestPath, IManifestSignatureVerifier signatures, string productId)
    {
        var text = File.ReadAllText(manifestPath);
        var manifest = AtasManifestValidator.Parse(text);
        if (manifest.Signature is null || !signatures.Verify(text, manifest.Signature))
            throw new InvalidDataException("The installed ATAS manifest signature failed verification.");
        var compatibility = manifest.Compatibility ?? throw new InvalidDataException("The installed ATAS manifest has no compatibility identity.");
        var artifact = AtasProductArtifacts.Validate(new AtasProductArtifact(manifest.ProductId, manifest.ProductName ?? manifest.ProductId,
            compatibility.AssemblyName!, compatibility.IndicatorType!, compatibility.AssemblyName + ".dll"));
        new AtasManifestValidator(artifact).Validate(manifest, productId, new Version(int.MaxValue, 0));
        return (manifest, artifact);
    }
}

/// <summary>Reads a DLL's metadata, without loading it, to prove its assembly and indicator identity.</summary>
internal static class AtasAssemblyInspector
{
    public static void Validate(string path, AtasProductArtifact artifact)
    {
        if (!Defines(path, artifact, requireBoth: true))
            throw new InvalidDataException($"The DLL is not the {artifact.Name} indicator assembly ({artifact.IndicatorType}).");
    }

    /// <summary>True when the DLL is named like the artifact's assembly or holds its indicator type (both, when required).</summary>
    internal static bool Defines(string path, AtasProductArtifact artifact, bool requireBoth = false)
    {
        try
        {
            using var pe = new PEReader(File.OpenRead(path));
            if (!pe.HasMetadata) return false;
            var reader = pe.GetMetadataReader();
            if (!reader.IsAssembly) return false;
            var sameAssembly = reader.GetString(reader.GetAssemblyDefinition().Name) == artifact.AssemblyName;
            var hasType = reader.TypeDefinitions.Select(reader.GetTypeDefinition)
                .Any(t => reader.GetString(t.Namespace) + "." + reader.GetString(t.Name) == artifact.IndicatorType);
            return requireBoth ? sameAssembly && hasType : sameAssembly || hasType;
        }
        catch (BadImageFormatException) { return false; }
    }
}

/// <summary>Adds, replaces or removes the signed WAV sounds, keeping a backup of each file it changes.</summary>
internal sealed class AtasSoundTransaction(AtasInstallPaths paths, IChecksumService checksum) : IDisposable
{
    private readonly List<(string Destination, string? Staged)> _planned = new();
    private readonly List<(string Destination, string? Backup)> _applied = new();

    /// <summary>Stages every new sound, verified against its claim; previous sounds no longer claimed are removed on Apply.</summary>
    public void StageInstall(ZipArchive archive, ManifestFile[] files, ManifestFile[] previous)
    {
        foreach (var file in files)
        {
            var entry = archive.GetEntry(file.Source) ?? throw new InvalidDataException("Missing signed sound " + file.Source + ".");
            if (entry.Length != file.Size || entry.Length > AtasPackageFiles.MaximumSoundBytes) throw new InvalidDataException("Sound size does not match the signed manifest.");
            using var stream = new MemoryStream();
            using (var source = entry.Open()) source.CopyTo(stream);
            var bytes = stream.ToArray();
            AtasPackageFiles.ValidateWave(bytes);
            var staged = Path.Combine(Path.GetTempPath(), $"seltavex-atas-{Guid.NewGuid():N}.wav");
            _planned.Add((paths.FileDestination(file.Destination), staged));
            File.WriteAllBytes(staged, bytes);
            if (!string.Equals(checksum.ComputeSha256(staged), file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Sound SHA256 does not match the signed manifest.");
        }
        foreach (var old in previous.Select(f => paths.FileDestination(f.Destination)))
            if (!_planned.Any(p => string.Equals(p.Destination, old, StringComparison.OrdinalIgnoreCase))) _planned.Add((old, null));
    }

    public void StageUninstall(ManifestFile[] files)
    {
        foreach (var file in files) _planned.Add((paths.FileDestination(file.Destination), null));
    }

    public void Apply()
    {
        foreach (var (destination, staged) in _planned)
        {
            string? backup = null;
            if (File.Exists(destination))
            {
                backup = paths.NewBackupPath(".wav");
                File.Copy(destination, backup);
            }
            _applied.Add((destination, backup));
            if (staged is null) { if (backup is not null) File.Delete(destination); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(staged, destination, true);
        }
    }

    /// <summary>Undoes the applied changes in reverse order: backups are copied back, new files deleted.</summary>
    public void Rollback()
    {
        for (var i = _applied.Count - 1; i >= 0; i--)
        {
            var (destination, backup) = _applied[i];
            if (backup is null) { if (File.Exists(destination)) File.Delete(destination); }
            else File.Copy(backup, destination, true);
        }
        _applied.Clear();
    }

    public void Dispose()
    {
        foreach (var staged in _planned.Select(p => p.Staged).OfType<string>())
            try { File.Delete(staged); } catch (IOException) { }
    }
}

/// <summary>Checks a manifest's RSA SHA-256 PKCS#1 signature over its canonical bytes without the signature property.</summary>
public sealed class RsaManifestSignatureVerifier(string? publicKeyPem, ILogger? log) : IManifestSignatureVerifier
{
    public bool Verify(string manifestText, string signature)
    {
        // Without a configured public key nothing can be proven, so every manifest is refused.
        if (string.IsNullOrWhiteSpace(publicKeyPem) || string.IsNullOrWhiteSpace(signature)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(CanonicalJson.BytesWithoutSignature(manifestText), Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException or JsonException)
        {
            (log ?? Log.Logger).Warning(ex, "Manifest signature could not be verified");
            return false;
        }
    }
}
