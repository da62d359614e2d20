namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Reivindica este dispositivo pra uma conta. <see cref="DisplayName"/> é um hint
/// amigável só pra UI (ex: "Windows 11").
/// </summary>
public sealed record MachineRegisterRequest(
    string  FingerprintHash,
    string? DisplayName);
