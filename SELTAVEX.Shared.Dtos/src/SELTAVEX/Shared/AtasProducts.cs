/*
 * Defines the ATAS indicator products the program knows about and the rules their identities must
 * meet. Each artifact ties an entitlement product ID to an assembly name, an indicator type and a
 * DLL filename, and derives an installation key and an install path from them. Validate checks
 * these fields together. The indicator type must sit inside the assembly's namespace, and the DLL
 * name must equal the assembly name plus .dll. TryGet and Get look up the fixed catalogue in All
 * by exact, case-sensitive product ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SELTAVEX.Shared;

public sealed record AtasProductArtifact(
    string ProductId,
    string Name,
    string AssemblyName,
    string IndicatorType,
    string DllFileName)
{
    /// <summary>
    /// For example, "seltavex-vector-shift-matrix@atas-x".
    /// </summary>
    public string InstallationKey=>ProductId+"@atas-x";
    /// <summary>
    /// Relative install path, for example Indicators/VectorShiftMatrix.ATAS.dll.
    /// </summary>
    public string Destination=>"Indicators/"+DllFileName;
}

public static class AtasProductArtifacts
{
    public static AtasProductArtifact Validate(AtasProductArtifact artifact)
    {
        if(artifact is null)throw new ArgumentNullException(nameof(artifact));
        // Lowercase letter-and-digit groups joined by single hyphens, at most 96 characters, such
        // as seltavex-vector-shift-matrix.
        if(artifact.ProductId is null||!ProductIdExpression.IsMatch(artifact.ProductId)||artifact.ProductId.Length>96)throw new ArgumentException("Invalid ATAS product entitlement ID.",nameof(artifact));
        if(string.IsNullOrWhiteSpace(artifact.Name)||artifact.Name.Length>160||artifact.Name.Any(char.IsControl))throw new ArgumentException("Invalid ATAS product name.",nameof(artifact));
        if(artifact.AssemblyName is null||artifact.AssemblyName.Length>160||!AssemblyNameExpression.IsMatch(artifact.AssemblyName))throw new ArgumentException("Invalid ATAS assembly identity.",nameof(artifact));
        // Only the first dot segment is tested, so AUX.ATAS is rejected while Foo.AUX.ATAS passes
        // this rule.
        if(ReservedDeviceNameExpression.IsMatch(artifact.AssemblyName.Split('.')[0]))throw new ArgumentException("The ATAS DLL cannot use a reserved Windows device filename.",nameof(artifact));
        // The type must be qualified under the assembly name, for example
        // AlteNo.ATAS.AlteNoIndicator for assembly AlteNo.ATAS.
        if(artifact.IndicatorType is null||artifact.IndicatorType.Length>240||!artifact.IndicatorType.StartsWith(artifact.AssemblyName+".",StringComparison.Ordinal)||!IndicatorTypeExpression.IsMatch(artifact.IndicatorType))throw new ArgumentException("Invalid ATAS indicator type.",nameof(artifact));
        if(artifact.DllFileName!=artifact.AssemblyName+".dll")throw new ArgumentException("The ATAS DLL filename must match its assembly identity.",nameof(artifact));
        return artifact;
    }

    public static AtasProductArtifact Beacon{get;}=new(
        "seltavex-core",
        "AlteNo",
        "AlteNo.ATAS",
        "AlteNo.ATAS.AlteNoIndicator",
        "AlteNo.ATAS.dll");

    public static AtasProductArtifact VectorShiftMatrix{get;}=new(
        "seltavex-vector-shift-matrix",
        "Vector Shift Matrix",
        "VectorShiftMatrix.ATAS",
        "VectorShiftMatrix.ATAS.VectorShiftMatrixIndicator",
        "VectorShiftMatrix.ATAS.dll");

    /// <summary>
    /// Lookup order follows this array; product IDs are compared with ordinal equality.
    /// </summary>
    public static IReadOnlyList<AtasProductArtifact> All{get;}=Array.AsReadOnly(new[]{Beacon,VectorShiftMatrix});

    public static bool TryGet(string productId,out AtasProductArtifact artifact)
    {
        // FirstOrDefault yields null when nothing matches. The ! only suppresses the nullable
        // warning, and the bool result reports the miss.
        artifact=All.FirstOrDefault(item=>string.Equals(item.ProductId,productId,StringComparison.Ordinal))!;
        return artifact is not null;
    }

    /// <summary>
    /// Throws ArgumentException for an unknown ID, including any difference in letter case.
    /// </summary>
    public static AtasProductArtifact Get(string productId)=>TryGet(productId,out AtasProductArtifact artifact)?artifact:throw new ArgumentException("Unsupported ATAS product entitlement: "+productId,nameof(productId));

    private static readonly Regex ProductIdExpression=new(@"\A[a-z0-9]+(?:-[a-z0-9]+)*\z");
    /// <summary>
    /// Dotted identifier ending in .ATAS, for example VectorShiftMatrix.ATAS.
    /// </summary>
    private static readonly Regex AssemblyNameExpression=new(@"\A[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*\.ATAS\z");
    /// <summary>
    /// Requires at least two segments, so a bare class name without a namespace fails.
    /// </summary>
    private static readonly Regex IndicatorTypeExpression=new(@"\A[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)+\z");
    private static readonly Regex ReservedDeviceNameExpression=new(@"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z",RegexOptions.IgnoreCase);
}
