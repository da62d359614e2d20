// Stand-in package content served by stubs/SELTAVEX.StubApi: a NinjaTrader 8 add-on source file.
namespace NinjaTrader.NinjaScript.AddOns.Seltavex
{
    public class SeltavexBridge { }
}
