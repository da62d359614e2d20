/*
 * Fetches the signed licence for this machine's fingerprint from the account API, keeps it as
 * %LocalAppData%\IxbeLio\license.json and publishes it to the GEX service cache. The licence's
 * signature is checked by the platform side that holds the vendor key; a refusal, or a licence
 * that names no signature or another machine, is a failure and leaves file and cache untouched.
 */
using System.Text.Json;
using SELTAVEX.Shared.Dtos;

namespace SELTAVEX.ControlCenter.Services;

public sealed class LicenseRefresher(IApiClient api, IMachineFingerprint fingerprint, string? licensePath = null, Serilog.ILogger? log = null) : ILicenseRefresher
{
    private readonly string _path = licensePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbeLio", "license.json");
    private readonly Serilog.ILogger _log = log ?? Serilog.Log.ForContext<LicenseRefresher>();

    public async Task<LicenseRefreshOutcome> RefreshLicenseAsync(CancellationToken ct = default)
    {
        try
        {
            var machineId = fingerprint.Compute();
            var signed = await api.GetLicenseAsync(machineId, ct);
            var license = JsonSerializer.Deserialize<LicenseFile>(signed);
            if (license is null || string.IsNullOrWhiteSpace(license.Signature) || license.MachineId != machineId)
                throw new InvalidDataException("The licence is unsigned or bound to another machine.");
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, signed);
            File.Move(temp, _path, true);
            if (OperatingSystem.IsWindows()) GexServiceLicenseCache.Publish(signed);
            return LicenseRefreshOutcome.Refreshed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warning(ex, "Licence refresh failed");
            return LicenseRefreshOutcome.Failed;
        }
    }
}
