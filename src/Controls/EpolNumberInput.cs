using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvaLio.Controls;

/// <summary>
/// ePol number field with the AAAA.NNNNNNN mask, the counterpart of ProcessNumberInput.
/// </summary>
public sealed class EpolNumberInput : UserControl
{
    private static readonly Regex EpolRegex = new(@"^20\d{2}\.\d{7}$", RegexOptions.Compiled);
    private readonly TextBox MainTextBox = new();
    /// <summary>Set while the control writes the text itself, so TextChanged does not recurse.</summary>
    private bool _isUpdating;

    public EpolNumberInput()
    {
        Content = MainTextBox;
        MainTextBox.PreviewTextInput += (_, e) => e.Handled = e.Text.Any(character => !char.IsDigit(character));
        MainTextBox.TextChanged += (_, _) =>
        {
            if (_isUpdating) return;
            var formatted = Format(MainTextBox.Text, completo: false);
            if (formatted != MainTextBox.Text)
                Apply(formatted);
            SetError(false);
        };
        MainTextBox.MouseDoubleClick += (_, e) =>
        {
            MainTextBox.SelectAll();
            e.Handled = true;
        };
    }

    /// <summary>
    /// Setting accepts any text holding a number ("IPL 2023/45 - DPF" gives "2023.0000045"); without
    /// one only the digits are kept.
    /// </summary>
    public string EpolNumber
    {
        get => MainTextBox.Text;
        set => Apply(Format(value, completo: true));
    }

    public bool IsValid => EpolRegex.IsMatch(EpolNumber);

    public void Clear() => Apply("");

    public void SetError(bool hasError)
    {
        MainTextBox.BorderBrush = hasError
            ? (Brush)FindResource("ErrorBrush")
            : (Brush)FindResource("SilverBrush");
    }

    /// <summary>
    /// A complete value's year.number pair is padded to seven digits; otherwise the digits get the
    /// dot after the year, so typing "20231234567" shows "2023.1234567".
    /// </summary>
    private static string Format(string? value, bool completo)
    {
        var match = Regex.Match(value ?? "", @"(20\d{2})[./](\d{1,7})(?!\d)");
        if (completo && match.Success)
            return $"{match.Groups[1].Value}.{match.Groups[2].Value.PadLeft(7, '0')}";
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length > 11) digits = digits[..11];
        return digits.Length > 4 ? digits[..4] + "." + digits[4..] : digits;
    }

    private void Apply(string text)
    {
        _isUpdating = true;
        MainTextBox.Text = text;
        MainTextBox.CaretIndex = text.Length;
        _isUpdating = false;
        SetError(false);
    }
}
