/*
 * Keeps the last position, size and maximized flag of windows under string keys in one indented
 * JSON file, and applies them again. Save reads the whole file, replaces the entry for its key and
 * rewrites the file, so entries for other keys survive; Restore only reads. Load turns a missing,
 * unreadable or malformed file into an empty dictionary, so a bad file is replaced on the next
 * Save. A write that throws IOException is dropped.
 */
using System.Text.Json;
using System.Windows;

namespace SolvaLio.Services;

/// <summary>Remembers where each window was left (one JSON file keyed by window) and puts it back there.</summary>
public sealed class WindowPlacementStore
{
    private readonly string _path;

    public WindowPlacementStore(string path)
    {
        _path = path;
    }

    public void Save(Window window, string key)
    {
        // A maximized window keeps its normal bounds in RestoreBounds.
        var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
        var placements = Load();
        placements[key] = new WindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height, window.WindowState == WindowState.Maximized);
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(placements, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Called before Show.</summary>
    public void Restore(Window window, string key)
    {
        if (!Load().TryGetValue(key, out var saved))
        {
            return;
        }

        // Without Manual, the window's startup location setting could override the Left and Top
        // assigned below.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = saved.Left;
        window.Top = saved.Top;
        window.Width = saved.Width;
        window.Height = saved.Height;
        // Set after the bounds, so a maximized window still gets its saved normal size back when
        // it is restored down.
        if (saved.Maximized) window.WindowState = WindowState.Maximized;
    }

    private Dictionary<string, WindowPlacement> Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, WindowPlacement>>(File.ReadAllText(_path)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new();
        }
    }

    private sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized);
}
