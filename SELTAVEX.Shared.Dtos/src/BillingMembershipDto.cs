/*
 * Carries one billing membership's plan, status, trial, cancellation, renewal and price details as
 * an immutable record; System is imported for its DateTime fields.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// As a positional record it compares all twenty-five values for equality; amounts are whole long
/// numbers, kept beside separately supplied formatted price strings.
/// </summary>
public sealed record BillingMembershipDto(
    string? MembershipId,
    string? ProductId,
    string? PlanId,
    string? ProductName,
    string? PlanName,
    string? Status,
    bool IsActive,
    bool IsTrial,
    DateTime? TrialEndsAtUtc,
    bool IsRecurring,
    bool CancelAtPeriodEnd,
    DateTime? AccessEndsAtUtc,
    DateTime? RenewalAtUtc,
    DateTime? CreatedAtUtc,
    string? BillingPeriod,
    int? BillingPeriodDays,
    string? Currency,
    long? InitialAmountCents,
    long? RenewalAmountCents,
    string? FormattedInitialPrice,
    string? FormattedRenewalPrice,
    bool PaymentPaused,
    string? ManageUrl,
    bool CanScheduleCancellation,
    bool CanUndoCancellation
);
