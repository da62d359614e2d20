/*
 * Copies the connector's signed license text into a per-user cache that the GEX service reads,
 * under CommonApplicationData in a folder keyed by the Windows user's SID. Writes go through
 * WriteIfInstalled, which the feed credential refresher also uses, and happen only when that
 * folder already exists.
 */
using System.Security.Principal;

namespace SELTAVEX.ControlCenter.Services;

internal static class GexServiceLicenseCache
{
    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SELTAVEX", "GEX", "Licenses",
        WindowsIdentity.GetCurrent().User!.Value, "license.json");

    internal static void PublishCurrent()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxbeLio", "license.json");
        // Without a local license file nothing is published and the existing cache stays.
        if (File.Exists(path)) Publish(File.ReadAllText(path));
    }

    internal static void Publish(string signed)
    {
        try { WriteIfInstalled(CachePath, signed); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The service keeps its previous cache. Connector startup remains non-fatal.
            Serilog.Log.Warning("Could not refresh SELTAVEX GEX service license ({Error})", ex.GetType().Name);
        }
    }

    internal static bool WriteIfInstalled(string path, string signed)
    {
        // Returns false without creating the folder, so nothing is written for a user without the
        // service's license folder.
        if (!Directory.Exists(Path.GetDirectoryName(path))) return false;
        // A crash before Move must not turn the former cache into unreadable fail-closed.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, signed);
            // Reading the temp file back catches a short or altered write before it replaces the
            // cache.
            if (!string.Equals(File.ReadAllText(temp), signed, StringComparison.Ordinal))
                throw new IOException("Incomplete GEX license cache write.");
            // The move with overwrite swaps the finished file in over the previous cache in one
            // step.
            File.Move(temp, path, true);
            return true;
        }
        finally
        {
            // This matters only after a failed write or comparison; after a successful move the
            // temp path no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    internal static void Clear()
    {
        try { if (File.Exists(CachePath)) File.Delete(CachePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Serilog.Log.Warning("Could not clear SELTAVEX GEX service license ({Error})", ex.GetType().Name); }
    }
}
