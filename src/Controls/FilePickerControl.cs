/*
 * Pairs a read-only path box with a button that opens a PDF-only file dialog and puts the chosen
 * file into the box; any change to the path clears the error border.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace SolvaLio.Controls;

/// <summary>A file path box with a "Procurar..." button.</summary>
public sealed class FilePickerControl : UserControl
{
    private readonly TextBox _caminho = new() { IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center };

    public FilePickerControl()
    {
        var procurar = new Button { Content = "Procurar...", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
        procurar.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf", InitialDirectory = InitialDirectory ?? "" };
            // ShowDialog returns a nullable bool, so a cancelled dialog (false) leaves the current
            // path untouched.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) FilePath = dialog.FileName;
        };
        DockPanel.SetDock(procurar, Dock.Right);
        // The DockPanel's last child fills the remaining width, so the path box stretches to the
        // left of the right-docked button.
        Content = new DockPanel { Children = { procurar, _caminho } };
        _caminho.TextChanged += (_, _) => SetError(false);
    }

    public string? InitialDirectory { get; set; }

    public string FilePath
    {
        get => _caminho.Text;
        // Null is stored as an empty string, so the getter and IsEmpty never see null.
        set => _caminho.Text = value ?? "";
    }

    public bool IsEmpty => string.IsNullOrWhiteSpace(FilePath);

    public void Clear() => FilePath = "";

    public void SetError(bool hasError)
    {
        _caminho.BorderBrush = hasError
            ? (Brush)FindResource("ErrorBrush")
            : (Brush)FindResource("SilverBrush");
    }
}
