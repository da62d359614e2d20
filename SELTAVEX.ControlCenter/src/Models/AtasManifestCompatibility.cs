/*
 * Record bound by System.Text.Json to the keys tfm, assemblyName and indicatorType; a key that is
 * absent leaves its property null.
 */
using System.Text.Json.Serialization;

namespace SELTAVEX.ControlCenter.Models;

public sealed record AtasManifestCompatibility(
    [property: JsonPropertyName("tfm")] string? Tfm,
    [property: JsonPropertyName("assemblyName")] string? AssemblyName,
    [property: JsonPropertyName("indicatorType")] string? IndicatorType);
