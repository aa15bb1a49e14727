/*
 * Copies data from earlier installations and from the application's bundled data into the current
 * data folders, without deleting any source. RunFirstStartMigration runs once, guarded by a marker
 * file. DiscoverLegacyRoots gathers candidate folders from known locations, an older marker and a
 * bounded search of Desktop, Documents and Downloads. ImportLegacyState then copies JSON data, the
 * browser session file and browser profile folders from each root, never replacing what already
 * exists. ImportBundledData fills gaps from the data shipped beside the executable and merges its
 * process index once per manifest version. ImportFromFolder imports a user-chosen folder,
 * overwriting files but keeping backups.
 */
using System.IO;
using System.Text;

namespace SolvaLio.Services;

/// <summary>
/// Leva os dados já gravados pela versão Classic para o AppData enquanto mantém os arquivos antigos.
/// A migração nunca remove pastas do usuário e preserva arquivos existentes sempre que possível.
/// </summary>
public sealed class DataMigrationService
{
    private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);
    private static readonly string[] LegacyExecutableNames = ["SolvaLio.exe", "SolvaLio.exe"];

    /// <summary>
    /// Returns the count of copied JSON files plus what MergeBundledAndSave reports. Any exception
    /// makes the whole call return 0, even if some files were already copied.
    /// </summary>
    public int ImportBundledData()
    {
        try
        {
            string? source = ResolveDataFolder(AppContext.BaseDirectory);
            if (source is null)
                return 0;

            // Bundled files only fill destinations that are missing or zero-length, so local edits
            // survive.
            int imported = ImportJsonFiles(source, overwrite: false, replaceEmpty: true);
            string bundledIndex = Path.Combine(source, "indice_processual.json");
            if (!File.Exists(bundledIndex))
                return imported;

            // O índice é estado importado. Uma nova versão pode vir no pacote portátil e estes dados tratados
            // precisam chegar aos robôs instalados sem apagar eventuais cadastros feitos localmente.
            string sourceManifest = Path.Combine(source, "portable-data.manifest");
            // Without a manifest, the version key is the index's UTC write time plus its byte
            // length, so a repackaged index with a different timestamp or size is merged again.
            string manifestVersion = File.Exists(sourceManifest)
                ? File.ReadAllText(sourceManifest).Trim()
                : $"{File.GetLastWriteTimeUtc(bundledIndex):O}|{new FileInfo(bundledIndex).Length}";
            bool localIndexEmpty = !File.Exists(AppPaths.IndiceProcessualPath)
                || new FileInfo(AppPaths.IndiceProcessualPath).Length == 0;
            // A missing or empty local index forces a merge even when the marker matches, so
            // deleting the local index brings the bundled data back on the next call.
            bool alreadyMerged = !localIndexEmpty
                && File.Exists(AppPaths.PortableDataMergeMarkerPath)
                && string.Equals(File.ReadAllText(AppPaths.PortableDataMergeMarkerPath).Trim(), manifestVersion, StringComparison.Ordinal);
            if (alreadyMerged)
                return imported;

            var current = System.Text.Json.JsonSerializer.Deserialize<Models.IndiceProcessualData>(
                              System.IO.File.ReadAllText(bundledIndex)) ?? new();
            imported += new IndiceProcessualStore().MergeBundledAndSave(current.Items);
            // The marker is written only after the merge returns. If the merge throws, the next
            // call tries again.
            File.WriteAllText(AppPaths.PortableDataMergeMarkerPath, manifestVersion, Utf8WithoutBom);
            return imported;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Roots arrive newest first, and every copy below skips existing destinations, so the first
    /// root that supplies a given file or folder wins.
    /// </summary>
    public void RunFirstStartMigration()
    {
        if (File.Exists(AppPaths.MigrationMarkerPath))
            return;

        var importedRoots = new List<string>();
        foreach (string root in DiscoverLegacyRoots())
        {
            try
            {
                // A root is recorded only if it contributed at least one file.
                if (ImportLegacyState(root) > 0)
                    importedRoots.Add(root);
            }
            catch
            {
                // Uma pasta antiga bloqueada não pode impedir o usuário de usar a instalação nova.
            }
        }

        // Marcar mesmo sem origem evita buscar em Desktop/Documents/Downloads a cada abertura.
        MarkCompleted(importedRoots.Count == 0 ? "nenhuma instalação anterior encontrada" : string.Join(";", importedRoots));
    }

    public int ImportFromFolder(string selectedFolder)
    {
        string? source = ResolveDataFolder(selectedFolder);
        // With overwrite: true, same-named files are replaced, but ImportJsonFiles first keeps the
        // old copy with a .bak-migration suffix.
        return source is null ? 0 : ImportJsonFiles(source, overwrite: true);
    }

    private static int ImportLegacyState(string legacyRoot)
    {
        int imported = 0;
        if (ResolveDataFolder(legacyRoot) is { } sourceDataFolder)
            imported += ImportJsonFiles(sourceDataFolder, overwrite: false);

        // A root that is itself a "dados" folder keeps its browser state in the parent; for
        // example, C:\App\dados resolves to C:\App.
        string legacyApplicationRoot = string.Equals(new DirectoryInfo(legacyRoot).Name, "dados", StringComparison.OrdinalIgnoreCase)
            ? Directory.GetParent(legacyRoot)?.FullName ?? legacyRoot
            : legacyRoot;

        imported += CopyFileIfMissing(
            Path.Combine(legacyApplicationRoot, "browser-session.dat"),
            AppPaths.BrowserSessionPath);
        imported += CopyDirectoryIfDestinationEmpty(
            FirstExistingDirectory(
                Path.Combine(legacyApplicationRoot, "webview2"),
                Path.Combine(legacyApplicationRoot, "SolvaLio.exe.WebView2"),
                Path.Combine(legacyApplicationRoot, "SolvaLio.exe.WebView2")),
            AppPaths.WebViewUserDataFolder);

        // A versão classic CDP usa um perfil próprio do Chrome.
        imported += CopyDirectoryIfDestinationEmpty(
            FirstExistingDirectory(Path.Combine(legacyApplicationRoot, "chrome-cdp")),
            AppPaths.ChromeUserDataFolder);

        return imported;
    }

    /// <summary>
    /// Handles only top-level *.json files and returns how many were copied. One stamp is shared by
    /// every backup made in a single call.
    /// </summary>
    private static int ImportJsonFiles(string source, bool overwrite, bool replaceEmpty = false)
    {
        AppPaths.Ensure(AppPaths.SharedDataRoot);
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        int imported = 0;

        foreach (string file in Directory.EnumerateFiles(source, "*.json", SearchOption.TopDirectoryOnly))
        {
            string destination = Path.Combine(AppPaths.SharedDataRoot, Path.GetFileName(file));
            if (PathsEqual(file, destination))
                continue;

            // With overwrite false and replaceEmpty true, an existing 2 KB file is skipped but a
            // 0-byte one is replaced.
            if (File.Exists(destination) && !overwrite && !(replaceEmpty && new FileInfo(destination).Length == 0))
                continue;

            if (File.Exists(destination))
                File.Copy(destination, destination + ".bak-migration-" + stamp, overwrite: false);

            File.Copy(file, destination, overwrite: true);
            imported++;
        }

        return imported;
    }

    private static IEnumerable<string> DiscoverLegacyRoots()
    {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Candidates are deduplicated by full path, ignoring case.
        AddCandidate(candidates, AppPaths.AppRoot);
        AddCandidate(candidates, Environment.CurrentDirectory);
        AddCandidate(candidates, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvaLio"));
        AddCandidateFromPreviousMarker(candidates);

        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] commonRoots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.Combine(userProfile, "Downloads")
        ];

        // Only folders up to four levels below each common root that contain a legacy executable
        // are added.
        foreach (string common in commonRoots.Where(Directory.Exists))
        {
            foreach (string directory in EnumerateDirectoriesSafely(common, maxDepth: 4))
            {
                if (LegacyExecutableNames.Any(name => File.Exists(Path.Combine(directory, name))))
                    AddCandidate(candidates, directory);
            }
        }

        // Folders inside the current DataRoot are dropped, so the new installation is never
        // imported into itself. Only folders holding data or browser state are kept, most recently
        // written first.
        return candidates
            .Where(path => !IsWithin(path, AppPaths.DataRoot))
            .Where(path => ResolveDataFolder(path) is not null || HasLegacyBrowserState(path))
            .OrderByDescending(GetLastWriteTimeSafe)
            .ToList();
    }

    /// <summary>
    /// Breadth-first walk in which the root is depth 0. An unreadable folder is still yielded, but
    /// its children are skipped.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectoriesSafely(string root, int maxDepth)
    {
        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue((root, 0));

        while (pending.Count > 0)
        {
            (string path, int depth) = pending.Dequeue();
            yield return path;

            if (depth >= maxDepth)
                continue;

            IEnumerable<string> children;
            try
            {
                // ToList forces the listing inside the try, because a lazy enumeration could throw
                // later, outside the catch.
                children = Directory.EnumerateDirectories(path).ToList();
            }
            catch
            {
                continue;
            }

            foreach (string child in children)
                pending.Enqueue((child, depth + 1));
        }
    }

    private static void AddCandidate(ISet<string> candidates, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return;

        try
        {
            candidates.Add(Path.GetFullPath(path));
        }
        catch
        {
            // Caminho malformado indicado em marcador antigo não deve impedir as demais buscas.
        }
    }

    private static void AddCandidateFromPreviousMarker(ISet<string> candidates)
    {
        string marker = Path.Combine(AppPaths.DataRoot, "data-migration-v1.done");
        if (!File.Exists(marker))
            return;

        try
        {
            string content = File.ReadAllText(marker);
            // Uses the text after the first '|'; for example, "x|C:\Old" adds C:\Old if that
            // folder exists.
            int separator = content.IndexOf('|');
            if (separator >= 0 && separator + 1 < content.Length)
                AddCandidate(candidates, content[(separator + 1)..].Trim());
        }
        catch
        {
            // O marcador legado é opcional. A migração deve continuar pelos demais caminhos conhecidos.
        }
    }

    private static bool HasLegacyBrowserState(string root) =>
        File.Exists(Path.Combine(root, "browser-session.dat"))
        || Directory.Exists(Path.Combine(root, "webview2"))
        || Directory.Exists(Path.Combine(root, "SolvaLio.exe.WebView2"))
        || Directory.Exists(Path.Combine(root, "SolvaLio.exe.WebView2"));

    /// <summary>
    /// Accepts the folder itself when it has top-level JSON files, otherwise its "dados" subfolder,
    /// otherwise null.
    /// </summary>
    private static string? ResolveDataFolder(string selectedFolder)
    {
        if (!Directory.Exists(selectedFolder))
            return null;

        if (HasJsonFiles(selectedFolder))
            return selectedFolder;

        string nested = Path.Combine(selectedFolder, "dados");
        return HasJsonFiles(nested) ? nested : null;
    }

    private static string? FirstExistingDirectory(params string[] candidates) =>
        candidates.FirstOrDefault(Directory.Exists);

    private static int CopyFileIfMissing(string source, string destination)
    {
        if (!File.Exists(source) || File.Exists(destination) || PathsEqual(source, destination))
            return 0;

        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite: false);
        return 1;
    }

    /// <summary>
    /// Copies the whole tree only when the destination is absent or empty, and returns the number
    /// of files copied.
    /// </summary>
    private static int CopyDirectoryIfDestinationEmpty(string? source, string destination)
    {
        if (source is null || PathsEqual(source, destination) || DirectoryHasEntries(destination))
            return 0;

        int copied = 0;
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(source, file);
            string target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: false);
            copied++;
        }
        return copied;
    }

    private static bool DirectoryHasEntries(string path) =>
        Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();

    private static bool HasJsonFiles(string folder) =>
        Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly).Any();

    private static bool PathsEqual(string left, string right) =>
        string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);

    private static bool IsWithin(string candidate, string parent)
    {
        // Appending a separator to both sides stops C:\Data2 from counting as inside C:\Data.
        string parentFull = NormalizePath(parent) + Path.DirectorySeparatorChar;
        return (NormalizePath(candidate) + Path.DirectorySeparatorChar).StartsWith(parentFull, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizePath(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Unreadable folders get DateTime.MinValue and therefore sort last.
    /// </summary>
    private static DateTime GetLastWriteTimeSafe(string path)
    {
        try { return Directory.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }

    private static void MarkCompleted(string source)
    {
        // Writes "timestamp|source" as UTF-8 without a BOM; its presence alone stops later
        // first-start migrations.
        File.WriteAllText(AppPaths.MigrationMarkerPath, $"{DateTimeOffset.Now:O}|{source}", Utf8WithoutBom);
    }
}
