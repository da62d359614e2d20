namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// One row from <c>[affiliate_assets]</c> after the anonymous <c>GET /api/assets</c>
/// handler projects it to its outbound-safe shape. Active-window filtering
/// (publish/expire) happens server-side in the query — a deactivated or
/// out-of-window asset never reaches the wire.
/// </summary>
/// <param name="Id"><c>[affiliate_assets].asset_key</c> — the human stable id
/// ("asset-banner-728x90").</param>
/// <param name="Title"><c>[affiliate_assets].title</c>.</param>
/// <param name="Kind"><c>[affiliate_assets].kind</c> — <c>image</c> |
/// <c>logo</c> | <c>document</c> | <c>video</c>.</param>
/// <param name="Url"><c>[affiliate_assets].download_url</c> — absolute
/// resolvable URL.</param>
/// <param name="ThumbnailUrl"><c>[affiliate_assets].thumbnail_url</c> —
/// optional preview. May be null when the asset has no thumbnail.</param>
/// <param name="Description"><c>[affiliate_assets].description</c> — short
/// human copy shown alongside the asset's title/url. May be null.</param>
public sealed record AffiliateAssetDto(
    string Id,
    string Title,
    string Kind,
    string Url,
    string? ThumbnailUrl,
    string? Description);
