/*
 * Immutable positional records carry beta-access request data, the outcome of a beta-access
 * operation, and a billing overview; record semantics give them value-based equality.
 */
using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

public sealed record BetaAccessRequestDto(Guid Id, string ProductId, string Status, DateTime RequestedAtUtc, DateTime? ReviewedAtUtc);

/// <summary>
/// Request and EntitlementSource default to null, so callers may omit them.
/// </summary>
public sealed record BetaAccessOperationResponse(string Code, string Message, bool Changed, BetaAccessRequestDto? Request = null, string? EntitlementSource = null);

/// <summary>
/// PaymentMethod is a single nullable entry held separately from the PaymentMethods list.
/// </summary>
public sealed record BillingOverviewDto(
    IReadOnlyList<BillingMembershipDto> Memberships,
    IReadOnlyList<BillingPaymentDto> Payments,
    IReadOnlyList<BillingInvoiceDto> Invoices,
    IReadOnlyList<BillingPaymentMethodDto> PaymentMethods,
    BillingPaymentMethodDto? PaymentMethod,
    string ManageUrl,
    bool NativeMutationsEnabled,
    DateTime? SyncedAtUtc,
    IReadOnlyList<string> UnavailableSections);
