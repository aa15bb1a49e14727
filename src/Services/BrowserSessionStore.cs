using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace SolvaLio.Services;

/// <summary>
/// Keeps the PJe and ePol login cookies of the embedded browser in one file protected with the
/// Windows user's DPAPI key. All tabs share one cookie jar, so each save replaces the file with the
/// jar's current PJe/ePol cookies; restore puts them back (session cookies included) after a restart.
/// </summary>
public sealed class BrowserSessionStore
{
    // The same domains the tab-to-tab cookie copies in BrowserWindow keep.
    private static readonly Regex SessionDomains = new(@"pje|trf3|jus\.br|pf\.gov\.br|microsoftonline\.com|login\.live\.com|login\.microsoft\.com", RegexOptions.IgnoreCase);
    private readonly string _path;
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public BrowserSessionStore(string path)
    {
        _path = path;
    }

    public async Task SaveAsync(CoreWebView2 webView)
    {
        var cookies = (await webView.CookieManager.GetCookiesAsync(null))
            .Where(cookie => SessionDomains.IsMatch(cookie.Domain ?? ""))
            .Select(cookie => new StoredCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path, cookie.IsSession ? null : cookie.Expires, cookie.IsHttpOnly, cookie.IsSecure, cookie.SameSite))
            .ToList();
        var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(cookies), null, DataProtectionScope.CurrentUser);
        await _fileLock.WaitAsync();
        try
        {
            await File.WriteAllBytesAsync(_path, data);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>A missing or unreadable file (for example a legacy one copied by the migration) restores nothing.</summary>
    public async Task RestoreAsync(CoreWebView2 webView)
    {
        List<StoredCookie>? cookies;
        await _fileLock.WaitAsync();
        try
        {
            if (!File.Exists(_path)) return;
            cookies = JsonSerializer.Deserialize<List<StoredCookie>>(ProtectedData.Unprotect(await File.ReadAllBytesAsync(_path), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            return;
        }
        finally
        {
            _fileLock.Release();
        }

        foreach (var stored in cookies ?? new List<StoredCookie>())
        {
            if (stored.Expires < DateTime.Now) continue;
            // Same copy as BrowserWindow.SincronizarCookiesEpolAsync: name, value, domain, path, flags and expiry.
            var cookie = webView.CookieManager.CreateCookie(stored.Name, stored.Value, stored.Domain, stored.Path);
            cookie.IsHttpOnly = stored.IsHttpOnly;
            cookie.IsSecure = stored.IsSecure;
            cookie.SameSite = stored.SameSite;
            if (stored.Expires is { } expires) cookie.Expires = expires;
            webView.CookieManager.AddOrUpdateCookie(cookie);
        }
    }

    private sealed record StoredCookie(string Name, string Value, string Domain, string Path, DateTime? Expires, bool IsHttpOnly, bool IsSecure, CoreWebView2CookieSameSiteKind SameSite);
}
