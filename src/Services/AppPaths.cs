/*
 * Builds every on-disk location the app uses, rooted at a SolvaLio folder under local application
 * data, with the JSON stores in its dados subfolder and the browser profiles, logs and marker
 * files beside them. Folder properties create their directory every time they are read. File paths
 * built on SharedDataRoot therefore create dados as a side effect, so callers can write straight
 * away. EnsureAll creates the whole set up front, and the Downloads folder comes from the shell,
 * with a fallback based on the user profile.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace SolvaLio.Services;

public static class AppPaths
{
    /// <summary>
    /// Computed once when the type initializes and, unlike the folder properties below, not created
    /// on read; EnsureAll or Ensure on any child path creates it.
    /// </summary>
    public static string DataRoot { get; } = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SolvaLio");
    /// <summary>
    /// Expression-bodied, so Directory.CreateDirectory runs on every read, including each read of
    /// the JSON file paths below.
    /// </summary>
    public static string SharedDataRoot => Ensure(Path.Combine(DataRoot, "dados"));
    public static string LogsDirectory => Ensure(Path.Combine(DataRoot, "logs"));
    public static string HistoryPath => Path.Combine(SharedDataRoot, "history.json");
    public static string SettingsPath => Path.Combine(SharedDataRoot, "settings.json");
    public static string EpolVencidosPath => Path.Combine(SharedDataRoot, "epol_vencidos.json");
    public static string PjeMapeamentoPath => Path.Combine(SharedDataRoot, "pje_mapeamento.json");
    public static string CotasMinisteriaisPath => Path.Combine(SharedDataRoot, "cotas_ministeriais.json");
    public static string ArquivamentosPath => Path.Combine(SharedDataRoot, "arquivamentos.json");
    public static string IndiceProcessualPath => Path.Combine(SharedDataRoot, "indice_processual.json");
    public static string UltimoDiagnosticoPath => Path.Combine(SharedDataRoot, "ultimo_diagnostico.json");
    public static string BrowserSessionPath => Path.Combine(DataRoot, "browser-session.dat");
    public static string WindowPlacementPath => Path.Combine(DataRoot, "window-placement.json");
    public static string MigrationMarkerPath => Path.Combine(DataRoot, "data-migration-v2.done");
    public static string PortableDataMergeMarkerPath => Path.Combine(DataRoot, "portable-data-merge-v1.done");
    public static string SyncLastTimestampPath => Path.Combine(SharedDataRoot, "sync-last-timestamp.txt");
    public static string WebViewUserDataFolder => Ensure(Path.Combine(DataRoot, "webview2"));
    public static string ChromeUserDataFolder => Ensure(Path.Combine(DataRoot, "chrome-cdp"));
    public static string DownloadsDirectory => Ensure(GetComputerDownloadsDirectory());

    /// <summary>
    /// Tries the executable's folder, then AppRoot; Distinct drops the second candidate when both
    /// strings match ignoring case. An msedgewebview2.exe placed directly in a candidate wins over
    /// a versioned FixedVersionRuntime subfolder that holds one, and null means neither candidate
    /// has a runtime.
    /// </summary>
    public static string? BundledWebView2RuntimeFolder
    {
        get
        {
            foreach (var baseDirectory in new[] { Path.Combine(System.AppContext.BaseDirectory, "WebView2FixedRuntime"), Path.Combine(AppRoot, "WebView2FixedRuntime") }.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (File.Exists(Path.Combine(baseDirectory, "msedgewebview2.exe"))) return baseDirectory;
                if (Directory.Exists(baseDirectory))
                {
                    var versioned = Directory.EnumerateDirectories(baseDirectory, "Microsoft.WebView2.FixedVersionRuntime.*", SearchOption.TopDirectoryOnly)
                        .FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, "msedgewebview2.exe")));
                    if (versioned is not null) return versioned;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Walks up from the executable's folder to the first ancestor holding SolvaLio.slnx or a src
    /// directory, so a build output folder nested in a source tree resolves to that tree's root;
    /// with no match it returns the base directory.
    /// </summary>
    public static string AppRoot
    {
        get
        {
            var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (dir is not null)
            {
                if (File.Exists(Path.Combine(dir.FullName, "SolvaLio.slnx")) || Directory.Exists(Path.Combine(dir.FullName, "src")))
                    return dir.FullName;
                dir = dir.Parent;
            }
            return System.AppContext.BaseDirectory;
        }
    }

    /// <summary>
    /// CreateDirectory makes any missing parents and does nothing for an existing folder, so
    /// repeated calls are harmless; returning the path lets getters wrap it.
    /// </summary>
    public static string Ensure(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    public static void EnsureAll()
    {
        Ensure(DataRoot);
        Ensure(SharedDataRoot);
        Ensure(LogsDirectory);
        Ensure(WebViewUserDataFolder);
        Ensure(ChromeUserDataFolder);
        Ensure(DownloadsDirectory);
    }

    private static readonly Guid DownloadsKnownFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// Any non-zero HRESULT, blank path or exception, such as shell32 failing to load, falls
    /// through to UserProfile\Downloads.
    /// </summary>
    private static string GetComputerDownloadsDirectory()
    {
        try
        {
            var folderId = DownloadsKnownFolderId;
            if (SHGetKnownFolderPath(ref folderId, 0, System.IntPtr.Zero, out var path) == 0)
            {
                // The shell allocates the string with the COM task allocator, so it is freed in
                // finally even when the text is unusable.
                try
                {
                    var computerPath = Marshal.PtrToStringUni(path);
                    if (!string.IsNullOrWhiteSpace(computerPath))
                        return computerPath;
                }
                finally { Marshal.FreeCoTaskMem(path); }
            }
        }
        catch { }
        return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>
    /// A zero token means the current user and zero flags the default lookup; zero is the success
    /// return.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);
}
