namespace SELTAVEX.ControlCenter.Services;

/// <summary>
/// Static build-identity: names, version strings, and the parallel state-root paths.
/// Fixed to the normal production identity.
/// </summary>
public static class ControlCenterBuildIdentity
{
    /// <summary>Always false -- zoom-test mode is not used.</summary>
    public const bool IsZoomTest = false;

    /// <summary>Human-facing name shown in titles, dialogs, and the status bar.</summary>
    public const string ProductName = "SELTAVEX Control Center";

    /// <summary>Display version of the running build, used for support/diagnostic display.</summary>
    public const string DisplayVersion = "";

    /// <summary>Version of the production ControlCenter this build tracks.</summary>
    public const string ProductionBaseline = "";

    /// <summary>Windows shortcut AppUserModelId.</summary>
    public const string AppUserModelId = "AlteNo.ControlCenter";

    /// <summary>Parallel per-user state root; never exists in real builds.</summary>
    public static string ZoomTestLocalRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SELTAVEX", "ControlCenterZoomTest");

    /// <summary>Parallel machine-wide state root; never exists in real builds.</summary>
    public static string ZoomTestSharedRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SELTAVEX", "ControlCenterZoomTest");
}
