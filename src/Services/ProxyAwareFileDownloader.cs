using System.Net;
using SolvaLio.Models;
using Velopack.Sources;

namespace SolvaLio.Services;

/// <summary>
/// Update downloader that follows the proxy setting at each download: "OS" uses the system proxy with
/// the Windows credentials, "Sem proxy" goes direct and "Proxy manual" uses AppSettings.ManualProxy.
/// </summary>
public sealed class ProxyAwareFileDownloader : HttpClientFileDownloader
{
    private readonly Func<AppSettings> _settingsProvider;

    public ProxyAwareFileDownloader(Func<AppSettings> settingsProvider)
    {
        _settingsProvider = settingsProvider;
    }

    protected override HttpClientHandler CreateHttpClientHandler()
    {
        var handler = base.CreateHttpClientHandler();
        var settings = _settingsProvider();
        if (string.Equals(settings.ProxyMode, "Sem proxy", StringComparison.OrdinalIgnoreCase))
        {
            handler.UseProxy = false;
        }
        else if (string.Equals(settings.ProxyMode, "Proxy manual", StringComparison.OrdinalIgnoreCase) &&
                 !string.IsNullOrWhiteSpace(settings.ManualProxy))
        {
            handler.UseProxy = true;
            handler.Proxy = new WebProxy(settings.ManualProxy.Trim()) { Credentials = CredentialCache.DefaultCredentials };
        }
        else
        {
            handler.UseProxy = true;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
        }

        return handler;
    }
}
