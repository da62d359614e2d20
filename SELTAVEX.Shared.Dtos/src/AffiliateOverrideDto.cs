/*
 * Immutable record holding a product-plan override's commission percent, payment scope and
 * referral earnings in USD.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record AffiliateOverrideDto(
    string OverrideId,
    string ProductId,
    string PlanId,
    string ProductName,
    string PlanName,
    int CommissionRatePercent,
    string AppliesToPayments,
    decimal TotalReferralEarningsUsd);
