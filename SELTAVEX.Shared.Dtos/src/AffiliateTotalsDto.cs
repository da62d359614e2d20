namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Aggregate projection over <c>referral_commission_ledger</c> keyed on the
/// authenticated caller's <c>client.id</c> as the referrer. Returned by
/// <c>GET /api/v1/affiliate/totals</c> and consumed by the B2C affiliate
/// dashboard's hero stats card + KPI tiles.
///
/// <para><b>Money fields are USD-only, <c>0.00</c>-formatted strings</b>
/// matching the wire convention used elsewhere.</para>
/// </summary>
/// <param name="TotalReferralsCount">Distinct paying clients with at least
/// one commission row keyed on the caller.</param>
/// <param name="TotalReferralEarningsUsd">Total referral earnings in USD.</param>
/// <param name="MonthlyRecurringRevenueUsd">Recurring (invoice) commission
/// subset, in USD.</param>
/// <param name="TotalRevenueUsd">Total revenue in USD, shown on the hero card.</param>
/// <param name="ActiveMembersCount">Distinct paying clients with a
/// currently active subscription.</param>
/// <param name="CustomerRetentionRate">Retention percentage formatted as a
/// one-decimal string ("88.8"), or "0.0" when there is nothing to measure.</param>
/// <param name="CustomerRetentionRateNinetyDays">Retention percentage over the
/// trailing 90-day window, formatted like
/// <paramref name="CustomerRetentionRate"/>.</param>
public sealed record AffiliateTotalsDto(
    int TotalReferralsCount,
    string TotalReferralEarningsUsd,
    string MonthlyRecurringRevenueUsd,
    string TotalRevenueUsd,
    int ActiveMembersCount,
    string CustomerRetentionRate,
    string CustomerRetentionRateNinetyDays);
