/*
 * Runs ATAS X install, integrity checks and removal end to end over packages built in memory. A
 * dynamic assembly defines the indicator type, and its SHA-256 and size go into a manifest. That
 * manifest is signed with a per-test RSA key over the signature-free bytes from CanonicalJson.
 * Detector creates an ATAS X install folder, whose runtime config names net10.0, with an ATAS data
 * folder beside it; that detector feeds AtasPackageInstaller and AtasProductUninstaller. Two tests
 * join the StubSession product list with its signed ATAS catalog, and all tests share one temp
 * root that Dispose deletes along with the key.
 */
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.ControlCenter.Platforms;
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.Shared;

namespace SELTAVEX.ControlCenter.Tests;

/// <summary>ATAS X install, integrity and removal as the ATAS page runs them, over a package signed by a key made for the test.</summary>
public sealed class AtasTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp root and
    /// databases.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("seltavex-atas-").FullName;
    /// <summary>
    /// Only packages signed with this key pass a verifier built from its exported public key.
    /// </summary>
    private readonly RSA _key = RSA.Create(2048);
    /// <summary>
    /// Beacon supplies every name the package must agree on: assembly, indicator type, DLL file,
    /// destination, product id and installation key.
    /// </summary>
    private readonly AtasProductArtifact _artifact = AtasProductArtifacts.Beacon;

    public void Dispose() { _key.Dispose(); Directory.Delete(_temp, true); }

    private AtasDetector Detector()
    {
        // CreateDirectory does nothing if the folder already exists, so calling Detector more than
        // once in a test reuses the same folders.
        var install = Directory.CreateDirectory(Path.Combine(_temp, "ATAS X")).FullName;
        // The manifest's compatibility block below also names net10.0, so the detector and the
        // package agree on the target framework.
        File.WriteAllText(Path.Combine(install, "OFT.Platform.runtimeconfig.json"), """{"runtimeOptions":{"tfm":"net10.0"}}""");
        return new AtasDetector(install, Directory.CreateDirectory(Path.Combine(_temp, "ATAS")).FullName, () => false);
    }

    /// <summary>A zip holding a DLL that defines the indicator type and a manifest signed over its canonical bytes.</summary>
    private string Package(string version, Func<string, string>? tamper = null)
    {
        // PersistedAssemblyBuilder saves a real assembly to a stream, so the DLL in the package
        // defines a type with the exact indicator name.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(_artifact.AssemblyName), typeof(object).Assembly);
        assembly.DefineDynamicModule(_artifact.AssemblyName).DefineType(_artifact.IndicatorType, TypeAttributes.Public).CreateType();
        using var dll = new MemoryStream();
        // The DLL bytes are captured once here. The hash, the size and the zip entry below all
        // come from this one stream.
        assembly.Save(dll);
        var manifest = new JsonObject
        {
            ["manifestVersion"] = 1, ["productId"] = _artifact.ProductId, ["productName"] = _artifact.Name, ["version"] = version,
            ["type"] = "atas-x-indicator", ["minLauncherVersion"] = "1.0.0",
            ["files"] = new JsonArray(new JsonObject
            {
                ["source"] = _artifact.DllFileName, ["destination"] = _artifact.Destination,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(dll.ToArray())), ["size"] = dll.Length,
            }),
            ["compatibility"] = new JsonObject { ["tfm"] = "net10.0", ["assemblyName"] = _artifact.AssemblyName, ["indicatorType"] = _artifact.IndicatorType },
        };
        // The signature covers the canonical bytes with the signature field excluded, so adding
        // the field afterwards does not change what was signed. The scheme is SHA-256 with PKCS#1
        // v1.5 padding.
        manifest["signature"] = Convert.ToBase64String(_key.SignData(CanonicalJson.BytesWithoutSignature(manifest.ToJsonString()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // A GUID in the file name lets one test build several packages of the same version without
        // name clashes.
        var zip = Path.Combine(_temp, $"{version}-{Guid.NewGuid():N}.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
                writer.Write((tamper ?? (t => t))(manifest.ToJsonString()));
            using var entry = archive.CreateEntry(_artifact.DllFileName).Open();
            entry.Write(dll.ToArray());
        }
        return zip;
    }

    /// <summary>The ATAS page's join: the catalog counts only when the manifest key proves its signature, and its entry is the card's release.</summary>
    private static async Task<AtasProductCard> CatalogCard(StubSession session, string publicKeyPem, AtasDetector detector)
    {
        // First throws if the product list has no entry with the Beacon id.
        var product = (await session.Api.GetProductsAsync()).Products.First(p => p.Id == AtasProductArtifacts.Beacon.ProductId);
        var (catalog, text) = await session.Api.GetAtasCatalogAsync();
        // The signature is checked against the raw response text, not against re-serialized JSON.
        // If the check fails, release stays null and the card has nothing to install.
        var release = new RsaManifestSignatureVerifier(publicKeyPem, null).Verify(text, catalog.Signature) ? catalog.Products.FirstOrDefault(r => r.ProductId == product.Id) : null;
        // The last argument is the version of the assembly that holds AtasPackageInstaller.
        return new AtasProductCard(AtasProductArtifacts.Beacon, release, null, true, product.AccessAllowed, detector.Detect().IsCompatible, typeof(AtasPackageInstaller).Assembly.GetName().Version);
    }

    [Fact]
    public async Task Catalog_signed_with_the_manifest_key_gives_the_card_a_release_whose_package_installs()
    {
        await using var session = await StubSession.SignedInAsync();
        var detector = Detector();
        // The public key is read from the test output folder. The test passes only if both the
        // catalog and the package it serves were signed with the matching private key.
        var key = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "keys", "stub-manifest-key.pub.pem"));
        var card = await CatalogCard(session, key, detector);
        Assert.True(card.CanAct);
        Assert.Equal("INSTALL", card.ActionLabel);

        var zip = Path.Combine(_temp, "seltavex-core.zip");
        await session.Api.DownloadPackageAsync(card.Id, zip);
        using var db = new LocalDb(Path.Combine(_temp, "launcher.db"));
        // expectedRelease ties the install to the catalog entry on the card. The installer is
        // given the same public key that accepted the catalog.
        var result = await new AtasPackageInstaller(detector, new ChecksumService(), new RsaManifestSignatureVerifier(key, null), db, Path.Combine(_temp, "state"),
            productId: card.Id, expectedRelease: card.Release).InstallAsync(zip, card.Id);
        Assert.True(result.Success, result.Message);
        Assert.True(File.Exists(Path.Combine(_temp, "ATAS", "Indicators", _artifact.DllFileName)));
        // The install record is keyed by InstallationKey rather than the product id, and it holds
        // the catalog release's version.
        Assert.Equal(card.Release!.Version, db.GetInstall(_artifact.InstallationKey)?.Version);
    }

    [Fact]
    public async Task Catalog_under_another_key_is_refused_and_the_card_has_no_release()
    {
        await using var session = await StubSession.SignedInAsync();
        // The per-test key did not sign the catalog, so verification fails and the join yields no
        // release.
        var card = await CatalogCard(session, _key.ExportSubjectPublicKeyInfoPem(), Detector());
        Assert.Null(card.Release);
        Assert.False(card.CanAct);
        Assert.Equal("UNAVAILABLE", card.ActionLabel);
    }

    [Fact]
    public async Task Signed_package_installs_verifies_and_uninstalls_from_the_indicators_folder()
    {
        var detector = Detector();
        var signatures = new RsaManifestSignatureVerifier(_key.ExportSubjectPublicKeyInfoPem(), null);
        using var db = new LocalDb(Path.Combine(_temp, "launcher.db"));
        var state = Path.Combine(_temp, "state");
        var installer = new AtasPackageInstaller(detector, new ChecksumService(), signatures, db, state, productId: _artifact.ProductId);

        var installed = await installer.InstallAsync(Package("1.2.0"), _artifact.ProductId);
        Assert.True(installed.Success, installed.Message);
        var dll = Path.Combine(_temp, "ATAS", "Indicators", _artifact.DllFileName);
        Assert.True(File.Exists(dll));
        var files = db.GetInstalledFiles(_artifact.InstallationKey);
        // Integrity is passed in as whether every recorded file still exists. All would also
        // return true if no files had been recorded.
        var card = new AtasProductCard(_artifact, null, db.GetInstall(_artifact.InstallationKey)?.Version, files.All(File.Exists), true, true, new Version(1, 0, 0));
        Assert.Equal("1.2.0", card.InstalledVersion);
        Assert.True(card.IntegrityVerified);

        // Installing 1.3.0 over 1.2.0 with the same installer replaces the record rather than
        // failing on the existing install.
        var updated = await installer.InstallAsync(Package("1.3.0"), _artifact.ProductId);
        Assert.True(updated.Success, updated.Message);
        Assert.Equal("1.3.0", db.GetInstall(_artifact.InstallationKey)?.Version);

        // The uninstaller takes the same state folder and verifier. It must remove both the DLL
        // and every database record for the installation key.
        var removed = await new AtasProductUninstaller(detector, new ChecksumService(), db, state, productId: _artifact.ProductId, signatures: signatures).UninstallAsync();
        Assert.True(removed.Success, removed.Message);
        Assert.False(File.Exists(dll));
        Assert.Null(db.GetInstall(_artifact.InstallationKey));
        Assert.Empty(db.GetInstalledFiles(_artifact.InstallationKey));
    }

    [Fact]
    public async Task Tampered_unsigned_or_too_new_packages_are_refused_and_leave_nothing()
    {
        var detector = Detector();
        using var db = new LocalDb(Path.Combine(_temp, "launcher.db"));
        // This local factory lets each case vary the verifier key and the launcher version while
        // sharing one database and detector.
        AtasPackageInstaller Installer(string? key, Version? launcher = null)
            => new(detector, new ChecksumService(), new RsaManifestSignatureVerifier(key, null), db, Path.Combine(_temp, "state"), launcher);
        var key = _key.ExportSubjectPublicKeyInfoPem();
        var cases = new[]
        {
            (Installer(key), Package("1.2.0", t => t.Replace("\"1.2.0\"", "\"9.9.9\"")), "signature"),
            (Installer(null), Package("1.2.0"), "signature"),
            (Installer(key, new Version(0, 9)), Package("1.2.0"), "older than"),
        };
        foreach (var (installer, zip, reason) in cases)
        {
            var result = await installer.InstallAsync(zip, _artifact.ProductId);
            Assert.False(result.Success);
            Assert.Contains(reason, result.Message);
        }
        // No case may create the Indicators folder, which shows that every refusal happens before
        // any file is written.
        Assert.False(Directory.Exists(Path.Combine(_temp, "ATAS", "Indicators")));
        Assert.Null(db.GetInstall(_artifact.InstallationKey));
    }
}
