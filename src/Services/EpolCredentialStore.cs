/*
 * Stores and reads back the ePol credential as a small indented JSON file with the e-mail in clear
 * and the password only as base64 of DPAPI-protected UTF-8 bytes. Read undoes those steps and
 * turns any failure into null, which HasCredential relies on.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolvaLio.Services;

/// <summary>
/// Keeps the ePol credential in one file under the data folder; the password is protected with the
/// Windows user's DPAPI key, so only the same user on the same machine can read it back.
/// </summary>
public sealed class EpolCredentialStore : IEpolCredentialStore
{
    private readonly string _path;

    public EpolCredentialStore(string? path = null)
    {
        // A null, empty or whitespace path falls back to epol-credential.json under DataRoot.
        _path = string.IsNullOrWhiteSpace(path) ? Path.Combine(AppPaths.DataRoot, "epol-credential.json") : path;
    }

    /// <summary>
    /// True only when the file parses and decrypts, so a corrupt file or one protected by another
    /// Windows user reports false.
    /// </summary>
    public bool HasCredential() => Read() is not null;

    public EpolCredential? Read()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var stored = JsonSerializer.Deserialize<StoredCredential>(File.ReadAllText(_path));
            // A stored e-mail without a protected password counts as no credential.
            if (stored is null || string.IsNullOrEmpty(stored.ProtectedPassword)) return null;
            // The null entropy must match the Protect call in Write, or decryption fails and Read
            // returns null.
            var password = ProtectedData.Unprotect(Convert.FromBase64String(stored.ProtectedPassword), null, DataProtectionScope.CurrentUser);
            return new EpolCredential { Email = stored.Email ?? "", Password = Encoding.UTF8.GetString(password) };
        }
        catch
        {
            return null;
        }
    }

    public void Write(string password, string? email = null)
    {
        var protectedPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        // With no e-mail given, the earlier one is kept because Read runs before the file is
        // overwritten; if that read fails, the e-mail becomes empty.
        var stored = new StoredCredential
        {
            Email = email ?? Read()?.Email ?? "",
            ProtectedPassword = Convert.ToBase64String(protectedPassword)
        };
        // Creates the data folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void Delete()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    private sealed class StoredCredential
    {
        public string? Email { get; set; }
        public string? ProtectedPassword { get; set; }
    }
}
