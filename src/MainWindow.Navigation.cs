/*
 * Reorders the main tab control's items and reads tab header text; a tab that is not in the
 * control is left untouched.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaLio.Models;

namespace SolvaLio;

public partial class MainWindow : Window
{
    private void ConfigureMainTabs()
    {
        MoveTabToIndex(VencidosTabItem, 0);
        MoveTabToIndex(ConsultaTabItem, 1);
        MoveTabToIndex(MovimentacaoTabItem, 2);
        MoveTabToIndex(CadastroTabItem, 3);
        MainTabControl.SelectedItem = VencidosTabItem;
    }

    private void MoveTabToIndex(TabItem tab, int index)
    {
        if (!MainTabControl.Items.Contains(tab))
        {
            return;
        }

        MainTabControl.Items.Remove(tab);
        // The index is clamped after the removal, so an index past the end appends the tab.
        MainTabControl.Items.Insert(Math.Clamp(index, 0, MainTabControl.Items.Count), tab);
    }

    private void MoveTabBefore(TabItem tab, TabItem before)
    {
        if (ReferenceEquals(tab, before) || !MainTabControl.Items.Contains(tab) || !MainTabControl.Items.Contains(before))
        {
            return;
        }

        MainTabControl.Items.Remove(tab);
        var beforeIndex = MainTabControl.Items.IndexOf(before);
        // Both tabs are known to be present and distinct, so the index is found; the append branch
        // is only a fallback.
        MainTabControl.Items.Insert(beforeIndex < 0 ? MainTabControl.Items.Count : beforeIndex, tab);
    }

    private void MoveTabToEnd(TabItem tab)
    {
        if (!MainTabControl.Items.Contains(tab))
        {
            return;
        }

        MainTabControl.Items.Remove(tab);
        MainTabControl.Items.Add(tab);
    }

    /// <summary>
    /// Handles a string, a TextBlock or a panel's first TextBlock as the header, falling back to
    /// ToString and then to an empty string.
    /// </summary>
    private static string GetTabHeaderText(TabItem item)
    {
        return item.Header switch
        {
            string text => text,
            TextBlock text => text.Text,
            Panel panel => panel.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? item.Header.ToString() ?? "",
            _ => item.Header?.ToString() ?? ""
        };
    }
}
