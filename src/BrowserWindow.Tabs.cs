/*
 * Runs the browser window's four tabs (PJe, Processo PJe, ePol, Caso ePol), each with its own
 * WebView2, which is created the first time the tab is needed. Every WebView is built from a
 * single shared environment, and all of them get the same event handlers and the telemetry script.
 * The ePol home tab also gets the case-link interceptor, and the Caso ePol tab also reports its
 * network responses. The stored browser session is restored into the cookie jar only once, when
 * the first core is created. The URL classifiers here decide which tab a page belongs to and
 * whether a login has finished.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

public partial class BrowserWindow
{
    private const string EpolDefaultUrl = "https://epol.pf.gov.br/epol2/";

    private readonly Logger _logger;
    private AppSettings _settings;
    private readonly PJeAutomationService _pjeAutomation;
    private readonly IEpolCredentialStore _credentialStore;
    /// <summary>
    /// Both stores point at files under AppPaths, so the session and the window placement outlive
    /// the process.
    /// </summary>
    private readonly BrowserSessionStore _browserSessionStore = new(AppPaths.BrowserSessionPath);
    private readonly WindowPlacementStore _windowPlacementStore = new(AppPaths.WindowPlacementPath);
    private readonly DispatcherTimer _placementSaveTimer;
    /// <summary>
    /// Holds one initialization task per tab, so callers that arrive while a WebView is still
    /// starting await that same start instead of starting a second one.
    /// </summary>
    private readonly Dictionary<BrowserTabKind, Task> _webViewInitializations = new();
    /// <summary>
    /// Caches the environment creation task, so parallel tab initializations share one CreateAsync
    /// call.
    /// </summary>
    private Task<CoreWebView2Environment>? _webViewEnvironmentCreation;
    private CoreWebView2Environment? _webViewEnvironment;
    /// <summary>
    /// Set before the restore is awaited, so a second tab that initializes meanwhile does not
    /// restore the session again.
    /// </summary>
    private bool _sessionRestored;
    private BrowserTabKind _activeBrowserTab = BrowserTabKind.Pje;
    private TaskCompletionSource<bool>? _navigationCompletion;
    /// <summary>
    /// Set by the automation entry points before they drive a tab.
    /// </summary>
    private bool _roboAtivo;
    private bool _closingAfterSessionSave;

    /// <summary>
    /// Telemetry of every tab (top document only): clicks, JS errors and console warnings, and SPA
    /// route changes, posted as the telemetria-* messages WebView_WebMessageReceived reads.
    /// A click's text never holds a typed value: an input's value is sent only for button-like inputs.
    /// </summary>
    private const string TelemetryScript = """
        (() => {
          if (window.top !== window || !window.chrome?.webview || window.__solvalioTelemetria) return;
          window.__solvalioTelemetria = true;
          const enviar = (type, data) => { try { window.chrome.webview.postMessage({ type, data }); } catch {} };
          const texto = value => String(value || '').replace(/\s+/g, ' ').trim().slice(0, 80);
          document.addEventListener('click', event => {
            const el = event.target?.closest?.('a, button, input, select, [role="button"], [onclick]') || event.target;
            if (!el?.tagName) return;
            enviar('telemetria-interacao', { tag: el.tagName.toLowerCase(), text: texto(el.innerText || (/^(button|submit|reset)$/i.test(el.type) ? el.value : '')), id: String(el.id || ''), classe: texto(typeof el.className === 'string' ? el.className : '') });
          }, true);
          window.addEventListener('error', event => enviar('telemetria-erro-js', { message: String(event.message || ''), filename: String(event.filename || ''), lineno: Number(event.lineno) || 0, colno: Number(event.colno) || 0 }));
          window.addEventListener('unhandledrejection', event => enviar('telemetria-erro-js', { message: 'Promise rejeitada: ' + String(event.reason?.message || event.reason || ''), filename: location.href, lineno: 0, colno: 0 }));
          const avisoOriginal = console.warn;
          console.warn = (...args) => {
            enviar('telemetria-erro-js', { message: '[Console Warn] ' + args.map(String).join(' '), filename: location.href, lineno: 0, colno: 0 });
            return avisoOriginal.apply(console, args);
          };
          const avisarNavegacao = () => enviar('telemetria-navegacao-spa', { url: location.href });
          for (const nome of ['pushState', 'replaceState']) {
            const original = history[nome];
            history[nome] = function (...args) { const resultado = original.apply(this, args); avisarNavegacao(); return resultado; };
          }
          window.addEventListener('popstate', avisarNavegacao);
          window.addEventListener('hashchange', avisarNavegacao);
        })();
        """;

    /// <summary>
    /// ePol home tab only: a click on a case link that the SPA router would open in place is sent to
    /// the app (epol-open-case-by-url), as NavigationStarting does for full navigations.
    /// </summary>
    private const string EpolCaseLinkScript = """
        (() => {
          if (window.top !== window || !window.chrome?.webview) return;
          document.addEventListener('click', event => {
            const link = event.target?.closest?.('a[href]');
            if (!event.isTrusted || !link || !/\/(epol\/app|epol2)\/(caso|documento|inquerito|flagranteIpl|flagrante)\/\d+/i.test(link.href)) return;
            event.preventDefault();
            event.stopImmediatePropagation();
            const numero = String((link.closest('tr') || link).innerText || '').match(/\b20\d{2}\.\d{6,}\b/);
            window.chrome.webview.postMessage({ type: 'epol-open-case-by-url', url: link.href, caseNumber: numero ? numero[0] : '' });
          }, true);
        })();
        """;

    public BrowserWindow(AppSettings settings, Logger logger, PJeAutomationService pjeAutomation, IEpolCredentialStore credentialStore)
    {
        InitializeComponent();
        _settings = settings;
        _logger = logger;
        _pjeAutomation = pjeAutomation;
        _credentialStore = credentialStore;
        // Placement saves are debounced: each Tick saves after 600 ms of quiet.
        _placementSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _placementSaveTimer.Tick += PlacementSaveTimer_Tick;
        // The saved placement is applied before the window is first shown.
        _windowPlacementStore.Restore(this, "BrowserWindow");
        // Starts on the PJe tab so that exactly one WebView is visible and its button is checked,
        // even before any core exists.
        ActivateBrowserTab(BrowserTabKind.Pje);
    }

    public void UpdateSettings(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>Started by Window_Loaded: the PJe tab's WebView and the ePol home loading in the background.</summary>
    private async Task InitializeAsync()
    {
        // The PJe core is awaited first, so the ePol home loads with the already-restored session.
        await EnsureWebViewAsync(BrowserTabKind.Pje, focusInput: false);
        await EnsureEpolLoadedInBackgroundAsync(false);
        StatusTextBlock.Text = "Navegador PJe/ePol pronto.";
    }

    private async void BrowserTab_Click(object sender, RoutedEventArgs e)
    {
        // A click on a tab button resolves through its Tag, since buttons never match a WebView or
        // core by reference.
        var tab = GetTabKindFromSender(sender);
        ActivateBrowserTab(tab);
        await EnsureWebViewAsync(tab);
    }

    private WebView2 GetWebView(BrowserTabKind tab) => tab switch
    {
        BrowserTabKind.ProcessoPje => ProcessoPjeWebView,
        BrowserTabKind.Epol => EpolWebView,
        BrowserTabKind.EpolCase => EpolCaseWebView,
        _ => PjeWebView
    };

    /// <summary>The WebView events send the CoreWebView2, the tab buttons their Tag.</summary>
    private BrowserTabKind GetTabKindFromSender(object? sender)
    {
        // Each tab is tried in turn, and a sender matches either the WPF control or its
        // CoreWebView2.
        foreach (var tab in Enum.GetValues<BrowserTabKind>())
        {
            var webView = GetWebView(tab);
            if (ReferenceEquals(sender, webView) || (webView.CoreWebView2 is { } core && ReferenceEquals(sender, core)))
            {
                return tab;
            }
        }

        // A Tag that is not an enum name, or a sender that is not a FrameworkElement, falls back
        // to the active tab.
        return sender is FrameworkElement { Tag: string tag } && Enum.TryParse<BrowserTabKind>(tag, out var kind) ? kind : _activeBrowserTab;
    }

    private static string GetTabLabel(BrowserTabKind tab) => tab switch
    {
        BrowserTabKind.ProcessoPje => "Processo PJe",
        BrowserTabKind.Epol => "ePol",
        BrowserTabKind.EpolCase => "Caso ePol",
        _ => "PJe"
    };

    private static bool IsPjeTab(BrowserTabKind tab) => tab is BrowserTabKind.Pje or BrowserTabKind.ProcessoPje;

    private static bool IsEpolTab(BrowserTabKind tab) => tab is BrowserTabKind.Epol or BrowserTabKind.EpolCase;

    /// <summary>ePol case links go to Caso ePol and PJe process pages to Processo PJe; other ePol/PJe pages stay in a tab of their system.</summary>
    private static BrowserTabKind InferTabFromUrl(string url, BrowserTabKind fallback)
    {
        // The case check comes first, so an ePol case link always opens in Caso ePol, whatever the
        // fallback tab is.
        if (IsEpolCaseUrl(url)) return BrowserTabKind.EpolCase;
        // Example: a pf.gov.br page opened from Processo PJe goes to ePol, while one opened from
        // Caso ePol stays in Caso ePol.
        if (url.Contains("pf.gov.br", StringComparison.OrdinalIgnoreCase) || IsMicrosoftLoginUrl(url)) return IsEpolTab(fallback) ? fallback : BrowserTabKind.Epol;
        if (IsPjeProcessDetailPopup(url)) return BrowserTabKind.ProcessoPje;
        // This broad substring test comes after the pf.gov.br check, so ePol and Microsoft pages
        // are never caught by it.
        if (url.Contains("pje", StringComparison.OrdinalIgnoreCase) || url.Contains("jus.br", StringComparison.OrdinalIgnoreCase)) return IsPjeTab(fallback) ? fallback : BrowserTabKind.Pje;
        return fallback;
    }

    /// <summary>
    /// Matches on host suffix only; a string that is not an absolute URI, including null, gives
    /// false.
    /// </summary>
    private static bool IsMicrosoftLoginUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Host.EndsWith("microsoftonline.com", StringComparison.OrdinalIgnoreCase) ||
         uri.Host.EndsWith("login.live.com", StringComparison.OrdinalIgnoreCase) ||
         uri.Host.EndsWith("login.microsoft.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A plain case-insensitive substring search over the whole URL. Example: any URL containing
    /// "/login.seam" or "openid-connect" counts as a login page.
    /// </summary>
    private static bool IsPjeLoginUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url) &&
        Regex.IsMatch(url, @"sso\.cloud\.pje\.jus\.br|openid-connect|login-actions|/login\.seam|autenticar", RegexOptions.IgnoreCase);

    /// <summary>
    /// Example: a pje host at "/login.seam" gives false, and so does the same host under a non-http
    /// scheme.
    /// </summary>
    private static bool IsPjeAuthenticatedUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
        (uri.Host.Contains("pje", StringComparison.OrdinalIgnoreCase) || uri.Host.Contains("trf3", StringComparison.OrdinalIgnoreCase)) &&
        !IsPjeLoginUrl(url);

    /// <summary>
    /// The null-forgiving url! is reached only after TryCreate has succeeded, which means url was
    /// not null.
    /// </summary>
    private static bool IsEpolAuthenticatedUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Host.EndsWith("pf.gov.br", StringComparison.OrdinalIgnoreCase) &&
        (uri.AbsolutePath.StartsWith("/epol2", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath.StartsWith("/epol/app", StringComparison.OrdinalIgnoreCase)) &&
        !IsEpolLoginOrAuthUrl(url!);

    /// <summary>Shows one tab's WebView (all four stay in the visual tree, so hidden tabs still load) and its address.</summary>
    private void ActivateBrowserTab(BrowserTabKind tab)
    {
        _activeBrowserTab = tab;
        foreach (var kind in Enum.GetValues<BrowserTabKind>())
        {
            // Hidden rather than Collapsed, so hidden tabs keep their layout size while their
            // pages load.
            GetWebView(kind).Visibility = kind == tab ? Visibility.Visible : Visibility.Hidden;
        }

        foreach (var button in new ToggleButton[] { PjeTabButton, ProcessoPjeTabButton, EpolTabButton, EpolCaseTabButton })
        {
            // A button is checked when its Tag string equals the enum name, so XAML Tags must
            // spell BrowserTabKind names exactly.
            button.IsChecked = Equals(button.Tag, tab.ToString());
        }

        // A tab that has not navigated yet has a null Source, and the address box then shows
        // empty.
        AddressTextBox.Text = GetWebView(tab).Source?.ToString() ?? "";
    }

    /// <summary>
    /// Creates the tab's core WebView once (concurrent callers share the same start). Failures are
    /// logged, not thrown: callers check CoreWebView2 afterwards.
    /// </summary>
    private async Task EnsureWebViewAsync(BrowserTabKind tab, bool focusInput = true)
    {
        var webView = GetWebView(tab);
        // A completed start that left CoreWebView2 null is treated as failed and is started again
        // on the next call.
        if (!_webViewInitializations.TryGetValue(tab, out var initialization) || (initialization.IsCompleted && webView.CoreWebView2 is null))
        {
            _webViewInitializations[tab] = initialization = InitializeWebViewAsync(tab, webView);
        }

        await initialization;
        if (focusInput)
        {
            webView.Focus();
        }
    }

    private async Task InitializeWebViewAsync(BrowserTabKind tab, WebView2 webView)
    {
        try
        {
            // The proxy arguments are read only on the first creation; a later UpdateSettings does
            // not change the running environment.
            _webViewEnvironment ??= await CreateWebViewEnvironmentAsync();
            await webView.EnsureCoreWebView2Async(_webViewEnvironment);
            var core = webView.CoreWebView2;
            core.NavigationStarting += WebView_NavigationStarting;
            core.NavigationCompleted += WebView_NavigationCompleted;
            core.NewWindowRequested += WebView_NewWindowRequested;
            core.DownloadStarting += WebView_DownloadStarting;
            core.WebMessageReceived += WebView_WebMessageReceived;
            core.ClientCertificateRequested += WebView_ClientCertificateRequested;
            // Registered on every tab before any navigation, so the telemetry messages come from
            // the first document on.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(TelemetryScript);
            if (tab == BrowserTabKind.Epol)
            {
                // Added only to the ePol home tab, so links inside Caso ePol keep their normal
                // routing.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(EpolCaseLinkScript);
            }

            if (tab == BrowserTabKind.EpolCase)
            {
                // A response with no Response object is passed on as status 0.
                core.WebResourceResponseReceived += (_, args) => HandleEpolCaseNetworkResponse(args.Response?.StatusCode ?? 0, args.Request.Uri);
            }

            if (IsPjeTab(tab))
            {
                // Example: a setting of 150 is clamped to 125, giving 1.25, and 40 becomes 60,
                // giving 0.6.
                webView.ZoomFactor = Math.Clamp(_settings.PjeBrowserZoomPercent, 60, 125) / 100.0;
            }

            if (tab == BrowserTabKind.Pje)
            {
                _pjeWebViewReady = true;
                // While the protocol popup is open, PJe automation stays on the popup instead of
                // returning to the tab.
                if (!_popupProtocoloAtivo) SetPjeAutomationService(new WebViewAutomationService(PjeWebView));
            }

            // All tabs share one cookie jar, so the stored session is put back once, with the first tab.
            if (!_sessionRestored)
            {
                _sessionRestored = true;
                // Cookies are shared, so restoring them through any one core covers all tabs. A
                // failed restore is only logged and, because the flag is already set, is not tried
                // again.
                await _browserSessionStore.RestoreAsync(core);
            }
        }
        catch (Exception ex)
        {
            // A missing WebView2 runtime gets an install hint; any other failure logs its message.
            // The exception is not rethrown.
            _logger.Error($"Nao foi possivel iniciar o navegador da aba {GetTabLabel(tab)}: " +
                          (ex is WebView2RuntimeNotFoundException ? "instale o WebView2 Runtime." : ex.Message));
        }
    }

    /// <summary>
    /// One environment for all tabs and popups (a popup must come from its opener's environment):
    /// the bundled fixed runtime when present, the app's user-data folder and the proxy of the
    /// settings, with the same proxy choices as the Chrome via CDP mode.
    /// </summary>
    private Task<CoreWebView2Environment> CreateWebViewEnvironmentAsync()
    {
        // "Sem proxy" turns the proxy off, and "Proxy manual" with a non-blank proxy sets it. Any
        // other mode, or a manual mode with a blank proxy, passes no argument and leaves the
        // system proxy in place.
        var arguments = string.Equals(_settings.ProxyMode, "Sem proxy", StringComparison.OrdinalIgnoreCase)
            ? "--no-proxy-server"
            : string.Equals(_settings.ProxyMode, "Proxy manual", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(_settings.ManualProxy)
                ? "--proxy-server=" + _settings.ManualProxy.Trim()
                : null;
        return _webViewEnvironmentCreation ??= CoreWebView2Environment.CreateAsync(
            AppPaths.BundledWebView2RuntimeFolder,
            AppPaths.WebViewUserDataFolder,
            new CoreWebView2EnvironmentOptions(arguments));
    }

    /// <summary>NavigateAsync's wait: NavigationCompleted resolves it (false for an auth redirect); never throws.</summary>
    private async Task WaitForNavigationAsync()
    {
        // Reads the field into a local, so a navigation started later that replaces the field does
        // not change what this wait awaits.
        var completion = _navigationCompletion;
        if (completion is null) return;
        // Only a timeout is reported; the boolean result of the completion is not read here.
        if (await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(60))) != completion.Task)
        {
            _logger.Warning("A navegacao nao terminou em 60 segundos; seguindo com a pagina atual.");
        }
    }

    /// <summary>
    /// Answers the TLS certificate prompt: among the valid certificates, the one matching
    /// AppSettings.PreferredCertificateSubject, else the only one; otherwise WebView2 asks the user.
    /// </summary>
    private void WebView_ClientCertificateRequested(object? sender, CoreWebView2ClientCertificateRequestedEventArgs e)
    {
        var preferred = _settings.PreferredCertificateSubject;
        // Certificates whose expiry has already passed are dropped, with the expiry compared
        // against local time.
        var valid = e.MutuallyTrustedCertificates.Where(certificate => certificate.ValidTo > DateTime.Now).ToList();
        // The preferred text is matched against both Subject and DisplayName. Without a match, the
        // only valid certificate is chosen. Example: two valid certificates and no preference
        // gives null.
        var chosen = valid.FirstOrDefault(certificate => !string.IsNullOrWhiteSpace(preferred) &&
                         (certificate.Subject.Contains(preferred, StringComparison.OrdinalIgnoreCase) || certificate.DisplayName.Contains(preferred, StringComparison.OrdinalIgnoreCase)))
                     ?? (valid.Count == 1 ? valid[0] : null);
        // Leaving the event unhandled lets WebView2 show its own certificate choice.
        if (chosen is null) return;
        // Handled must be set with the selection; without it the chosen certificate would not be
        // used silently.
        e.SelectedCertificate = chosen;
        e.Handled = true;
        _logger.Info("Certificado digital escolhido automaticamente: " + chosen.Subject);
    }
}
