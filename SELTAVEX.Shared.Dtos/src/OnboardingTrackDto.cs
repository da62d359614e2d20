/*
 * Record of an onboarding track's texts, video with readiness flag and placeholder, and routine.
 */
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

public sealed record OnboardingTrackDto(
    string Key,
    string Title,
    string Eyebrow,
    string Description,
    string VideoUrl,
    bool VideoReady,
    string VideoPlaceholder,
    IReadOnlyList<string> Routine);
