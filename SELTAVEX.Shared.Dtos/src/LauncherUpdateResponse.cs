namespace SELTAVEX.Shared.Dtos;

/// <summary>
/// Resposta da checagem de atualização do launcher — o installer lê esse
/// payload pra decidir se oferece atualização, força update (abaixo do mínimo) ou
/// sai em silêncio. Escopo do payload: só o próprio launcher.
/// </summary>
public sealed record LauncherUpdateResponse(
    string  LatestVersion,
    string  MinimumRequiredVersion,
    bool    UpdateRequired,
    string  InstallerUrl,
    string  InstallerSha256,
    string? ReleaseNotes,
    string? ForceUpdateMessage);
