/*
 * Drives three favorite panels, one per subseção (Americana, Limeira, Piracicaba), each a class
 * combo that fills a subject combo. A chosen favorite from _settings.Favorites is copied into the
 * Cadastro jurisdiction, class and subject combos. The shared flag _isUpdatingFavoritesUi is set
 * while code changes selections, so the panel handlers return early instead of reapplying or
 * clearing panels. Choosing a subject in one panel clears the other two. ApplyFavoriteByName, used
 * by the ePol mapping code, applies a favorite by name alone and then mirrors it into the matching
 * panel through SyncFavoriteToTopPanels.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaLio.Models;

namespace SolvaLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Deselects the class and subject combos of the two panels other than activeJurisdiction. It
    /// returns at once if an update is already running, and it holds _isUpdatingFavoritesUi
    /// meanwhile so the cleared combos' handlers return early. The name is compared with exact
    /// ordinal equality, unlike the case-insensitive checks elsewhere.
    /// </summary>
    private void ClearOtherFavPanels(string activeJurisdiction)
    {
        if (_isUpdatingFavoritesUi) return;

        _isUpdatingFavoritesUi = true;
        try
        {
            if (activeJurisdiction != "Subseção Judiciária de Americana")
            {
                AmericanaFavClassCombo.SelectedIndex = -1;
                AmericanaFavSubjectCombo.SelectedIndex = -1;
            }
            if (activeJurisdiction != "Subseção Judiciária de Limeira")
            {
                LimeiraFavClassCombo.SelectedIndex = -1;
                LimeiraFavSubjectCombo.SelectedIndex = -1;
            }
            if (activeJurisdiction != "Subseção Judiciária de Piracicaba")
            {
                PiracicabaFavClassCombo.SelectedIndex = -1;
                PiracicabaFavSubjectCombo.SelectedIndex = -1;
            }
        }
        finally
        {
            _isUpdatingFavoritesUi = false;
        }
    }

    /// <summary>
    /// Selects the first item whose text contains "INQUÉRITO POLICIAL", ignoring case; with no such
    /// item the selection is left as it was.
    /// </summary>
    private void ResetToDefaultClass(ComboBox combo)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i]?.ToString()?.Contains("INQUÉRITO POLICIAL", StringComparison.OrdinalIgnoreCase) == true)
            {
                combo.SelectedIndex = i;
                break;
            }
        }
    }

    /// <summary>
    /// Changing a panel's class only rebuilds that panel's subject list; nothing is applied until a
    /// subject is picked.
    /// </summary>
    private void AmericanaFavClassCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingFavoritesUi) return;
        UpdateSubjectCombo("Subseção Judiciária de Americana", AmericanaFavClassCombo, AmericanaFavSubjectCombo);
    }

    private void AmericanaFavSubjectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingFavoritesUi) return;
        // The other panels are cleared only when a subject is actually selected. The name comes
        // from the event's added items, so a deselection passes null and ApplyFavorite returns
        // without doing anything.
        if (AmericanaFavSubjectCombo.SelectedIndex != -1) ClearOtherFavPanels("Subseção Judiciária de Americana");
        var selectedName = e.AddedItems.Count > 0 ? e.AddedItems[0] as string : null;
        ApplyFavorite("Subseção Judiciária de Americana", AmericanaFavClassCombo, selectedName);
    }

    private void LimeiraFavClassCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingFavoritesUi) return;
        UpdateSubjectCombo("Subseção Judiciária de Limeira", LimeiraFavClassCombo, LimeiraFavSubjectCombo);
    }

    private void LimeiraFavSubjectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingFavoritesUi) return;
        if (LimeiraFavSubjectCombo.SelectedIndex != -1) ClearOtherFavPanels("Subseção Judiciária de Limeira");
        var selectedName = e.AddedItems.Count > 0 ? e.AddedItems[0] as string : null;
        ApplyFavorite("Subseção Judiciária de Limeira", LimeiraFavClassCombo, selectedName);
    }

    private void PiracicabaFavClassCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingFavoritesUi) return;
        UpdateSubjectCombo("Subseção Judiciária de Piracicaba", PiracicabaFavClassCombo, PiracicabaFavSubjectCombo);
    }

    private void PiracicabaFavSubjectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingFavoritesUi) return;
        if (PiracicabaFavSubjectCombo.SelectedIndex != -1) ClearOtherFavPanels("Subseção Judiciária de Piracicaba");
        var selectedName = e.AddedItems.Count > 0 ? e.AddedItems[0] as string : null;
        ApplyFavorite("Subseção Judiciária de Piracicaba", PiracicabaFavClassCombo, selectedName);
    }

    /// <summary>
    /// Rebuilds a panel's subject list from favorites whose jurisdiction and class match the
    /// selected class, case-insensitively. Names that differ only in case collapse to the first one
    /// seen before sorting. With no class selected, the list is just emptied.
    /// </summary>
    private void UpdateSubjectCombo(string jurisdiction, ComboBox classCombo, ComboBox subjectCombo)
    {
        var selectedClass = ComboValue(classCombo);
        if (string.IsNullOrWhiteSpace(selectedClass))
        {
            subjectCombo.Items.Clear();
            return;
        }

        var filteredSubjects = _settings.Favorites
            .Where(f => string.Equals(f.Jurisdiction, jurisdiction, StringComparison.OrdinalIgnoreCase)
                     && string.Equals(f.JudicialClass, selectedClass, StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();

        SetComboItems(subjectCombo, filteredSubjects, defaultToInquerito: false);
    }

    /// <summary>
    /// Applies the favorite that matches jurisdiction, class and name to the Cadastro combos,
    /// holding _isUpdatingFavoritesUi so the panel handlers here ignore the resulting changes; an
    /// unmatched name is only logged.
    /// </summary>
    private void ApplyFavorite(string jurisdiction, ComboBox classCombo, string? selectedSubjectName)
    {
        var selectedClass = ComboValue(classCombo);
        if (string.IsNullOrWhiteSpace(selectedSubjectName)) return;

        var fav = _settings.Favorites.FirstOrDefault(f =>
            string.Equals(f.Jurisdiction, jurisdiction, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(f.JudicialClass, selectedClass, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(f.Name, selectedSubjectName, StringComparison.OrdinalIgnoreCase));

        if (fav != null)
        {
            _isUpdatingFavoritesUi = true;
            try
            {
                SelectComboItem(CadastroJurisdictionComboBox, fav.Jurisdiction);
                SelectComboItem(CadastroJudicialClassComboBox, fav.JudicialClass);
                
                // A SubjectFull missing from the Cadastro subject list is appended there, and also
                // to the List<string> in its Tag when one is present, so that it can be selected.
                if (!CadastroSubjectComboBox.Items.Contains(fav.SubjectFull))
                {
                    var tag = CadastroSubjectComboBox.Tag as List<string>;
                    if (tag != null && !tag.Contains(fav.SubjectFull)) tag.Add(fav.SubjectFull);
                    CadastroSubjectComboBox.Items.Add(fav.SubjectFull);
                }
                SelectComboItem(CadastroSubjectComboBox, fav.SubjectFull);
                
                // Logs only the last '|' segment; for example, "A | B | Furto" gives "Furto".
                _logger.Info($"Favorito aplicado: {fav.Name} -> {fav.SubjectFull.Split('|').Last().Trim()}");
            }
            finally
            {
                _isUpdatingFavoritesUi = false;
            }
        }
        else
        {
            _logger.Warning($"Nenhum favorito encontrado para: {selectedSubjectName} em {jurisdiction} ({selectedClass})");
        }
    }

    private void ManageFavorites_Click(object sender, RoutedEventArgs e)
    {
        var win = new FavoritesWindow(_settings) { Owner = this };
        // The dialog starts from the current Cadastro selection.
        win.PreFill(ComboValue(CadastroJurisdictionComboBox), ComboValue(CadastroJudicialClassComboBox), ComboValue(CadastroSubjectComboBox));
        if (win.ShowDialog() == true)
        {
            // Settings are saved only when the dialog returns true; the panels and the
            // unmapped-crime list are then rebuilt from the edited favorites, and the mappings the
            // dialog saved through its own store are reloaded.
            _settingsStore.Save(_settings);
            _crimeMappings = _mappingStore.Load();
            PopulateFavPanels();
            RefreshUnmappedCrimeFavoritesComboBox();
            _logger.Success("Favoritos atualizados.");
        }
    }

    /// <summary>
    /// Looks a favorite up by name, preferring one in the jurisdiction already selected in Cadastro
    /// and otherwise taking the first with that name anywhere. Example: if "Furto" exists for
    /// Limeira and Piracicaba and Piracicaba is selected, the Piracicaba one is used. Returns true
    /// once the favorite is applied and mirrored into the top panels, or false after logging a
    /// warning when no name matches.
    /// </summary>
    private bool ApplyFavoriteByName(string favoriteName)
    {
        var currentJurisdiction = ComboValue(CadastroJurisdictionComboBox);
        var fav = _settings.Favorites.FirstOrDefault(f =>
            string.Equals(f.Name, favoriteName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(f.Jurisdiction, currentJurisdiction, StringComparison.OrdinalIgnoreCase));

        if (fav == null)
            fav = _settings.Favorites.FirstOrDefault(f => string.Equals(f.Name, favoriteName, StringComparison.OrdinalIgnoreCase));

        if (fav != null)
        {
            _isUpdatingFavoritesUi = true;
            try
            {
                SelectComboItem(CadastroJurisdictionComboBox, fav.Jurisdiction);
                SelectComboItem(CadastroJudicialClassComboBox, fav.JudicialClass);
                
                if (!CadastroSubjectComboBox.Items.Contains(fav.SubjectFull))
                {
                    var tag = CadastroSubjectComboBox.Tag as List<string>;
                    if (tag != null && !tag.Contains(fav.SubjectFull)) tag.Add(fav.SubjectFull);
                    CadastroSubjectComboBox.Items.Add(fav.SubjectFull);
                }
                SelectComboItem(CadastroSubjectComboBox, fav.SubjectFull);
                
                _logger.Success($"Favorito '{fav.Name}' associado e aplicado com sucesso.");
            }
            finally
            {
                _isUpdatingFavoritesUi = false;
            }
            
            // Runs after the flag is released; the sync sets the flag again itself.
            SyncFavoriteToTopPanels(fav);
            return true;
        }
        
        _logger.Warning($"Nenhum favorito encontrado com o nome: {favoriteName}");
        return false;
    }

    /// <summary>
    /// Mirrors a favorite into its panel. The other two panels are cleared, then the matching
    /// panel's class is selected, its subjects are rebuilt and the name is selected. A jurisdiction
    /// outside the three only clears all three panels.
    /// </summary>
    private void SyncFavoriteToTopPanels(FavoritePreset favorite)
    {
        _isUpdatingFavoritesUi = true;
        try
        {
            if (!string.Equals(favorite.Jurisdiction, "Subseção Judiciária de Americana", StringComparison.OrdinalIgnoreCase))
            {
                AmericanaFavClassCombo.SelectedIndex = -1;
                AmericanaFavSubjectCombo.SelectedIndex = -1;
            }
            if (!string.Equals(favorite.Jurisdiction, "Subseção Judiciária de Limeira", StringComparison.OrdinalIgnoreCase))
            {
                LimeiraFavClassCombo.SelectedIndex = -1;
                LimeiraFavSubjectCombo.SelectedIndex = -1;
            }
            if (!string.Equals(favorite.Jurisdiction, "Subseção Judiciária de Piracicaba", StringComparison.OrdinalIgnoreCase))
            {
                PiracicabaFavClassCombo.SelectedIndex = -1;
                PiracicabaFavSubjectCombo.SelectedIndex = -1;
            }

            ComboBox? targetClassCombo = null;
            ComboBox? targetSubjectCombo = null;

            if (string.Equals(favorite.Jurisdiction, "Subseção Judiciária de Americana", StringComparison.OrdinalIgnoreCase))
            {
                targetClassCombo = AmericanaFavClassCombo;
                targetSubjectCombo = AmericanaFavSubjectCombo;
            }
            else if (string.Equals(favorite.Jurisdiction, "Subseção Judiciária de Limeira", StringComparison.OrdinalIgnoreCase))
            {
                targetClassCombo = LimeiraFavClassCombo;
                targetSubjectCombo = LimeiraFavSubjectCombo;
            }
            else if (string.Equals(favorite.Jurisdiction, "Subseção Judiciária de Piracicaba", StringComparison.OrdinalIgnoreCase))
            {
                targetClassCombo = PiracicabaFavClassCombo;
                targetSubjectCombo = PiracicabaFavSubjectCombo;
            }

            if (targetClassCombo != null && targetSubjectCombo != null)
            {
                SelectComboItem(targetClassCombo, favorite.JudicialClass);
                // Called directly because the class combo's handler returns early while the flag
                // is set and would not rebuild the list.
                UpdateSubjectCombo(favorite.Jurisdiction, targetClassCombo, targetSubjectCombo);
                SelectComboItem(targetSubjectCombo, favorite.Name);
            }
        }
        finally
        {
            // The finally releases the flag even if a selection throws; otherwise every favorites
            // handler would stay silenced.
            _isUpdatingFavoritesUi = false;
        }
    }
}
