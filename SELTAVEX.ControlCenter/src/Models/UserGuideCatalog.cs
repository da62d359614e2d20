/*
 * Holds a fixed, in-memory catalog of user guides, one per product id, built when the class is
 * first used and never modified by any code here afterward. Two private factory helpers shape each
 * entry: Guide fills the guide constructor from named arguments, and Section turns a title, a body
 * and trailing bullet strings into a section with no images. Callers read the catalog three ways:
 * All returns the full set, HasGuide gives a yes/no check, and Find returns one guide or null. All
 * three read the same case-insensitive dictionary, so an id matches whatever its letter case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SELTAVEX.ControlCenter.Models;

/// <summary>
/// Being static, the class has no instances and needs no setup call, because the runtime builds the
/// dictionary before the first member access returns. In the data as written, every guide carries
/// three highlights and six sections, and every section has a body followed by its bullets. That is
/// the shape a caller listing or rendering guides will meet today. Nothing in the parameter types
/// enforces those counts, so a new entry may have more or fewer and consumers should not hard-code
/// them.
/// </summary>
public static class UserGuideCatalog
{
    /// <summary>
    /// Keys are compared with StringComparer.OrdinalIgnoreCase, so an id that differs from a key
    /// only in letter case finds the same entry, and culture-specific casing rules play no part.
    /// The initializer assigns through the indexer rather than calling Add, so a key repeated here
    /// would silently replace the earlier guide instead of failing at startup. Each key is written
    /// again as the productId argument, and nothing ties the two together. An added entry must keep
    /// them identical, or the id stored inside the guide will not look that guide up. Typing the
    /// field as IReadOnlyDictionary leaves no mutating members on it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, UserGuide> Guides = new Dictionary<string, UserGuide>(StringComparer.OrdinalIgnoreCase)
    {
        ["seltavex-core"] = Guide(
            productId: "seltavex-core",
            productName: "First Light Beacon",
            title: "SELTAVEX by GALBENO Trading Manual",
            subtitle: "Dynamic SELTAVEX Zone methodology, setup playbook, and indicator reference.",
            sourceFileName: "SELTAVEX_by_BH_Trading_Manual.pdf",
            highlights: ["Trade value, not price.", "Read price relative to the Buy Line, Mid Line, and Sell Line.", "Wait for zone edges, retests, rejections, and confluence before acting."],
            sections: [
                Section("Core Philosophy", "SELTAVEX is built around accepted value instead of the last traded price. The zone shows where the market is willing to do business; price above, inside, or below that zone tells you whether the auction is in discovery, balance, or rejection.", "A valid read starts with three questions: where is price relative to the zone, where is the zone moving, and is price returning to value or leaving it.", "Above the Buy Line is bullish posture. Below the Sell Line is bearish posture. Inside the zone is balance and usually requires patience.", "The Mid Line is the balance point and a tiebreaker when price is inside the zone."),
                Section("Dynamic Zones", "The Dynamic SELTAVEX Zone rebuilds from how the market traded over the selected window. It is meant to reflect current value, not stale support or resistance.", "The Buy Line is the upper accepted-value boundary.", "The Sell Line is the lower accepted-value boundary.", "The Zone Fill marks the accepted area where chop is most common.", "A zone shifting up or down before price breaks can be an early warning that consensus is changing."),
                Section("Seven Core Setups", "Every trade should trace back to one of the repeatable SELTAVEX patterns instead of a random candle reaction.", "Breakout entry: price closes outside the zone after consolidating inside.", "Retest and reclaim: price returns to the broken line and holds it.", "Rejection fade: price tests a zone edge and fails back inside.", "End cap rejection: price respects a historical zone boundary.", "Zone shift continuation, zone-on-zone confluence, and trend continuation are higher-context setups that require more alignment."),
                Section("Risk And Sessions", "Stops should sit where the trade idea becomes wrong, not at an arbitrary pain threshold. SELTAVEX gives structural invalidation points.", "Breakout longs are usually invalidated by closing back inside the zone.", "Retest longs are usually invalidated by losing the retested Buy Line.", "NYSE open is best for volatility and strict-risk breakouts or fades.", "Quiet sessions are better suited to patient edge trades than forced breakouts."),
                Section("Feature Reference", "The TradingView SELTAVEX by GALBENO indicator includes the core zone engine plus Trade Shield, Beacon Line, order-flow modes, volume dots, candle color, and alert conditions.", "Trade Shield is the first veto: bullish, bearish, or no-trade.", "Beacon Line reads short-term momentum against the zone.", "Order Flow mode colors the zone by delta conviction when premium data is available.", "High-value alerts to start with are Trade Shield transitions, Buy/Sell Line rejection, and end-cap rejection."),
                Section("Daily Workflow", "Start with structure and let setup quality decide whether to participate.", "Check Trade Shield first.", "Note whether price is above, inside, or below the active zone.", "Check higher-timeframe zone agreement and nearest end caps.", "Wait for a core setup at a zone edge and confirm with Beacon Line or volume context.")
            ]),

        ["seltavex-real-flow"] = Guide(
            productId: "seltavex-real-flow",
            productName: "RealFlow",
            title: "SELTAVEX Real Flow",
            subtitle: "Flow confirmation companion for the price-chart zone read.",
            sourceFileName: "SELTAVEX_Real_Flow_User_Guide (1).pdf",
            highlights: ["Read the flow signal in its own panel.", "Align the Real Flow zone with the price-chart zone.", "Use agreement as confirmation; never trade Real Flow in isolation."],
            sections: [
                Section("What It Does", "Real Flow renders a flow signal in a lower panel and builds a Buy Line, Zone Mid, and Sell Line around that flow. The point is to compare the flow zone against the SELTAVEX zone on the price chart.", "When price and Real Flow agree on zone posture, you have confluence.", "When they disagree, the setup is not confirmed yet.", "Real Flow is a confirmation tool, not a primary signal generator."),
                Section("Reading The Panel", "The panel is organized around flow candles, the three-line flow zone, colored fills, session markers, zero line, and optional EMA.", "Flow candles show the tape of the flow signal during the selected anchor window.", "Buy Line, Zone Mid, and Sell Line mirror the SELTAVEX zone framework.", "Flow Regime coloring turns green, red, or gray as the flow read breaks above, below, or sits inside its zone.", "Session reset bands show when the selected anchor resets the flow calculation."),
                Section("Alignment Workflow", "The workflow compares two charts: the price chart and the Real Flow panel. Both have a Buy Line, Mid, and Sell Line. A trade is stronger only when both reads point the same way.", "Long confirmation: price is above or reclaiming its zone and Real Flow is also above or reclaiming its flow zone.", "Short confirmation: price is below or rejecting its zone and Real Flow is also below or rejecting its flow zone.", "If price is above its Buy Line while Real Flow is below its Sell Line, do not force the trade.", "Match session anchors between the price chart and Real Flow before comparing them."),
                Section("Patterns To Use", "Real Flow is strongest when it confirms a zone retest, reclaim, rejection, or continuation setup that already exists on the price chart.", "Use Real Flow to validate longs after a price-chart Buy Line reclaim.", "Use Real Flow to validate shorts after a price-chart Sell Line rejection.", "A false breakout on price with flow still below its zone is a filter-out, not a late entry.", "A flow signal without price-chart structure is not enough."),
                Section("Settings", "Start from presets that match the trade style and avoid mixing anchor logic across charts.", "NQ scalpers commonly use a New York session anchor on fast charts.", "Swing reads benefit from a slower EMA and confirmed-bar alerts.", "Use Confirmed Bar when alert quality matters more than immediacy.", "Normalize only when symbol magnitude causes the flow candles to drift off-screen."),
                Section("Common Mistakes", "Most mistakes come from treating Real Flow as a standalone entry tool or comparing charts that are using different anchors.", "Do not trade a Real Flow breakout without a price-chart setup.", "Do not compare a daily-anchored flow panel to a New York-anchored price zone.", "Do not force confirmation when price and flow are clearly split.", "Let disagreement keep you out; that is part of the tool's purpose.")
            ]),

        ["seltavex-asset-stack"] = Guide(
            productId: "seltavex-asset-stack",
            productName: "Asset Stack",
            title: "SELTAVEX Asset Stack",
            subtitle: "Cross-asset confluence, Leader Signal, VIX, and Flow Intelligence.",
            sourceFileName: "SELTAVEX_Asset_Stack_User_Guide.pdf",
            highlights: ["Project related-asset zones onto the active chart.", "Use Leader Signal to see correlated mid-line structure realign.", "Use stack alignment and flow intelligence to confirm broader market support."],
            sections: [
                Section("Four-Part System", "Asset Stack combines cross-asset Dynamic SELTAVEX Zones, Leader Signal, stack alignment, and Flow Intelligence into one confluence tool.", "Chart Asset, Correlation 1, Correlation 2, and VIX each contribute context.", "Leader Signal watches correlated mid-lines for coil and realignment.", "Stack Alignment counts how many enabled assets are above or below their zones.", "Flow Intelligence confirms absorption or distribution when price and flow disagree."),
                Section("Auto Vs Advanced", "Auto Mode maps the chart symbol, correlation assets, VIX participation, thresholds, and defaults for standard index-futures use. Advanced Mode unlocks manual control.", "Use Auto Mode for normal NQ, ES, YM, RTY, GC, and related index-futures workflows.", "Use Advanced Mode when changing correlation assets, thresholds, normalization, or timing.", "Styling remains editable in both modes.", "VIX participation is automatically disabled where it does not apply unless you override it."),
                Section("Leader Signal", "Leader Signal is based on mid-line slope alignment, not price breaking a Buy Line or Sell Line. It looks for correlation mid-lines to disagree, then snap back into directional agreement.", "A coil state means Correlation 1 and Correlation 2 slopes disagree.", "A signal fires when the coil resolves into shared direction.", "A+ grade means the chart mid-line agrees with both correlations after resolution.", "Leader Signals identify regime inflection, not every trend continuation."),
                Section("Stack Alignment", "Each enabled asset is ABOVE, INSIDE, or BELOW its zone. Long Align counts ABOVE states; Short Align counts BELOW states. When either count reaches the required threshold, the stack flag fires.", "ABOVE contributes to long alignment.", "BELOW contributes to short alignment.", "INSIDE is neutral and should not be forced into a directional read.", "VIX acts as the volatility vote and is inverted when appropriate."),
                Section("Flow Intelligence", "Flow Intelligence is a confirmation layer that detects absorption and distribution when tape pressure and price response diverge.", "Bull absorption suggests sellers are pressing but price refuses to drop.", "Bear distribution suggests buyers are pressing but price refuses to rise.", "The hierarchy stays strict: value acceptance, stack alignment, leader signal, then flow confirmation.", "Flow source can be Precision, Auto, or Standard depending on data availability."),
                Section("Workflows And Alerts", "Use Asset Stack as a context tool: it tells you whether the broader market supports the chart asset's move.", "Scalpers look for A+ Leader Signal plus stack and flow confirmation.", "Swing traders use slower zone timing and broader stack agreement.", "Primary alerts are Leader Signal A+, absorption/distribution events, and stacked long/short events.", "If VIX is closed or flow data is unavailable, treat that row as absent rather than inventing a read.")
            ]),

        ["seltavex-pullback-pro"] = Guide(
            productId: "seltavex-pullback-pro",
            productName: "PullBackPro",
            title: "SELTAVEX Pullback",
            subtitle: "Adaptive trend baseline with pullback-entry discipline.",
            sourceFileName: "SELTAVEX_Pullback_User_Guide.pdf",
            highlights: ["The baseline reads current trend state.", "Triangles mark failed pullbacks back in trend direction.", "Use the SELTAVEX stack to decide whether the triangle is worth taking."],
            sections: [
                Section("Baseline", "The adaptive baseline changes smoothing in real time based on how extended the market is. It tightens when price stretches and loosens when conditions are calmer.", "Rising baseline means bullish trend state.", "Falling baseline means bearish trend state.", "Lime color is long-side context; red color is short-side context.", "The baseline is not a moving-average crossover system; it is the trend reference for pullback entries."),
                Section("Trend States", "Pullback is always bullish or bearish. There is no neutral state because the tool needs a directional read to decide which pullbacks can be trusted.", "Bullish trend: lime baseline and lime candles; only long-side pullback triangles matter.", "Bearish trend: red baseline and red candles; only short-side pullback triangles matter.", "A trend shift tells you context changed, but it is not the entry by itself.", "Wait for the pullback and reclaim sequence before acting."),
                Section("Triangle Signal", "A triangle fires only after a specific failed-pullback sequence, not after every baseline touch.", "Long triangle: bullish baseline, price crosses below the baseline, price reclaims above it, and the confirming candle closes bullish.", "Short triangle: bearish baseline, price rallies above the baseline, price breaks back below it, and the confirming candle closes bearish.", "Triangles fire with trend, not against it.", "Do not treat a triangle as a reversal call."),
                Section("Stack Check", "Pullback gives the entry point; the broader SELTAVEX stack decides whether to take it.", "Trade Shield must be clear.", "Triangle direction should match higher-timeframe bias from Surge, Key Levels, or Trend Shift.", "Zone structure should support the entry rather than leave it floating in empty space.", "Surge agreement and clean key-level room improve conviction."),
                Section("Playbooks", "The guide defines scalp, intraday, and structural reentry playbooks.", "Scalp reclaim: use fast charts, enter after the triangle, stop beyond the pullback extreme, target the next key level or a fixed R multiple.", "Intraday pullback: use the baseline as a trail reference and target higher-timeframe structure.", "Structural reentry: after a larger Trend Shift, take the first Pullback triangle in the new direction.", "Opposite triangles or meaningful baseline breaks are exit warnings."),
                Section("Configuration And Mistakes", "Defaults are calibrated for NQ/MNQ intraday use. Adjust only when your timeframe requires it.", "Pressure Period controls adaptation speed.", "Min and Max Smoothing define the fastest and slowest baseline behavior.", "Common mistakes are taking every triangle, trading against baseline color, and entering on the trend shift instead of waiting for a pullback reclaim.", "Best practice is to match preset to timeframe, require stack confluence, and let the baseline manage winners.")
            ]),

        ["seltavex-key-levels"] = Guide(
            productId: "seltavex-key-levels",
            productName: "Key Levels",
            title: "SELTAVEX Key Levels",
            subtitle: "Institutional reaction zones and session structure.",
            sourceFileName: "SELTAVEX_Key_Levels_User_Guide.pdf",
            highlights: ["Mark the levels where institutional participation tends to react.", "Use levels as a map, not as standalone signals.", "Let the SELTAVEX stack decide fade versus continuation."],
            sections: [
                Section("Purpose", "Key Levels draws session highs and lows, previous day extremes, pre-market ranges, opening ranges, and opening-candle levels. These are where the crowd tends to show up.", "A level tells you where to pay attention.", "A level does not tell you whether to fade or continue.", "Zones, Surge, and Trade Shield decide whether the reaction is actionable.", "The level is the map; the ecosystem makes the call."),
                Section("Levels", "The guide defines each major reference level and when it matters.", "Asia High/Low captures the overnight auction.", "London High/Low captures European-session expansion or rejection.", "Previous Day High/Low are the most watched references and often carry stop liquidity.", "Pre-Market Range captures the hour before regular trading.", "Opening Range captures the first hour of regular trading and often sets US-session bias."),
                Section("Trend Lines", "Asia and London Trend Lines are not reaction zones; they are a forecast for the type of US session you may be walking into.", "Width tells you the likely volatility behavior.", "Final position tells you directional bias.", "Wide plus price above the high means chop with upside bias.", "Wide plus price below the low means chop with downside bias."),
                Section("Three Modules", "Key Levels is divided into independent modules so users can keep the chart clean.", "Key Levels module: Asia, London, previous day levels, and touch alerts.", "Session Ranges module: pre-market and opening-range boxes.", "OC Levels module: opening-candle references and historical context.", "Most traders keep all three enabled until they know which references matter to their workflow."),
                Section("Using Reactions", "When price reaches a level, the reaction is only useful after reading confluence.", "Check where price is relative to SELTAVEX zones.", "Check whether Surge confirms or diverges.", "Check whether Trade Shield permits the trade.", "If the stack is unanimous, act. If split, wait. If Trade Shield says no, stand down."),
                Section("Configuration And Mistakes", "Recommended defaults keep all three modules enabled, color sessions distinctly, and use selective alerts for important levels.", "Alert only on levels you actually trade.", "Do not trade a level in isolation.", "Do not fade a level when zone and Surge context both support continuation.", "Do not ignore opening-range structure during the US session.")
            ]),

        ["seltavex-edgepulse"] = Guide(
            productId: "seltavex-edgepulse",
            productName: "EdgePulse",
            title: "SELTAVEX EdgePulse",
            subtitle: "Proprietary multi-asset alignment engine.",
            sourceFileName: "SELTAVEX_EdgePulse_User_Guide.pdf",
            highlights: ["Primary Edge reads pressure on the chart asset.", "Companion channels check whether related markets agree.", "Tier 3 and Tier 4 are the actionable alignment events."],
            sections: [
                Section("Purpose", "EdgePulse answers whether the broader market agrees with what the chart is doing. It reads the primary chart asset and, in Pro mode, related companion instruments.", "Most of the time the broader market does not fully agree.", "Alignment is the window; lack of alignment is useful information.", "EdgePulse is a confluence filter, not a complete trading system."),
                Section("Standard Vs Pro", "Mode is selected automatically based on the chart. Standard mode shows the Primary Edge and early expansion arrows. Pro mode adds companion channels and tiers.", "Standard mode is for unsupported instruments or manually selected simple mode.", "Pro mode is for supported futures instruments with Sister, Anchor, and Counter channels.", "Auto mode is normally the right choice.", "Override only when deliberately studying a different instrument setup."),
                Section("Primary And Companion Channels", "The Primary Edge is the thick oscillator line for the chart asset. Companion channels tell whether related markets are moving with or against it.", "Sister Edge is the closest behaving positive companion.", "Anchor Edge is the second positively related companion.", "Counter Edge should inverse-confirm the move.", "If Counter fails to inverse-confirm, the broader complex is not as clean as the chart may look."),
                Section("Four Tiers", "Each tier marks a higher level of agreement.", "Tier 1 Early: Primary Edge crosses zero. Treat it as a heads-up.", "Tier 2 Building: two channels align. Watch more closely.", "Tier 3 Strong: three channels align and conviction is high enough to consider action with stack context.", "Tier 4 Full Stack: all channels align. This is the highest-conviction EdgePulse event."),
                Section("Signal Confirmation", "Confirmation waits a chosen number of bars and invalidates the pending signal if alignment disappears. It is a filter, not a simple delay.", "Fast scalpers may use no confirmation or a one-bar window.", "Swing charts can use two or three bars for cleaner signals.", "Turn confirmation off only when researching raw signal behavior.", "For live trading, confirmation reduces whipsaws."),
                Section("Stack Integration And Mistakes", "Use EdgePulse with Surge, Key Levels, SELTAVEX zones, and Trade Shield.", "Do not trade every Tier 1 cross.", "Do not ignore Counter Edge.", "Wire alerts mainly for Tier 3 and Tier 4 to avoid fatigue.", "If any major SELTAVEX filter fails, the setup fails.")
            ]),

        ["seltavex-trend-shift"] = Guide(
            productId: "seltavex-trend-shift",
            productName: "Trend Shift",
            title: "SELTAVEX Trend Shift",
            subtitle: "Dual-engine directional confirmation and HTF channel trailing.",
            sourceFileName: "SELTAVEX_TrendShift_User_Guide.pdf",
            highlights: ["Edge Shift is the early pivot read.", "HTF Breakout is the structural trend confirmation.", "Dual Agreement is the flagship setup."],
            sections: [
                Section("Two Engines", "Trend Shift combines a faster Edge Shift engine with a slower HTF Breakout engine. The intended use is to let the early read warn you and the structural read confirm.", "Edge Shift is fast and can be early.", "HTF Breakout confirms structure and is slower.", "Running both gives speed plus reliability.", "The HTF channel is also the natural trailing-stop reference."),
                Section("Signals", "The guide separates fast pivot signals from structural arrows and candle color confirmation.", "Edge Shift arrows warn that the auction may have pivoted.", "HTF Breakout arrows confirm that structural trend flipped.", "Candle color confirms that price has broken the confirmation band in trend direction.", "White or neutral candles are early weakness warnings."),
                Section("Dual Agreement", "The flagship setup is Edge Shift first, HTF Breakout confirmation within a few bars, then candles turning trend color.", "Use the Edge Shift arrow as a heads-up, not the final entry.", "Wait for HTF confirmation.", "Require candle-color confirmation before committing size.", "Check Trade Shield, SELTAVEX zones, Surge, and Key Levels before entering."),
                Section("Invalidation", "Not every Edge Shift becomes a valid trade. The guide calls out failed agreement patterns so traders avoid premature entries.", "No HTF follow-through within the normal waiting window means the pivot is likely premature.", "Edge disagreement against the HTF channel is a conflict, not a trade.", "Neutral candles after entry mean tighten stops or reduce.", "Range and chop conditions are better skipped."),
                Section("Exit Strategy", "The stepped HTF channel is the built-in trail stop. It gives an objective structural stop as the trend develops.", "Primary exit: price closes back through the HTF channel against the position.", "Candles turning white are an early warning.", "Opposite engine signals reduce conviction.", "Trail the channel instead of using gut feel."),
                Section("Configuration And Mistakes", "Defaults are tuned for NQ/MNQ scalping. Enable Edge Shift intentionally when you want the early read.", "HTF Breakout is on by default.", "HTF timeframe can be lowered for faster structural reads or raised for swing work.", "Common mistakes are trading every Edge arrow, trading against the HTF channel, and ignoring neutral candles.", "Trade Shield remains the first veto.")
            ]),

        ["seltavex-first-flat"] = Guide(
            productId: "seltavex-first-flat",
            productName: "First Flat",
            title: "First Flat",
            subtitle: "Multi-timeframe momentum shift detector.",
            sourceFileName: "First_Flat_User_Guide.pdf",
            highlights: ["Detects the first committed no-wick candle in a new direction.", "Warning circles are not entries.", "Confirmed labels are directional triggers."],
            sections: [
                Section("Pattern", "First Flat detects the first flat-top bearish candle after a bullish run or the first flat-bottom bullish candle after a bearish run.", "Flat-top bearish means high equals open and sellers controlled the candle from the start.", "Flat-bottom bullish means low equals open and buyers controlled the candle from the start.", "Only the first candle of a new direction matters; continuation flats are ignored.", "Heikin Ashi mode is on by default for fewer, stronger signals."),
                Section("Three Layers", "The indicator watches three higher timeframes at once.", "HTF 1 default 5m: scalp layer for fast charts.", "HTF 2 default 15m: intraday shift layer.", "HTF 3 default 1H: structural shift layer.", "Scalpers can keep all three on; swing traders usually focus on HTF 2 and HTF 3."),
                Section("Two-Stage Signals", "Signals have a live warning stage and a confirmed label stage.", "A warning circle means the current higher-timeframe bar is forming as a valid flat candle.", "The warning can disappear if a wick forms or direction flips.", "Do not enter on a warning circle.", "A confirmed label means the higher-timeframe bar closed as a valid First Flat."),
                Section("Playbooks", "Use the timeframe of the label to determine trade pace and target ambition.", "HTF 1 scalp: direct fast-chart trigger with tight stop and quick target.", "HTF 2 intraday shift: bigger target and first-pullback entry.", "HTF 3 structural flip: session bias or position-style read.", "Trade with the flat candle, not against it."),
                Section("Signal Stacking", "Conviction increases when multiple layers agree in the same direction.", "HTF 1 alone is low conviction and should be small-size scalp only.", "HTF 2 plus HTF 1 gives higher intraday conviction.", "HTF 3 plus HTF 2 plus HTF 1 in the same direction is the golden stack.", "Zone confluence, Surge agreement, and Trade Shield clearance still matter."),
                Section("Configuration And Mistakes", "Defaults are tuned for NQ/MNQ intraday trading: 5m, 15m, and 1H.", "Wire HTF 2 and HTF 3 alerts before HTF 1 to avoid alert fatigue.", "Never enter on the warning circle.", "Do not fade the flat candle direction.", "Do not treat every layer as the same strength.")
            ])
    };

    /// <summary>
    /// Copies the dictionary values into a new array on every read. Each caller therefore gets its
    /// own snapshot whose length can't change, and reading All inside a loop allocates each time.
    /// The order follows Dictionary enumeration, which the Dictionary type does not promise to
    /// match the declaration order above. A view that needs a stable order should sort the result
    /// itself, for example by product name or title. An empty catalog would yield a zero-length
    /// array, not null.
    /// </summary>
    public static IReadOnlyCollection<UserGuide> All => Guides.Values.ToArray();

    /// <summary>
    /// Answers membership with a single hash lookup, without handing out a guide. An id differing
    /// from a key only in case counts as present. An empty or whitespace-only id returns false,
    /// since no key here is blank. A null id makes the dictionary throw ArgumentNullException
    /// rather than return false, so a caller holding a possibly missing id should check it before
    /// calling.
    /// </summary>
    public static bool HasGuide(string productId)
        => Guides.ContainsKey(productId);

    /// <summary>
    /// Uses one TryGetValue call and maps a miss to null, so an unknown id yields null instead of
    /// KeyNotFoundException, and callers must null-check the result. Case-insensitive matching
    /// applies here as in HasGuide, and so does the ArgumentNullException on a null id. Calling
    /// HasGuide and then Find repeats the hash lookup, whereas Find alone answers both questions in
    /// one step.
    /// </summary>
    public static UserGuide? Find(string productId)
        => Guides.TryGetValue(productId, out var guide) ? guide : null;

    /// <summary>
    /// Forwards its arguments to the UserGuide constructor in the same order and passes null for
    /// the two trailing constructor parameters. As a result, every catalog entry built here leaves
    /// those two values null, and an entry that needs them must call the constructor directly. Five
    /// of the parameters are plain strings, so a swapped pair would still compile. Naming each
    /// argument in the entries above keeps every string's role readable at the call site.
    /// sourceFileName is kept only as text; nothing in this class opens it or checks that such a
    /// file exists.
    /// </summary>
    private static UserGuide Guide(
        string productId,
        string productName,
        string title,
        string subtitle,
        string sourceFileName,
        IReadOnlyList<string> highlights,
        IReadOnlyList<UserGuideSection> sections)
        => new(productId, productName, title, subtitle, sourceFileName, highlights, sections, null, null);

    /// <summary>
    /// The params array lets each entry list its bullets inline after the body, in display order. A
    /// call that passes no bullets gets a zero-length array rather than null. Images are always
    /// Array.Empty, the framework's shared zero-length instance, so no allocation happens per
    /// section. Consumers can enumerate images without a null check and will find nothing to render
    /// for any section in this catalog.
    /// </summary>
    private static UserGuideSection Section(string title, string body, params string[] bullets)
        => new(title, body, bullets, Array.Empty<UserGuideImage>());
}
