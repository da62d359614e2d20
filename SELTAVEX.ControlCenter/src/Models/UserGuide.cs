/*
 * Converts a shared user-guide DTO into client-side records that a guide view reads, and adds
 * small flags for whether a PDF, images, text or a caption is present. FromDto copies the
 * top-level fields and rebuilds each section and image as a client record.
 */
using System.Collections.Generic;
using System.Linq;

namespace SELTAVEX.ControlCenter.Models;

public sealed record UserGuide(
    string? ProductId,
    string? ProductName,
    string? Title,
    string? Subtitle,
    string? SourceFileName,
    IReadOnlyList<string>? Highlights,
    IReadOnlyList<UserGuideSection>? Sections,
    string? PdfFileName = null,
    string? PdfUrl = null
)
{
    public static UserGuide FromDto(SELTAVEX.Shared.Dtos.UserGuideDto dto)
    {
        // Sections and their images are materialised into arrays, and a section whose Images is
        // null gets an empty array, so HasImages can read Count.
        return new UserGuide(
            dto.ProductId,
            dto.ProductName,
            dto.Title,
            dto.Subtitle,
            dto.SourceFileName,
            dto.Highlights,
            dto.Sections.Select(s => new UserGuideSection(
                s.Title,
                s.Body,
                s.Bullets,
                s.Images?.Select(i => new UserGuideImage(
                    i.Source,
                    i.AltText,
                    i.Caption
                )).ToArray() ?? System.Array.Empty<UserGuideImage>()
            )).ToArray(),
            dto.PdfFileName,
            dto.PdfUrl
        );
    }

    /// <summary>
    /// A PDF is offered only when PdfUrl is non-blank; PdfFileName alone is not enough.
    /// </summary>
    public bool HasPdf => !string.IsNullOrWhiteSpace(PdfUrl);
}

public sealed record UserGuideSection(
    string? Title,
    string? Body,
    IReadOnlyList<string>? Bullets,
    IReadOnlyList<UserGuideImage>? Images)
{
    public bool HasImages => Images.Count > 0;

    public bool HasText => !string.IsNullOrWhiteSpace(Body) || Bullets?.Count > 0;
}

public sealed record UserGuideImage(string? Source, string? AltText, string? Caption)
{
    public bool HasCaption => !string.IsNullOrWhiteSpace(Caption);
}
