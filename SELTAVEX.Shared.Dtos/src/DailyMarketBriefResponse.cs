/*
 * Wraps a single brief record as a response payload.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record DailyMarketBriefResponse(DailyMarketBriefDto Brief);
