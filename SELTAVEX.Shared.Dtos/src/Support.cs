/*
 * Immutable records for opening a support ticket, replying to one, and returning the affected
 * ticket.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record SupportTicketCreateRequest(
    string Subject,
    string Message);

public sealed record SupportTicketReplyRequest(
    string Message);

public sealed record SupportTicketMutationResponse(
    string Message,
    string TicketId,
    SupportTicketDetailResponse Ticket);
