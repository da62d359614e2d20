/*
 * Names the machine to release by its Guid; the reason is optional.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

public sealed record MachineReleaseRequest(Guid MachineId, string? Reason = null);
