/*
 * Catalog response record with camelCase JSON names: an integer catalog version, channel,
 * platform, the product list and a signature string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SELTAVEX.Shared.Dtos;

public sealed record AtasCatalogResponse(
    [property: JsonPropertyName("catalogVersion")] int CatalogVersion,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("products")] IReadOnlyList<AtasCatalogProduct> Products,
    [property: JsonPropertyName("signature")] string Signature);
