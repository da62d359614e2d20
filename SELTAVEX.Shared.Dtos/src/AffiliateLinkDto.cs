/*
 * Immutable record pairing a product and plan with product-page and checkout URLs.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record AffiliateLinkDto(
    string ProductId,
    string PlanId,
    string ProductName,
    string PlanName,
    string ProductUrl,
    string CheckoutUrl);
