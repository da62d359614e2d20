/*
 * Immutable record combining an affiliate program's terms, rates, promo code, links, overrides,
 * assets and totals.
 */
using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// SyncedAtUtc is nullable, and ErrorCode and Message are carried alongside the program data.
/// </summary>
public sealed record AffiliateProgramDto(
    string Status,
    string TermsVersion,
    string TermsUrl,
    int CommissionRatePercent,
    int DiscountPercent,
    string PromoCode,
    IReadOnlyList<AffiliateLinkDto> Links,
    IReadOnlyList<AffiliateOverrideDto> Overrides,
    AffiliateTotalsDto Totals,
    IReadOnlyList<AffiliateAssetDto> Assets,
    string PayoutManageUrl,
    DateTime? SyncedAtUtc,
    string ErrorCode,
    string Message);
