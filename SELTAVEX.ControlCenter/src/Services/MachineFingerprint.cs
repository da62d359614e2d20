using SELTAVEX.LicenseGuard;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>Delegates fingerprint computation to <see cref="SeltavexMachineId"/> in
/// <c>SELTAVEX.LicenseGuard</c>.</summary>
public sealed class MachineFingerprint : IMachineFingerprint
{
    /// <summary>Returns the machine identity.</summary>
    public string Compute() => SeltavexMachineId.Compute();
}
