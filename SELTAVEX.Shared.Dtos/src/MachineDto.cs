/*
 * Immutable machine record; Status defaults to "active", while Role, the IP fields and
 * ApprovalStatus default to null when omitted.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

public sealed record MachineDto(
    Guid Id,
    string FingerprintHash,
    string DisplayName,
    DateTime CreatedAt,
    DateTime? LastSeenAt,
    string Status = "active",
    string? Role = null,
    string? LastSeenIp = null,
    string? ApprovedVpsIp = null,
    string? ApprovalStatus = null
);
