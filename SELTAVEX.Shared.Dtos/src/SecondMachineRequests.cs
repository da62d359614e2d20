/*
 * Pairs a list of second-machine requests with one VpsCtaDto holding text, button text and URL.
 */
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

public sealed record SecondMachineRequestListResponse(
    IReadOnlyList<SecondMachineRequestDto> Requests,
    VpsCtaDto VpsCta);

public sealed record VpsCtaDto(
    string Text,
    string ButtonText,
    string Url);
