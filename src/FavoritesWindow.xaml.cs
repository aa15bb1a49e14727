/*
 * Edits two lists, favorites and ePOL pattern-to-crime mappings, and commits both only when Save
 * is clicked. The constructor builds detached copies of the favorites and loads the mappings from
 * the store. It then fills the combos from the settings lists, which the Add handlers also check
 * input against. Add and Remove change only the in-memory collections shown in the grids. Save
 * checks both collections again, replaces the favorites in the settings and writes the mappings to
 * the store. The window must be shown with ShowDialog, because Save sets DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvaLio.Helpers;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

public partial class FavoritesWindow : Window
{
    /// <summary>
    /// Shared with the caller: its Jurisdictions, JudicialClasses and Subjects feed the combos and
    /// the checks, and its Favorites list is replaced only in Save_Click.
    /// </summary>
    private readonly AppSettings _settings;

    /// <summary>
    /// Holds copies of the favorites, so edits in the grid stay local until Save.
    /// </summary>
    public ObservableCollection<FavoritePreset> EditableFavorites { get; set; }
    public ObservableCollection<EpolCrimeMappingItem> EditableMappings { get; set; }

    /// <summary>
    /// Read once in the constructor and written only in Save_Click.
    /// </summary>
    private readonly EpolCrimeMappingStore _mappingStore = new();

    public FavoritesWindow(AppSettings settings)
    {
        InitializeComponent();

        _settings = settings;
        // Each favorite is copied field by field into a new object, so edits in the grid never
        // touch the caller's objects, and closing without Save leaves the settings unchanged.
        EditableFavorites = new ObservableCollection<FavoritePreset>(_settings.Favorites.Select(f => new FavoritePreset
        {
            Name = f.Name,
            Jurisdiction = f.Jurisdiction,
            JudicialClass = f.JudicialClass,
            SubjectFull = f.SubjectFull
        }));
        FavoritesDataGrid.ItemsSource = EditableFavorites;

        EditableMappings = new ObservableCollection<EpolCrimeMappingItem>(_mappingStore.Load());
        MappingsDataGrid.ItemsSource = EditableMappings;

        // Must run after EditableFavorites is set, because PopulateCombos reads it to build the
        // crime list.
        PopulateCombos();
    }

    private void PopulateCombos()
    {
        // Jurisdição
        foreach (var jurisdiction in _settings.Jurisdictions.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList())
        {
            // Blank entries are skipped, and Distinct compares with case, so "Furto" and "FURTO"
            // would both be listed.
            JurisdictionComboBox.Items.Add(jurisdiction);
        }

        // Classe Judicial
        foreach (var judicialClass in _settings.JudicialClasses.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList())
        {
            JudicialClassComboBox.Items.Add(judicialClass);
        }

        // Assunto
        var subjects = _settings.Subjects.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        SubjectComboBox.Tag = subjects;
        foreach (var subject in subjects)
        {
            SubjectComboBox.Items.Add(subject);
        }

        // Crimes para associação de tipificação ePOL
        var allCrimes = _settings.Favorites.Select(f => f.Name)
                                         .Concat(EditableFavorites.Select(f => f.Name))
                                         .Distinct()
                                         .OrderBy(n => n)
                                         .ToList();
        // At this point EditableFavorites holds the same names as the settings, so the list is
        // just the distinct names sorted, e.g. "Roubo","Furto","Roubo" gives "Furto","Roubo".
        // Names added later by Add_Click are appended at the end, not sorted in.
        foreach (var crime in allCrimes)
        {
            MappingCrimeComboBox.Items.Add(crime);
        }
        // Preselects the first crime so a mapping can be added at once; with no favorites nothing
        // is selected and AddMapping_Click warns.
        if (MappingCrimeComboBox.Items.Count > 0) MappingCrimeComboBox.SelectedIndex = 0;
    }

    /// <summary>Pré-preenche os campos do formulário a partir da busca atual.</summary>
    public void PreFill(string jurisdiction, string judicialClass, string subjectFull)
    {
        // Relies on the combos being filled, which the constructor already did, so call this after
        // construction.
        SelectComboItem(JurisdictionComboBox, jurisdiction);
        SelectComboItem(JudicialClassComboBox, judicialClass);
        SelectComboItem(SubjectComboBox, subjectFull);

        if (!string.IsNullOrWhiteSpace(subjectFull))
        {
            // Geralmente o último nó da hierarquia é o nome resumido (ex: "FURTO QUALIFICADO (CP - CÓDIGO PENAL) ( Artigo: 155 § 4o)")
            var parts = subjectFull.Split('|');
            // Without a '|' the whole subject is used. For example, "A | FURTO QUALIFICADO (CP) (
            // Artigo: 155)" gives "FURTO QUALIFICADO (CP) ( Artigo: 155)", and the split on '('
            // below gives "FURTO QUALIFICADO". A blank subject leaves the name box as it was.
            var lastPart = parts.Last().Trim();
            
            // Remove anotações de lei entre parênteses para sugerir um nome resumido limpo
            var shortName = lastPart.Split('(')[0].Trim();
            ShortNameTextBox.Text = shortName;
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Reads the combos' Text, not their SelectedItem, so a typed value counts if it matches a
        // list entry ignoring case.
        var name = ShortNameTextBox.Text.Trim();
        var judicialClass = JudicialClassComboBox.Text.Trim();
        var subjectFull = SubjectComboBox.Text.Trim();
        var typedJurisdiction = JurisdictionComboBox.Text.Trim();
        // IsChecked is a nullable bool, so an indeterminate box counts as unchecked.
        var applyToAll = ApplyAllJurisdictionsCheckBox.IsChecked == true;

        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(judicialClass) || string.IsNullOrWhiteSpace(subjectFull))
        {
            MessageBox.Show(this, "Preencha o nome, classe e assunto para adicionar o favorito.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!applyToAll && string.IsNullOrWhiteSpace(typedJurisdiction))
        {
            MessageBox.Show(this, "Selecione uma jurisdição ou marque a opção de aplicar a todas.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Valida se o assunto e a classe existem na base oficial do PJE carregada
        var isValidSubject = _settings.Subjects.Any(s => string.Equals(s, subjectFull, StringComparison.OrdinalIgnoreCase));
        // Compares against the full settings list, not the possibly filtered combo items. The
        // typed casing is what gets stored.
        if (!isValidSubject)
        {
            MessageBox.Show(this, "O Assunto informado não é um assunto válido do PJe. Por favor, pesquise e selecione uma opção completa da lista.", "Assunto Inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var isValidClass = _settings.JudicialClasses.Any(c => string.Equals(c, judicialClass, StringComparison.OrdinalIgnoreCase));
        if (!isValidClass)
        {
            MessageBox.Show(this, "A Classe Judicial selecionada não é válida.", "Classe Inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // When applying to all, the typed jurisdiction is ignored and these three fixed names are
        // used.
        var jurisdictionsToApply = applyToAll
            ? new List<string> { "Subseção Judiciária de Americana", "Subseção Judiciária de Limeira", "Subseção Judiciária de Piracicaba" }
            : new List<string> { typedJurisdiction };

        // Determina em quais classes o favorito será salvo (padrão é a classe selecionada)
        var classesToApply = new List<string> { judicialClass };
        
        // Para Inquérito Policial, o favorito também é salvo na classe AUTO DE PRISÃO EM FLAGRANTE (280)
        if (judicialClass.Contains("INQUÉRITO POLICIAL", StringComparison.OrdinalIgnoreCase))
        {
            // The class is matched ignoring case, so this adds a second class. With "apply to all"
            // that makes 3 jurisdictions × 2 classes = 6 favorites.
            classesToApply.Add("AUTO DE PRISÃO EM FLAGRANTE (280)");
        }

        // Verifica se já existe em alguma das combinações para avisar sobre duplicidade antes de salvar
        foreach (var jur in jurisdictionsToApply)
        {
            // Every combination is checked before any is added, so one conflict leaves nothing
            // added.
            foreach (var cls in classesToApply)
            {
                bool duplicateName = EditableFavorites.Any(f => 
                    string.Equals(f.Jurisdiction, jur, StringComparison.OrdinalIgnoreCase) && 
                    string.Equals(f.JudicialClass, cls, StringComparison.OrdinalIgnoreCase) && 
                    string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

                if (duplicateName)
                {
                    MessageBox.Show(this, $"Já existe um favorito com o nome resumido '{name}' na classe '{cls}' em {jur}.\n\nPor favor, escolha um nome diferente ou remova o anterior.", "Favorito Duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The same subject cannot sit in one jurisdiction and class under two names, even
                // if the names differ.
                bool duplicateSubject = EditableFavorites.Any(f => 
                    string.Equals(f.Jurisdiction, jur, StringComparison.OrdinalIgnoreCase) && 
                    string.Equals(f.JudicialClass, cls, StringComparison.OrdinalIgnoreCase) && 
                    string.Equals(f.SubjectFull, subjectFull, StringComparison.OrdinalIgnoreCase));

                if (duplicateSubject)
                {
                    MessageBox.Show(this, $"O assunto PJe selecionado já está cadastrado para a classe '{cls}' em {jur} sob outro nome.", "Assunto Já Cadastrado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
        }

        // Adiciona as cópias em todas as jurisdições e classes aplicáveis
        foreach (var jur in jurisdictionsToApply)
        {
            foreach (var cls in classesToApply)
            {
                // Each combination gets its own object, so later grid edits or removals affect
                // only that row.
                EditableFavorites.Add(new FavoritePreset
                {
                    Name = name,
                    Jurisdiction = jur,
                    JudicialClass = cls,
                    SubjectFull = subjectFull
                });
            }
        }

        // Adiciona a opção ao combo de crimes de tipificação se ainda não existir
        if (!MappingCrimeComboBox.Items.Cast<string>().Contains(name))
        {
            MappingCrimeComboBox.Items.Add(name);
        }

        // Only the name is cleared, and the class, subject and jurisdiction stay filled for the
        // next entry.
        ShortNameTextBox.Text = "";
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Removes only the selected row. Any copies that Add made for other jurisdictions or
        // classes remain, and the name stays in the crime combo.
        if (FavoritesDataGrid.SelectedItem is FavoritePreset selected)
        {
            EditableFavorites.Remove(selected);
        }
    }

    /// <summary>
    /// Space removes the selected row and is marked handled so the grid does not also act on it;
    /// in a cell being edited it types the space.
    /// </summary>
    private void FavoritesDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space && e.OriginalSource is not TextBox)
        {
            // KeyEventArgs derives from RoutedEventArgs, so it can be passed to the click handler.
            Remove_Click(sender, e);
            e.Handled = true;
        }
    }

    private void AddMapping_Click(object sender, RoutedEventArgs e)
    {
        var pattern = MappingPatternTextBox.Text.Trim();
        // Uses SelectedItem, not Text, so only a name from the list can be chosen.
        var crime = MappingCrimeComboBox.SelectedItem as string;

        if (string.IsNullOrWhiteSpace(pattern) || string.IsNullOrWhiteSpace(crime))
        {
            MessageBox.Show(this, "Preencha o padrão e selecione o crime favorito correspondente.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Patterns are unique ignoring case, but one crime may have several patterns.
        if (EditableMappings.Any(m => string.Equals(m.Pattern, pattern, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, $"Já existe um mapeamento cadastrado para o padrão '{pattern}'.", "Associação Duplicada", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        EditableMappings.Add(new EpolCrimeMappingItem
        {
            Pattern = pattern,
            CrimeName = crime
        });

        MappingPatternTextBox.Text = "";
    }

    private void RemoveMapping_Click(object sender, RoutedEventArgs e)
    {
        if (MappingsDataGrid.SelectedItem is EpolCrimeMappingItem selected)
        {
            EditableMappings.Remove(selected);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Valida os nomes dos favoritos
        if (EditableFavorites.Any(f => string.IsNullOrWhiteSpace(f.Name)))
        {
            MessageBox.Show(this, "Todos os favoritos devem ter um 'Nome Resumido'.", "Erro de Validação", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Valida duplicidade real de Nome Resumido na mesma Jurisdição e Classe
        var duplicateNames = EditableFavorites
            .GroupBy(f => new { Name = f.Name.Trim().ToUpperInvariant(), Jur = f.Jurisdiction.ToUpperInvariant(), Cls = f.JudicialClass.ToUpperInvariant() })
            .Where(g => g.Count() > 1)
            .ToList();

        if (duplicateNames.Any())
        {
            // Only the first offending group is reported, shown with that row's own casing.
            var dupe = duplicateNames.First().First();
            MessageBox.Show(this, $"O nome '{dupe.Name}' está duplicado para a mesma Jurisdição e Classe.\n\nPor favor, garanta que cada favorito tenha um nome exclusivo para evitar erros de seleção.", "Duplicidade Encontrada", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Valida se os mapeamentos estão completos
        if (EditableMappings.Any(m => string.IsNullOrWhiteSpace(m.Pattern) || string.IsNullOrWhiteSpace(m.CrimeName)))
        {
            MessageBox.Show(this, "Todos os mapeamentos de tipificação devem ter padrão e crime preenchidos.", "Erro de Validação", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Salva favoritos
        _settings.Favorites = EditableFavorites.ToList();

        // Salva mapeamentos
        _mappingStore.Save(EditableMappings.ToList());

        // Setting DialogResult is only allowed on a window opened with ShowDialog. The caller
        // reads true as "saved".
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Guards against re-entry, since refilling the combo's items can change its text and raise
    /// TextChanged again.
    /// </summary>
    private bool _updatingSubjectFilter;

    private void SubjectComboBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The focus check means text set from code, such as by PreFill, does not trigger
        // filtering.
        if (_updatingSubjectFilter || !SubjectComboBox.IsKeyboardFocusWithin) return;
        // Tag holds the full, unfiltered subject list set in PopulateCombos; filtering always
        // starts from it, not from the current Items.
        // Cleared in finally so an exception during the refill cannot leave filtering switched off
        // for good.
        _updatingSubjectFilter = true;
        try
        {
            ComboBoxHelper.FilterByTypedText(SubjectComboBox);
        }
        finally
        {
            _updatingSubjectFilter = false;
        }
    }

    /// <summary>
    /// Thin wrapper so PreFill can select items without naming the helper at each call.
    /// </summary>
    private static void SelectComboItem(ComboBox comboBox, string value) => ComboBoxHelper.SelectComboItem(comboBox, value);
}
