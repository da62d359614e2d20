/*
 * Keeps sign-in tokens either in a DPAPI-encrypted file for the current Windows user or only in
 * memory. _sessionOnly selects memory-only storage and _sessionTokens holds those tokens; every
 * public method takes _gate so mode switches, saves and clears cannot interleave. Save follows the
 * current mode, SavePersistent and SaveSessionOnly switch it, and both clear methods return to
 * persistent mode with nothing stored.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SELTAVEX.ControlCenter.Models;

namespace SELTAVEX.ControlCenter.Services;

/// <summary>Persists JWT tokens encrypted with Windows DPAPI under the current user's LocalApplicationData.</summary>
public sealed class DpapiTokenStorage : ITokenStorage
{
    private readonly string _path;
    private StoredTokens? _sessionTokens;
    private bool _sessionOnly;
    private readonly object _gate = new();

    /// <summary>Creates a DPAPI token store, defaulting to %LocalAppData%\IxbeLio\auth.dat.</summary>
    public DpapiTokenStorage(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxbeLio", "auth.dat");
        // The folder is created up front so later writes need not check for it.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    /// <summary>
    /// Returns stored tokens or null, returning null (rather than throwing) when the
    /// ciphertext can't be decrypted, e.g., DPAPI scope mismatch or file corruption.
    /// </summary>
    public StoredTokens? Load()
    {
        lock (_gate)
        {
            return LoadLocked();
        }
    }

    private StoredTokens? LoadLocked()
    {
        // In-memory tokens take precedence over the file; in session-only mode with none held, the
        // file is not read even if one exists.
        if (_sessionTokens is not null) return _sessionTokens;
        if (_sessionOnly) return null;
        if (!File.Exists(_path)) return null;
        try
        {
            var cipher = File.ReadAllBytes(_path);
            // CurrentUser scope limits decryption to the same Windows user; the null entropy here
            // must match the null passed to Protect.
            var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredTokens>(plain);
        }
        catch
        {
            // Any decrypt or JSON failure is reported as no tokens, and the unreadable file stays
            // until the next save or clear.
            return null;
        }
    }

    /// <summary>Backwards-compatible persistent save.</summary>
    public void Save(StoredTokens tokens)
    {
        lock (_gate)
        {
            // In session-only mode, rotated tokens stay in memory and any file is removed again,
            // so the session keeps no copy on disk.
            if (_sessionOnly)
            {
                _sessionTokens = tokens;
                DeletePersistedFile();
                return;
            }

            SavePersistentLocked(tokens);
        }
    }

    /// <summary>Explicitly persists tokens and returns the connector to persistent auth mode.</summary>
    public void SavePersistent(StoredTokens tokens)
    {
        lock (_gate)
        {
            SavePersistentLocked(tokens);
        }
    }

    /// <summary>
    /// Replaces any persisted token with session-only tokens. Once this mode is chosen,
    /// later access/refresh rotations stay in memory only until sign-out or explicit persist.
    /// </summary>
    public void SaveSessionOnly(StoredTokens tokens)
    {
        lock (_gate)
        {
            DeletePersistedFile();
            _sessionOnly = true;
            _sessionTokens = tokens;
        }
    }

    /// <summary>Clears only if the current token still is the session that just expired.</summary>
    public bool ClearIfCurrent(StoredTokens expected)
    {
        lock (_gate)
        {
            var current = LoadLocked();
            // Compares with StoredTokens' own != operator; if the tokens were already rotated,
            // nothing is cleared and false is returned.
            if (current is null || current != expected)
                return false;
            _sessionOnly = false;
            _sessionTokens = null;
            DeletePersistedFile();
            return true;
        }
    }

    /// <summary>Wipes all stored tokens (used on logout or subscriber switch).</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _sessionOnly = false;
            _sessionTokens = null;
            DeletePersistedFile();
        }
    }

    private void SavePersistentLocked(StoredTokens tokens)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(tokens);
        var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_path, cipher);
        // Writing the file ends session-only mode and drops in-memory tokens, so Load reads from
        // disk afterwards.
        _sessionOnly = false;
        _sessionTokens = null;
    }

    private void DeletePersistedFile()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }
}
