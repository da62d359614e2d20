/*
 * Immutable records for moving support ticket data: list and detail responses wrap ticket
 * summaries and messages along with support contact details and a configured flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SELTAVEX.Shared.Dtos;

public sealed record SupportTicketSummaryDto(
    string Id,
    int? InternalId,
    int? Number,
    string Subject,
    string Status,
    string Priority,
    string CustomerEmail,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt,
    int ReplyCount,
    string PortalUrl);

/// <summary>
/// Attachments defaults to null when omitted, so readers must handle null as well as an empty list.
/// </summary>
public sealed record SupportTicketMessageDto(
    string Id,
    string AuthorName,
    string AuthorEmail,
    bool IsStaff,
    string Body,
    DateTimeOffset? CreatedAt,
    IReadOnlyList<SupportTicketAttachmentDto>? Attachments = null);

public sealed record SupportTicketAttachmentDto(
    string Id,
    string Name,
    string ContentType);

public sealed record SupportTicketListResponse(
    bool IsConfigured,
    string SupportEmail,
    string PortalUrl,
    IReadOnlyList<SupportTicketSummaryDto> Tickets);

/// <summary>
/// Ticket is nullable, so a response can carry contact details and messages without a ticket
/// summary.
/// </summary>
public sealed record SupportTicketDetailResponse(
    bool IsConfigured,
    string SupportEmail,
    string PortalUrl,
    SupportTicketSummaryDto? Ticket,
    IReadOnlyList<SupportTicketMessageDto> Messages);
