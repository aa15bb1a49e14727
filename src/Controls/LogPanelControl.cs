using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolvaLio.Models;

namespace SolvaLio.Controls;

/// <summary>The log column: Logger lines coloured by kind, newest at the bottom.</summary>
public sealed class LogPanelControl : UserControl
{
    private readonly ListBox _linhas = new();

    public LogPanelControl()
    {
        Content = _linhas;
    }

    /// <summary>Safe from any thread, because Logger raises MessageLogged on the thread that logs.</summary>
    public void Append(string line, LogKind kind)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => Append(line, kind));
            return;
        }

        var item = new TextBlock
        {
            Text = line,
            TextWrapping = TextWrapping.Wrap,
            Foreground = kind switch
            {
                LogKind.Error => (Brush)FindResource("ErrorBrush"),
                LogKind.Warning => (Brush)FindResource("WarningBrush"),
                LogKind.Success => (Brush)FindResource("SuccessBrush"),
                LogKind.System => (Brush)FindResource("InfoBlueBrush"),
                _ => SystemColors.ControlTextBrush
            }
        };
        _linhas.Items.Add(item);
        _linhas.ScrollIntoView(item);
    }
}
