/*
 * Request and response records for reporting a product installation and getting back its id.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

public sealed record InstallationReportRequest(
    string        ProductId,
    string?       Version,
    string        Status,
    string?       MachineFingerprint,
    string?       Nt8Path,
    string?       LogExcerpt);

public sealed record InstallationReportResponse(Guid InstallationId);
