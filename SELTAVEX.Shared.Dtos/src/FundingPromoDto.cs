namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Funding promo banner; the API answers 204 when there is none.
/// </summary>
public sealed record FundingPromoDto(string Title, string Message, string? Url);
