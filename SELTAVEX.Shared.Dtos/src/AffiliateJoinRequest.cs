/*
 * Join request with a required terms version and an optional promo code, both capped at 40
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace SELTAVEX.Shared.Dtos;

public sealed record AffiliateJoinRequest(
    [Required][StringLength(40)] string AcceptedTermsVersion,
    [StringLength(40)] string? PromoCode);
