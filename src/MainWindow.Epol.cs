/*
 * Finds the stored crime mapping for the first penal typification scraped from the current ePol2
 * case and applies the favorite it names to the Cadastro fields. When no mapping matches, or the
 * mapped favorite cannot be found, a banner shows the raw typification and lets the user pick a
 * favorite. The associate button then saves that choice as a new or updated mapping and applies
 * it. _currentUnmappedTypification carries the banner's text from ProcessarTipificacaoCasoAsync to
 * the button handler.
 */
using System.Text.Json;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Returns the mapping for a typification in two passes, both ignoring spaces and case. The
    /// first pass looks for a whole-string match; the second takes the longest pattern found inside
    /// the text whose digit boundaries hold. Blank input or no hit gives null.
    /// </summary>
    private EpolCrimeMappingItem? EncontrarMapeamentoCrime(string tipificacao)
    {
        if (string.IsNullOrWhiteSpace(tipificacao)) return null;
        var cleanTip = tipificacao.Replace(" ", "").ToLowerInvariant();

        // Prioritize exact complete matching first
        foreach (var m in _crimeMappings)
        {
            var cleanPattern = m.Pattern.Replace(" ", "").ToLowerInvariant();
            if (string.Equals(cleanTip, cleanPattern, StringComparison.OrdinalIgnoreCase))
            {
                return m;
            }
        }

        // Match substring patterns sorted by descending length
        var sortedMappings = _crimeMappings
            .Select(m => new { Mapping = m, CleanPattern = m.Pattern.Replace(" ", "").ToLowerInvariant() })
            .OrderByDescending(x => x.CleanPattern.Length)
            .ToList();

        // Longest patterns are tried first, so a specific pattern such as "art.157§2" wins over
        // "art.157" inside a longer text; patterns of equal length keep list order because the
        // sort is stable.
        foreach (var item in sortedMappings)
        {
            // An empty pattern would match at every position, so it is skipped.
            if (string.IsNullOrEmpty(item.CleanPattern)) continue;

            int startIndex = 0;
            // Each occurrence is tested in turn, and a rejected hit only moves the search one
            // character on. Example: pattern "12" in "art.312,art.12" is first found at index 5
            // and rejected because '3' precedes it, then accepted at index 12.
            while ((startIndex = cleanTip.IndexOf(item.CleanPattern, startIndex, StringComparison.OrdinalIgnoreCase)) != -1)
            {
                bool passLeft = true;
                bool passRight = true;

                // Check boundary: no digit before if pattern starts with digit
                if (startIndex > 0 && char.IsDigit(item.CleanPattern[0]) && char.IsDigit(cleanTip[startIndex - 1]))
                {
                    passLeft = false;
                }
                // Check boundary: no digit after if pattern ends with digit
                if (startIndex + item.CleanPattern.Length < cleanTip.Length &&
                    char.IsDigit(item.CleanPattern[item.CleanPattern.Length - 1]) && char.IsDigit(cleanTip[startIndex + item.CleanPattern.Length]))
                {
                    passRight = false;
                }

                if (passLeft && passRight)
                {
                    return item.Mapping;
                }
                startIndex++;
            }
        }

        return null;
    }

    private void ShowUnmappedTypificationBanner(string rawTipificacao)
    {
        _currentUnmappedTypification = rawTipificacao;
        UnmappedTextLabel.Text = rawTipificacao;
        RefreshUnmappedCrimeFavoritesComboBox();
        UnmappedTypificationBorder.Visibility = System.Windows.Visibility.Visible;
    }

    private async Task ProcessarTipificacaoCasoAsync(CancellationToken cancellationToken)
    {
        try
        {
            UnmappedTypificationBorder.Visibility = System.Windows.Visibility.Collapsed;
            _currentUnmappedTypification = null;

            _logger.Info("Iniciando verificação de tipificação penal no ePol2...");
            var epolRes = await _automation.CapturarTiposPenaisDoCasoAsync(cancellationToken);
            if (!epolRes.Ok || epolRes.TiposPenais == null || epolRes.TiposPenais.Count == 0)
            {
                _logger.Warning("Nenhuma tipificação penal extraída ou erro no scraping: " + (epolRes.Erro ?? "sem registros"));
                return;
            }

            var firstTip = epolRes.TiposPenais[0];
            // Only the first typification is used, preferring TextoCompleto; if both texts are
            // empty, tipStr is "" and the case ends in the unmapped banner.
            var tipStr = !string.IsNullOrWhiteSpace(firstTip.TextoCompleto) ? firstTip.TextoCompleto : (firstTip.Tipificacao ?? "");
            _logger.Info("Tipificação penal identificada: " + tipStr);

            var match = EncontrarMapeamentoCrime(tipStr);
            if (match != null)
            {
                _logger.Success($"Mapeamento encontrado: '{tipStr}' -> '{match.CrimeName}'");
                bool applied = ApplyFavoriteByName(match.CrimeName);
                
                if (!applied)
                {
                    _logger.Warning("O crime favorito '" + match.CrimeName + "' associado a este mapeamento não foi localizado. Por favor, associe a outro favorito existente.");
                    ShowUnmappedTypificationBanner(tipStr);
                }
            }
            else
            {
                _logger.Warning("Nenhuma associação configurada para a tipificação: '" + tipStr + "'");
                ShowUnmappedTypificationBanner(tipStr);
            }
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged as a warning and not rethrown.
            _logger.Warning("Erro ao processar tipificação penal: " + ex.Message);
        }
    }

    private void UnmappedAssociateButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var selectedCrimeFullName = UnmappedCrimeFavoritesComboBox.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(selectedCrimeFullName) || string.IsNullOrWhiteSpace(_currentUnmappedTypification))
        {
            _logger.Warning("Erro ao associar: Crime selecionado ou tipificação atual inválida.");
            return;
        }

        var cleanCurrent = _currentUnmappedTypification.Replace(" ", "").ToLowerInvariant();
        // Uses the same space and case folding as the matcher, so re-associating a typification
        // overwrites its mapping instead of adding a duplicate.
        var existing = _crimeMappings.FirstOrDefault(m => string.Equals(m.Pattern.Replace(" ", "").ToLowerInvariant(), cleanCurrent, StringComparison.OrdinalIgnoreCase));
        
        if (existing != null)
        {
            existing.CrimeName = selectedCrimeFullName;
        }
        else
        {
            _crimeMappings.Add(new EpolCrimeMappingItem
            {
                Pattern = _currentUnmappedTypification,
                CrimeName = selectedCrimeFullName
            });
        }

        _mappingStore.Save(_crimeMappings);
        RefreshUnmappedCrimeFavoritesComboBox();
        
        _logger.Success($"Nova associação cadastrada: '{_currentUnmappedTypification}' -> '{selectedCrimeFullName}'");
        UnmappedTypificationBorder.Visibility = System.Windows.Visibility.Collapsed;

        ApplyFavoriteByName(selectedCrimeFullName);
    }
}
