/*
 * Immutable billing records for payments, invoices and payment methods, with every field nullable;
 * a payment nests its payment method record.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Record value equality compares every field, including the nested payment method through that
/// record's own equality.
/// </summary>
public sealed record BillingPaymentDto(
    string? PaymentId,
    string? Status,
    string? Substatus,
    long? AmountCents,
    string? Currency,
    DateTime? CreatedAtUtc,
    DateTime? PaidAtUtc,
    DateTime? RefundedAtUtc,
    long? RefundedAmountCents,
    string? BillingReason,
    string? ProductName,
    string? MembershipId,
    BillingPaymentMethodDto? PaymentMethod,
    string? ReceiptUrl);

/// <summary>
/// Amounts are held as whole-number long values, not decimals.
/// </summary>
public sealed record BillingInvoiceDto(
    string? InvoiceId,
    string? Number,
    string? Status,
    long? AmountCents,
    string? Currency,
    DateTime? CreatedAtUtc,
    DateTime? DueAtUtc,
    string? PlanName,
    string? InvoiceUrl);

/// <summary>
/// Expiry month and year are separate nullable ints, and nothing here checks their range.
/// </summary>
public sealed record BillingPaymentMethodDto(
    string? PaymentMethodId,
    string? Type,
    string? Brand,
    string? Last4,
    int? ExpMonth,
    int? ExpYear,
    DateTime? CreatedAtUtc);
