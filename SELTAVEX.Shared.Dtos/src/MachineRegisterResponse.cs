/*
 * Returns the registered machine with a machine count and limit warning; slots default to two,
 * remaining resets to one.
 */
using System;

namespace SELTAVEX.Shared.Dtos;

public sealed record MachineRegisterResponse(
    MachineDto Machine,
    int UserMachineCount,
    bool MachineLimitWarning,
    int MaxMachineSlots = 2,
    int SelfServiceResetsRemaining = 1,
    DateTime? SelfServiceResetAvailableAt = null
);
