/*
 * Immutable records carrying product data: ProductDto describes one product with its access,
 * licensing and beta flags, and ProductListResponse wraps a read-only list of them.
 */
using System.Collections.Generic;

namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// The first eleven parameters are required; HasPackage and AutomaticEntitlement default to true,
/// and every other optional parameter defaults to false or null.
/// </summary>
public sealed record ProductDto(
    string Id,
    string Name,
    string Description,
    string Type,
    string Channel,
    string ExternalUrl,
    string LatestVersion,
    string LicenseStatus,
    bool AccessAllowed,
    string Action,
    string SubscribeUrl,
    string? DashboardDescription = null,
    string? ShortDescription = null,
    string? LongDescription = null,
    string? NoAccessButtonText = null,
    string? NoAccessMessage = null,
    bool IsInviteOnly = false,
    bool ComingSoon = false,
    bool Hidden = false,
    bool HasPackage = true,
    string? BlockedReason = null,
    string? BlockedMessage = null,
    VpsCtaDto? VpsCta = null,
    bool HasUserGuide = false,
    bool IsBetaProduct = false,
    bool BetaRequestable = false,
    bool AutomaticEntitlement = true,
    int? DefaultMachineLimit = null,
    string? BetaRequestStatus = null);

/// <summary>
/// Record equality compares the Products list by reference, not by its contents.
/// </summary>
public sealed record ProductListResponse(IReadOnlyList<ProductDto> Products);
