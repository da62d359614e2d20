/*
 * Immutable record pairing an error code with a message, compared by value.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record ErrorResponse(string Code, string Message);
