/*
 * Describes one catalog product as a record mapped to camelCase JSON names, with identity, DLL
 * file, version, framework, launcher minimum, package hash and size. ToArtifact builds an artifact
 * from the identity fields and returns whatever AtasProductArtifacts.Validate gives back.
 */
using System.Text.Json.Serialization;

namespace SELTAVEX.Shared.Dtos;

public sealed record AtasCatalogProduct(
    [property: JsonPropertyName("productId")] string ProductId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("assemblyName")] string AssemblyName,
    [property: JsonPropertyName("indicatorType")] string IndicatorType,
    [property: JsonPropertyName("dllFileName")] string DllFileName,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("targetFramework")] string TargetFramework,
    [property: JsonPropertyName("minLauncherVersion")] string MinLauncherVersion,
    [property: JsonPropertyName("packageSha256")] string PackageSha256,
    [property: JsonPropertyName("packageSize")] long PackageSize)
{
    public AtasProductArtifact ToArtifact()
    {
        // Only five fields are passed on; version, framework, launcher minimum, hash and size stay
        // out.
        return AtasProductArtifacts.Validate(new AtasProductArtifact(
            ProductId,
            Name,
            AssemblyName,
            IndicatorType,
            DllFileName));
    }
}
