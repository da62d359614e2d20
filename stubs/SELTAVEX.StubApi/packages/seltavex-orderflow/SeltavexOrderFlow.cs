// Stand-in package content served by stubs/SELTAVEX.StubApi: a NinjaTrader 8 indicator source file.
namespace NinjaTrader.NinjaScript.Indicators.Seltavex
{
    public class SeltavexOrderFlow { }
}
