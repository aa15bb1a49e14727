/*
 * Logs the header of the newly selected main tab.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

public partial class MainWindow : Window
{
    // ── Tabs ──────────────────────────────────────────────────────────────

    private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from combo boxes inside the tabs, so only events raised by
        // the tab control itself are logged.
        if (!ReferenceEquals(e.Source, MainTabControl)) return;
        if (MainTabControl.SelectedItem is not TabItem selectedTab) return;
        _logger.Info($"Aba {GetTabHeaderText(selectedTab)} selecionada.");
    }
}
