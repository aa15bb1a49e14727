using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolvaLio.Models;

namespace SolvaLio.Controls;

/// <summary>The log column: Logger lines coloured by kind, newest at the bottom.</summary>
public sealed class LogPanelControl : UserControl
{
    private const int MaxLinhas = 2000;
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
        if (_linhas.Items.Count > MaxLinhas) _linhas.Items.RemoveAt(0);
        _linhas.ScrollIntoView(item);
    }
}
