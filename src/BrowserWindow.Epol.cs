/*
 * Decides whether a URL points at an ePol case-related page and loads the ePol start page in its
 * WebView without changing the active tab. The URL check is a case-insensitive substring match
 * against a fixed list of paths. The background loader first ensures the ePol WebView exists, then
 * navigates or reloads depending on whether the start page is already showing, and finally
 * re-activates whichever tab was active when it began.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace SolvaLio;

public partial class BrowserWindow
{
    internal static bool IsEpolCaseUrl(string rawUrl)
    {
        // Null, empty or whitespace-only input is never treated as a case URL.
        if (string.IsNullOrWhiteSpace(rawUrl)) return false;
        // The paths may appear anywhere in the string, so a URL that carries one in its query also
        // matches.
        return rawUrl.Contains("/epol/app/caso/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.Contains("/epol/app/documento/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.Contains("/epol/app/siscart/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.Contains("/epol/app/pecanova/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.Contains("/epol/app/inquerito/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.Contains("/epol/app/flagranteIpl/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.Contains("/epol/app/flagrante/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.Contains("/epol2/gerar-rdf/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.Contains("/epol2/flagrante/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.Contains("/epol2/caso/", StringComparison.OrdinalIgnoreCase)
               || rawUrl.Contains("/epol2/documento/", StringComparison.OrdinalIgnoreCase);
    }

    private async Task EnsureEpolLoadedInBackgroundAsync(bool force)
    {
        var activeBefore = _activeBrowserTab;
        await EnsureWebViewAsync(BrowserTabKind.Epol, false);
        // If the WebView core is still unavailable, the method returns without navigating or
        // restoring the tab.
        if (EpolWebView.CoreWebView2 == null) return;

        var currentSource = EpolWebView.Source?.ToString();
        // Trailing slashes are trimmed on both sides, so "…/epol/" and "…/epol" count as the same
        // index page.
        var isEpolIndex = string.Equals(currentSource?.TrimEnd('/'), EpolDefaultUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

        if (isEpolIndex)
        {
            if (force)
            {
                _logger.Info("Recarregando ePol em segundo plano.");
                EpolWebView.CoreWebView2.Reload();
            }
            else
            {
                _logger.Info("ePol ja esta carregado em segundo plano.");
            }
        }
        else
        {
            _logger.Info("Carregando ePol em segundo plano.");
            EpolWebView.CoreWebView2.Navigate(EpolDefaultUrl);
        }

        // The earlier tab is re-activated only if it is still active after the awaits, so a tab
        // the user switched to meanwhile is left alone.
        if (_activeBrowserTab == activeBefore)
            ActivateBrowserTab(activeBefore);
    }

    private enum BrowserTabKind
    {
        Pje,
        ProcessoPje,
        Epol,
        EpolCase
    }
}
