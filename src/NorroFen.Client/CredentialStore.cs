/*
 * Keeps a single saved login (auth server, username, password, plus an optional device token and
 * slot) per Windows user, in a file under the local application data folder encrypted with DPAPI
 * in current-user scope and fixed entropy. The public methods pass the default path to internal
 * variants that take any path. Each change reads the whole record through LoadAt, builds a new
 * Stored record and rewrites the file through Write. A missing, undecryptable or malformed file
 * reads as no credentials.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorroFen.Client;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class CredentialStore
{
    private static readonly byte[] Entropy = "EvdeBex.Landaria.Credential.v1"u8.ToArray();

    private static string FilePath
    {
        get
        {
            // Every access creates the folder if needed, so even Load and Clear create it.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorroFen");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "creds.dat");
        }
    }

    public static void Save(string authServer, string username, string password) => SaveAt(FilePath, authServer, username, password);

    public static StoredCredential? Load() => LoadAt(FilePath);

    public static bool SaveDeviceToken(int slot, string deviceToken) => SaveDeviceTokenAt(FilePath, slot, deviceToken);

    public static void ClearDeviceToken() => ClearDeviceTokenAt(FilePath);

    public static void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    internal static void SaveAt(string path, string authServer, string username, string password)
    {
        var existing = LoadAt(path);
        // Keeps the device token only when server and username match exactly with ordinal
        // comparison; saving "Alice" over "alice" drops the token and resets the slot to 0.
        bool keepDevice = existing?.DeviceToken != null &&
                          string.Equals(existing.AuthServer, authServer, StringComparison.Ordinal) &&
                          string.Equals(existing.Username, username, StringComparison.Ordinal);
        Write(path, new Stored(authServer, username, password,
            keepDevice ? existing!.DeviceToken : null,
            keepDevice ? existing!.DeviceSlot : 0));
    }

    internal static StoredCredential? LoadAt(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var protectedBytes = File.ReadAllBytes(path);
            // Fails with CryptographicException for another Windows user or different entropy,
            // which LoadAt turns into null.
            var plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<Stored>(plain);
            // A file holding JSON null deserializes to null and reads as no credentials; file I/O
            // errors are not caught and reach the caller.
            return stored == null ? null : new StoredCredential(stored.AuthServer, stored.Username, stored.Password, stored.DeviceToken, stored.DeviceSlot);
        }
        catch (CryptographicException)
        {
            return null; // corrupted / foreign blob
        }
        catch (JsonException)
        {
            return null; // corrupted payload
        }
    }

    internal static bool SaveDeviceTokenAt(string path, int slot, string deviceToken)
    {
        // Rejects a null or blank token before touching the file.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceToken);
        var existing = LoadAt(path);
        // Returns false when there is no readable login record to attach the token to.
        if (existing == null) return false;
        Write(path, new Stored(existing.AuthServer, existing.Username, existing.Password, deviceToken, slot));
        return true;
    }

    internal static void ClearDeviceTokenAt(string path)
    {
        var existing = LoadAt(path);
        // Skips the rewrite when there is no token to remove.
        if (existing == null || existing.DeviceToken == null) return;
        Write(path, new Stored(existing.AuthServer, existing.Username, existing.Password, null, 0));
    }

    private static void Write(string path, Stored stored)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(stored);
        var blob = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        // Replaces the whole file each time.
        File.WriteAllBytes(path, blob);
    }

    /// <summary>
    /// Property names become the JSON keys, so renaming them stops existing files from loading; the
    /// defaults fill in device fields that are absent from the JSON.
    /// </summary>
    private sealed record Stored(string AuthServer, string Username, string Password, string? DeviceToken = null, int DeviceSlot = 0);
}

public sealed record StoredCredential(string AuthServer, string Username, string Password, string? DeviceToken = null, int DeviceSlot = 0);
