using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

/// <summary>Current active machine count and limit information for a user.</summary>
public sealed record MachineActionResponse(
    bool Success,
    string Message,
    IReadOnlyList<MachineDto> Machines,
    int UserMachineCount,
    int MaxMachineSlots,
    bool MachineLimitReached,
    int SelfServiceResetsRemaining,
    DateTime? SelfServiceResetAvailableAt = null);
