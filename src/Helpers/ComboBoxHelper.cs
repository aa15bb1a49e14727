using System.Windows.Controls;

namespace SolvaLio.Helpers;

/// <summary>Combo box rules shared by the Cadastro tab and the favorites dialog.</summary>
public static class ComboBoxHelper
{
    /// <summary>
    /// Selects the first item whose trimmed text matches case-insensitively; with no match the
    /// value is still written into the editable text, so a value missing from the list still shows.
    /// Null or blank input leaves the combo untouched.
    /// </summary>
    public static void SelectComboItem(ComboBox comboBox, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;

        for (int i = 0; i < comboBox.Items.Count; i++)
        {
            if (comboBox.Items[i] is string item && string.Equals(item.Trim(), value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedIndex = i;
                return;
            }
        }

        comboBox.Text = value;
    }

    /// <summary>
    /// Refills an editable combo with the items of its Tag list (the full, unfiltered list) that
    /// contain the typed text, accents ignored, keeping the typed text and the caret at its end.
    /// The caller holds its own re-entry flag, because rewriting Items and Text raises TextChanged.
    /// </summary>
    public static void FilterByTypedText(ComboBox comboBox)
    {
        if (comboBox.Tag is not List<string> allItems) return;

        var typedText = comboBox.Text;
        var filtered = string.IsNullOrWhiteSpace(typedText)
            ? allItems
            : allItems.Where(item => NormalizeForSearch(item).Contains(NormalizeForSearch(typedText), StringComparison.Ordinal)).ToList();

        comboBox.Items.Clear();
        foreach (var item in filtered)
        {
            comboBox.Items.Add(item);
        }

        // Clearing Items can wipe or replace the typed text, so it is written back before the
        // caret is moved.
        comboBox.Text = typedText;
        comboBox.IsDropDownOpen = filtered.Count > 0;

        // Mantém o cursor no fim do texto digitado (a mudança de itens faz o ComboBox resetar o editable TextBox).
        comboBox.ApplyTemplate();
        if (comboBox.Template.FindName("PART_EditableTextBox", comboBox) is TextBox editableTextBox)
        {
            editableTextBox.CaretIndex = editableTextBox.Text.Length;
        }
    }

    /// <summary>
    /// Strips accents so typing "inquerito" finds "INQUÉRITO": FormD splits "É" into "E" plus a
    /// combining mark, the marks are dropped, and the result is recomposed and upper-cased.
    /// </summary>
    public static string NormalizeForSearch(string value) =>
        new string(value.Normalize(System.Text.NormalizationForm.FormD)
            .Where(character => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark)
            .ToArray())
        .Normalize(System.Text.NormalizationForm.FormC)
        .ToUpperInvariant();
}
