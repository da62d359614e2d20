/*
 * Carries a machine list with slot and reset counters; omitted counters default to zero machines,
 * two slots and one remaining reset.
 */
using System;
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

public sealed record MachineListResponse(
    IReadOnlyList<MachineDto> Machines,
    int UserMachineCount = 0,
    int MaxMachineSlots = 2,
    bool MachineLimitReached = false,
    int SelfServiceResetsRemaining = 1,
    DateTime? SelfServiceResetAvailableAt = null
);
