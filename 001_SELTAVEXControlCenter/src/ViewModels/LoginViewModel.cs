/*
 * Declares sign-in stages and update platform choices as enums numbered by declaration order.
 */
using System.Net.Http;
using System.Security.Cryptography;
using SELTAVEX.ControlCenter.Services;
using SELTAVEX.ControlCenter.Services.Login;
using SELTAVEX.ControlCenter.Platforms;
using Serilog;

namespace SELTAVEX.ControlCenter.ViewModels
{
    public enum LoginMode { EmailEntry, AwaitingLink, LinkExpired, AwaitingWhop, WhopExpired }

    /// <summary>
    /// An unset value defaults to Cancel, the first member.
    /// </summary>
    public enum UpdatePlatform { Cancel, NinjaTrader, AtasX }
}
