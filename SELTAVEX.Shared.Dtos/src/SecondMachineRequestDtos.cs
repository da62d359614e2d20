using System;

namespace SELTAVEX.Shared.Dtos;

/// <summary>Request payload for a second machine purchase submission.</summary>
public sealed record SecondMachineRequestCreateRequest(
    string? RequestedMachineName,
    string? Purpose,
    bool IsVps,
    string? VpsProvider,
    string? SubmittedIp,
    string? Notes);

/// <summary>Public response for a second machine request.</summary>
public sealed record SecondMachineRequestDto(
    Guid Id,
    string RequestedMachineName,
    string Purpose,
    bool IsVpsClaimed,
    string? VpsProvider,
    string? SubmittedIp,
    string? ServerObservedIp,
    string Status,
    string? DenialReason,
    bool? IpCheckIsDatacenter,
    string? IpCheckProvider,
    string? IpCheckOrg,
    string? IpCheckAsn,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>Response combining created request with VPS CTA after request create.</summary>
public sealed record SecondMachineRequestCreateResponse(
    SecondMachineRequestDto Request,
    string Message,
    VpsCtaDto? VpsCta);
