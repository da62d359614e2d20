/*
 * Declares the button layouts, severities and answers used by message dialogs.
 */
using System.Media;
using SELTAVEX.ControlCenter.Platforms;

namespace SELTAVEX.ControlCenter.Views;

public enum SeltavexMessageButtons
{
    Ok,
    YesNo
}

public enum SeltavexMessageKind
{
    Info,
    Warning,
    Error
}

public enum SeltavexMessageChoice
{
    /// <summary>
    /// Default value when a choice is never set.
    /// </summary>
    Cancel,
    Primary,
    Secondary
}
