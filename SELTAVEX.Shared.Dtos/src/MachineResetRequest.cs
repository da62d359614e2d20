/*
 * Carries only an optional reason, defaulting to null, and names no machine.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record MachineResetRequest(string? Reason = null);
