/*
 * Carries an optional note a requester may attach when asking for beta access.
 */
namespace SELTAVEX.Shared.Dtos;

public sealed record BetaAccessRequestSubmission(string? RequesterNote = null);
