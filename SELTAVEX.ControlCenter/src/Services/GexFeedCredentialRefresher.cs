/*
 * Keeps a per-user feed credential file for the GEX service in step with the signed-in account and
 * a consent marker. Start launches one background loop that calls TickAsync about every five
 * seconds. Each tick clears the file when the marker or email is absent and resets on an account
 * change. At most once a minute it posts the device fingerprint to the session endpoint, validates
 * the reply and writes token, expiry, snapshot endpoint and poll interval as JSON. _fileGate
 * serializes file changes with Dispose, which deletes the file and stops the loop.
 */
using SELTAVEX.Shared.Dtos;
using System.Net;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SELTAVEX.ControlCenter.Services;

internal sealed class GexFeedCredentialRefresher : IDisposable
{
    private readonly HttpClient _http;
    private readonly Func<string?> _currentEmail;
    private readonly string _fingerprint;
    private readonly string _path;
    private readonly string _marker;
    private readonly TimeProvider _clock;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _fileGate = new();
    private bool _disposed;
    private DateTimeOffset _nextAttempt = DateTimeOffset.MinValue;
    private string? _email;
    private Task? _loop;

    /// <summary>
    /// Sits in the same SID-keyed folder under CommonApplicationData as the service license cache.
    /// </summary>
    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SELTAVEX", "GEX", "Licenses",
        WindowsIdentity.GetCurrent().User!.Value, "feed.json");

    internal GexFeedCredentialRefresher(
        HttpClient http, Func<string?> currentEmail, string fingerprint,
        string? path = null, TimeProvider? clock = null)
    {
        var baseAddress = http.BaseAddress;
        // Construction fails unless the client has a base address that is HTTPS or loopback.
        if (baseAddress is null || baseAddress.Scheme != Uri.UriSchemeHttps && !baseAddress.IsLoopback)
            throw new ArgumentException("GEX feed credentials require HTTPS.");

        _http = http;
        _currentEmail = currentEmail;
        _fingerprint = fingerprint;
        _path = path ?? DefaultPath;
        // The feed.enabled marker sits next to the credential file, and its absence alone is
        // enough to clear the credential.
        _marker = Path.Combine(Path.GetDirectoryName(_path)!, "feed.enabled");
        _clock = clock ?? TimeProvider.System;
    }

    internal void Start()
    {
        // A second Start after the loop exists returns without starting another.
        if (_loop is not null)
            return;

        var ct = _stop.Token;
        _loop = Task.Run(async () => {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await TickAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                // Refresh attempts own a local timeout but are still retried below.
                catch (Exception ex)
                {
                    // Only the exception type name is logged, not its message.
                    Serilog.Log.Warning("GEX feed credential refresh failed ({ErrorType}).", ex.GetType().Name);
                }

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, ct);
    }

    internal async Task TickAsync(CancellationToken ct = default)
    {
        var email = _currentEmail();
        lock (_fileGate)
        {
            // After Dispose a tick does nothing, so a late tick cannot recreate the deleted file.
            if (_disposed) return;
            // No consent or visible session means no live/cached feed credential remains.
            if (!File.Exists(_marker) || string.IsNullOrWhiteSpace(email))
            {
                ClearFile();
                _email = null;
                _nextAttempt = DateTimeOffset.MinValue;
                return;
            }
            // Never let one SELTAVEX account inherit another account's feed credential.
            if (!string.Equals(email, _email, StringComparison.OrdinalIgnoreCase))
            {
                ClearFile();
                _email = email;
                _nextAttempt = DateTimeOffset.MinValue;
            }
        }
        // The 60-second throttle is armed before the request, so failed or timed-out attempts are
        // spaced the same way; with the 5-second loop, roughly eleven ticks in between return
        // here.
        if (_clock.GetUtcNow() < _nextAttempt) return;
        _nextAttempt = _clock.GetUtcNow().AddSeconds(60);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each request gets its own 15-second limit on top of the loop's stop token.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await _http.PostAsJsonAsync(
            "/api/v1/gex/session", new GexFeedSessionRequest(_fingerprint), timeout.Token).ConfigureAwait(false);
        // 401, 403 and 404 clear the file and end the tick quietly; other error statuses throw
        // below and are logged by the loop.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            lock (_fileGate) ClearFile();
            return;
        }
        response.EnsureSuccessStatusCode();

        var session = await response.Content.ReadFromJsonAsync<GexFeedSessionResponse>(timeout.Token).ConfigureAwait(false);
        // An accepted reply needs a token of gex1_ plus 64 lowercase hex digits, an expiry more
        // than 15 minutes ahead and a poll interval of 2 to 30 seconds; e.g. PollSeconds 1 or an
        // expiry 10 minutes out throws.
        if (session is null || !Regex.IsMatch(session.Token ?? "", "^gex1_[0-9a-f]{64}$") ||
            session.ExpiresAtUtc <= _clock.GetUtcNow() ||
            session.ExpiresAtUtc <= _clock.GetUtcNow().AddMinutes(15) ||
            session.PollSeconds is < 2 or > 30)
            throw new InvalidDataException("Invalid GEX feed session response.");

        // The endpoint is resolved against the client's base address, so the file points at the
        // same host that issued the session.
        var snapshotUri = new Uri(_http.BaseAddress!, "/api/v1/gex/snapshot").AbsoluteUri;
        var file = JsonSerializer.Serialize(new {
            schemaVersion = 1,
            token = session.Token,
            expiresAtUtc = session.ExpiresAtUtc,
            endpoint = snapshotUri,
            pollSeconds = session.PollSeconds,
            fingerprint = _fingerprint
        });
        lock (_fileGate)
        {
            // Conditions are rechecked after the awaits: disposal, cancellation, a removed marker
            // or a different account since the tick began clear the file instead of writing it.
            if (_disposed || ct.IsCancellationRequested || !File.Exists(_marker) ||
                !string.Equals(_currentEmail(), email, StringComparison.OrdinalIgnoreCase))
            {
                ClearFile();
                return;
            }
            // The write happens only if the license folder already exists, as WriteIfInstalled
            // decides.
            GexServiceLicenseCache.WriteIfInstalled(_path, file);
        }
    }

    private void ClearFile()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    public void Dispose()
    {
        lock (_fileGate)
        {
            if (_disposed) return;
            _disposed = true;
            // File errors during disposal are swallowed so the loop is still cancelled.
            try { ClearFile(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        _stop.Cancel();
        _stop.Dispose();
    }
}
