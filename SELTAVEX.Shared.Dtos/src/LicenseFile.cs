/*
 * Immutable records for a license file: account, machine and validity fields, a list of
 * per-product entries, and a signature string. Each property is bound to a fixed camelCase JSON
 * name through System.Text.Json attributes, so renaming a C# property leaves the serialized key
 * unchanged, while editing an attribute string changes it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Arquivo de licença com os produtos liberados e a assinatura emitida pelo backend.
/// </summary>
public sealed record LicenseFile(
    [property: JsonPropertyName("schemaVersion")]   int                       SchemaVersion,
    [property: JsonPropertyName("userId")]          string                    UserId,
    [property: JsonPropertyName("email")]           string                    Email,
    [property: JsonPropertyName("machineId")]       string                    MachineId,
    [property: JsonPropertyName("issuedAt")]        DateTime                  IssuedAt,
    [property: JsonPropertyName("expiresAt")]       DateTime                  ExpiresAt,
    [property: JsonPropertyName("gracePeriodHours")] int                      GracePeriodHours,
    [property: JsonPropertyName("products")]        IReadOnlyList<LicenseProductEntry> Products,
    [property: JsonPropertyName("signature")]       string                    Signature);

/// <summary>
/// One product's entry, where Access is a boolean kept separately from the LicenseStatus text.
/// </summary>
public sealed record LicenseProductEntry(
    [property: JsonPropertyName("productId")]     string ProductId,
    [property: JsonPropertyName("access")]        bool   Access,
    [property: JsonPropertyName("licenseStatus")] string LicenseStatus,
    [property: JsonPropertyName("channel")]       string Channel);
