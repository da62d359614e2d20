using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// A product's user guide as the API serves it; UserGuide.FromDto maps it to the client records.
/// </summary>
public sealed record UserGuideDto(
    string? ProductId,
    string? ProductName,
    string? Title,
    string? Subtitle,
    string? SourceFileName,
    IReadOnlyList<string>? Highlights,
    IReadOnlyList<UserGuideSectionDto> Sections,
    string? PdfFileName = null,
    string? PdfUrl = null);

public sealed record UserGuideSectionDto(
    string? Title,
    string? Body,
    IReadOnlyList<string>? Bullets,
    IReadOnlyList<UserGuideImageDto>? Images);

public sealed record UserGuideImageDto(string? Source, string? AltText, string? Caption);
