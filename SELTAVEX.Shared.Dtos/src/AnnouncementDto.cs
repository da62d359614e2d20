using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// One row from <c>[affiliate_global_announcements]</c> after the anonymous
/// <c>GET /api/hub/announcements/active</c> handler projects it to its
/// outbound-safe wire shape. The hub polls this endpoint to populate
/// the sitewide announcement banner.
///
/// <para>The visibility-window filter (<c>StartsAt</c>/<c>EndsAt</c> around
/// the projection-time <c>now</c>) and the <c>IsActive = 1</c> gate both run
/// server-side in the SELECT — inactive or expired announcements never reach
/// the wire. Pinned rows are sorted first, then most-recent-first.</para>
/// </summary>
/// <param name="Id">Primary key of <c>[affiliate_global_announcements]</c>.</param>
/// <param name="Title">Short header copy displayed above the message body.</param>
/// <param name="Message">Body copy — plain text or limited inline markup,
/// rendered as-is by the client.</param>
/// <param name="Severity">One of <c>info</c> | <c>success</c> | <c>warning</c> |
/// <c>danger</c>. Maps to a Bootstrap alert variant on the consumer.</param>
/// <param name="StartsAt">Optional UTC start of the visibility window. Null
/// means "visible immediately" (subject to <c>IsActive</c>).</param>
/// <param name="EndsAt">Optional UTC end of the visibility window. Null means
/// "no expiry" — the announcement stays visible until an operator deactivates it.</param>
/// <param name="LinkUrl">Optional click-through URL appended to the banner.</param>
/// <param name="LinkText">Optional anchor text for <paramref name="LinkUrl"/>.</param>
/// <param name="TargetAudience">Reserved for future audience segmentation.
/// No server-side filter on this column — the endpoint is anonymous and
/// audience-agnostic.</param>
/// <param name="Dismissible">If true, the consumer shows a "Dismiss" control
/// that persists the dismissal locally (e.g. localStorage) keyed by
/// <paramref name="Id"/>.</param>
/// <param name="Pinned">If true, older <c>CreatedAt</c> ordering is
/// overridden so this row sorts first.</param>
/// <param name="CreatedAt">Row-store UTC timestamp. Used as the secondary
/// sort key (most-recent-first within the pinned/non-pinned bands).</param>
public sealed record AnnouncementDto(
    Guid Id,
    string Title,
    string Message,
    string Severity,
    DateTime? StartsAt,
    DateTime? EndsAt,
    string? LinkUrl,
    string? LinkText,
    string TargetAudience,
    bool Dismissible,
    bool Pinned,
    DateTime CreatedAt);

/// <summary>
/// Wire envelope for the public announcements read endpoint. Wraps the row
/// list inside a single object so future wire-level metadata (cache hints,
/// retention notes) can be added without breaking the existing contract.
/// </summary>
/// <param name="Announcements">Visible announcements ordered per the handler's
/// contract (Pinned first, then most-recent-first). May be an empty list when
/// no rows pass the gate.</param>
public sealed record AnnouncementListResponse(
    IReadOnlyList<AnnouncementDto> Announcements);
