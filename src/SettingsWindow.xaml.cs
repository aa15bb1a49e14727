/*
 * Edits a copy of the application settings in a modal dialog. The constructor clones the incoming
 * AppSettings, Window_Loaded copies its values into the controls, and Save_Click checks the input
 * and writes it back to that copy before setting DialogResult to true so the caller can read
 * Settings. Task rules are edited through an ObservableCollection of EpolTaskRuleViewModel bound
 * to the data grid, and they are turned back into rules only on save. The credential store and
 * update service are used only by their own buttons, and the data import closes the dialog without
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SolvaLio.Models;
using SolvaLio.Services;
using System.Collections.ObjectModel;

namespace SolvaLio;

public partial class SettingsWindow : Window
{
    private readonly IEpolCredentialStore _credentialStore;
    private readonly IAppUpdateService _updateService;
    public AppSettings Settings { get; }

    public SettingsWindow(AppSettings settings, IEpolCredentialStore credentialStore, IAppUpdateService updateService)
    {
        InitializeComponent();
        // Every later write goes to the object returned by Clone, never to the settings instance
        // the caller passed in.
        Settings = settings.Clone();
        _credentialStore = credentialStore;
        _updateService = updateService;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        DefaultPdfDirectoryTextBox.Text = Settings.DefaultPdfDirectory;
        DefaultSecretYesRadioButton.IsChecked = Settings.DefaultSecretJustice;
        DefaultSecretNoRadioButton.IsChecked = !Settings.DefaultSecretJustice;
        PjeFirstGradeUrlTextBox.Text = Settings.PjeFirstGradeUrl;
        SyncServerUrlTextBox.Text = Settings.SyncServerUrl;
        SelectComboItem(BrowserModeComboBox, Settings.BrowserMode);
        ChromeExecutableTextBox.Text = Settings.ChromeExecutablePath;
        ChromeCdpPortTextBox.Text = Settings.ChromeRemoteDebuggingPort.ToString();
        SelectComboItem(ProxyModeComboBox, Settings.ProxyMode);
        ManualProxyTextBox.Text = Settings.ManualProxy;
        PreferredCertificateTextBox.Text = Settings.PreferredCertificateSubject;
        // An empty receipt directory is shown as the Downloads directory; Save_Click maps that
        // path back to an empty string, so the default keeps following AppPaths.
        PjeProtocolReceiptDirectoryTextBox.Text = string.IsNullOrWhiteSpace(Settings.PjeProtocolReceiptDirectory)
            ? AppPaths.DownloadsDirectory
            : Settings.PjeProtocolReceiptDirectory;
        PjeProtocolTimeoutTextBox.Text = Settings.PjeProtocolTimeoutSeconds.ToString();
        PjeProtocolDownloadTimeoutTextBox.Text = Settings.PjeProtocolDownloadTimeoutSeconds.ToString();
        PjeBrowserZoomTextBox.Text = Settings.PjeBrowserZoomPercent.ToString();
        PjeWaitProcessoPjeCheckBox.IsChecked = Settings.PjeWaitProcessoPjeAfterProtocol;
        PjeCloseProtocolScreenCheckBox.IsChecked = Settings.PjeCloseProtocolScreenAfterReceipt;
        PjeConfirmSmartRemittanceCheckBox.IsChecked = Settings.PjeConfirmSmartRemittance;
        ActionDelayTextBox.Text = Settings.ActionDelayMilliseconds.ToString();
        SaveTaskPostRemittanceCheckBox.IsChecked = Settings.ClicarSalvarTarefaPosRemessa;
        MattersTextBox.Text = JoinLines(Settings.Matters);
        JurisdictionsTextBox.Text = JoinLines(Settings.Jurisdictions);
        JudicialClassesTextBox.Text = JoinLines(Settings.JudicialClasses);
        SubjectsTextBox.Text = JoinLines(Settings.Subjects);
        PrioritiesTextBox.Text = JoinLines(Settings.Priorities);
        RemittanceTermsTextBox.Text = JoinLines(Settings.RemittanceTerms);
        
        MovementTypeColumn.ItemsSource = EpolMovimentacaoRulesService.GetMovementTypes();
        
        // A null TaskRules list is treated as empty. Each rule is wrapped in a view model so the
        // grid edits the wrapper rather than the stored rule.
        var rules = (Settings.TaskRules ?? new List<EpolTaskRule>()).Select(r => new EpolTaskRuleViewModel(r)).ToList();
        // The ObservableCollection lets the grid show rules added or removed by the buttons below.
        // This field must be set here before Save_Click reads it.
        _taskRulesCollection = new ObservableCollection<EpolTaskRuleViewModel>(rules);
        TaskRulesDataGrid.ItemsSource = _taskRulesCollection;
    }

    private void BrowsePdfDirectory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Selecionar diretório padrão de PDFs" };
        // The current path is used as the starting folder only if it names a directory that
        // exists; otherwise the dialog uses its own default.
        if (!string.IsNullOrWhiteSpace(DefaultPdfDirectoryTextBox.Text) && System.IO.Directory.Exists(DefaultPdfDirectoryTextBox.Text))
            dialog.InitialDirectory = DefaultPdfDirectoryTextBox.Text;
        if (dialog.ShowDialog() == true) DefaultPdfDirectoryTextBox.Text = dialog.FolderName;
    }

    private void BrowseChromeExecutable_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Selecionar chrome.exe",
            Filter = "Google Chrome|chrome.exe|Executaveis|*.exe|Todos os arquivos|*.*",
        };
        // The dialog starts in the folder that holds the chosen executable, and only if that file
        // exists.
        if (!string.IsNullOrWhiteSpace(ChromeExecutableTextBox.Text) && System.IO.File.Exists(ChromeExecutableTextBox.Text))
            dialog.InitialDirectory = System.IO.Path.GetDirectoryName(ChromeExecutableTextBox.Text);
        if (dialog.ShowDialog() == true) ChromeExecutableTextBox.Text = dialog.FileName;
    }

    private void BrowsePjeProtocolReceiptDirectory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Selecionar pasta para comprovantes do protocolo PJe" };
        var current = PjeProtocolReceiptDirectoryTextBox.Text;
        
        // An existing typed folder is tried first, then the Downloads directory, and the dialog
        // picks its own start folder if neither exists.
        if (!string.IsNullOrWhiteSpace(current) && System.IO.Directory.Exists(current))
            dialog.InitialDirectory = current;
        else if (System.IO.Directory.Exists(AppPaths.DownloadsDirectory))
            dialog.InitialDirectory = AppPaths.DownloadsDirectory;
            
        if (dialog.ShowDialog() == true) PjeProtocolReceiptDirectoryTextBox.Text = dialog.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The five numeric fields are checked in this order before anything is written. The first
        // failure shows a warning and returns, so Settings keeps its earlier values and the dialog
        // stays open.
        if (!int.TryParse(ActionDelayTextBox.Text.Trim(), out var delay) || delay < 0)
        {
            ShowInvalid("Informe uma pausa entre ações válida.");
            return;
        }

        // Only ports from 1 to 65535 are accepted. For example, "0" and "70000" are both rejected,
        // while " 9222 " passes because the text is trimmed first.
        if (!int.TryParse(ChromeCdpPortTextBox.Text.Trim(), out var chromeCdpPort) || chromeCdpPort is < 1 or > 65535)
        {
            ShowInvalid("Informe uma porta CDP valida entre 1 e 65535.");
            return;
        }

        if (!int.TryParse(PjeProtocolTimeoutTextBox.Text.Trim(), out var protocolTimeout) || protocolTimeout is < 5 or > 180)
        {
            ShowInvalid("Informe um timeout pos-protocolo entre 5 e 180 segundos.");
            return;
        }

        if (!int.TryParse(PjeProtocolDownloadTimeoutTextBox.Text.Trim(), out var protocolDownloadTimeout) || protocolDownloadTimeout is < 5 or > 300)
        {
            ShowInvalid("Informe um timeout de download entre 5 e 300 segundos.");
            return;
        }

        // The zoom is a percentage, and only values from 60 to 125 are accepted.
        if (!int.TryParse(PjeBrowserZoomTextBox.Text.Trim(), out var browserZoom) || browserZoom is < 60 or > 125)
        {
            ShowInvalid("Informe um zoom do navegador PJe entre 60 e 125%.");
            return;
        }

        Settings.DefaultPdfDirectory = DefaultPdfDirectoryTextBox.Text.Trim();
        // The grade is always overwritten with this fixed value, whatever was stored before.
        Settings.DefaultGrade = "1º Grau";
        Settings.DefaultSecretJustice = DefaultSecretYesRadioButton.IsChecked == true;
        Settings.PjeFirstGradeUrl = PjeFirstGradeUrlTextBox.Text.Trim();
        Settings.SyncServerUrl = SyncServerUrlTextBox.Text.Trim();
        // If no item is selected, ComboText falls back to the combo's typed text, and then to this
        // default.
        Settings.BrowserMode = ComboText(BrowserModeComboBox, "Navegador interno (WebView2)");
        Settings.ChromeExecutablePath = ChromeExecutableTextBox.Text.Trim();
        Settings.ChromeRemoteDebuggingPort = chromeCdpPort;
        Settings.ProxyMode = ComboText(ProxyModeComboBox, "Usar proxy do Windows");
        Settings.ManualProxy = ManualProxyTextBox.Text.Trim();
        Settings.PreferredCertificateSubject = PreferredCertificateTextBox.Text.Trim();
        var typedReceiptDirectory = PjeProtocolReceiptDirectoryTextBox.Text.Trim();
        // The path is compared without regard to case. If the folder is empty or is the Downloads
        // folder, the setting is stored as "". For example, typing the Downloads path in other
        // letter case still stores "".
        Settings.PjeProtocolReceiptDirectory = string.IsNullOrWhiteSpace(typedReceiptDirectory)
            || string.Equals(typedReceiptDirectory, AppPaths.DownloadsDirectory, StringComparison.OrdinalIgnoreCase)
            ? ""
            : typedReceiptDirectory;
        Settings.PjeProtocolTimeoutSeconds = protocolTimeout;
        Settings.PjeProtocolDownloadTimeoutSeconds = protocolDownloadTimeout;
        Settings.PjeBrowserZoomPercent = browserZoom;
        Settings.PjeWaitProcessoPjeAfterProtocol = PjeWaitProcessoPjeCheckBox.IsChecked == true;
        Settings.PjeCloseProtocolScreenAfterReceipt = PjeCloseProtocolScreenCheckBox.IsChecked == true;
        Settings.PjeConfirmSmartRemittance = PjeConfirmSmartRemittanceCheckBox.IsChecked == true;
        Settings.ActionDelayMilliseconds = delay;
        Settings.ClicarSalvarTarefaPosRemessa = SaveTaskPostRemittanceCheckBox.IsChecked == true;
        // Each list is trimmed, has its blank lines dropped and loses duplicates that differ only
        // in case.
        Settings.Matters = SplitLines(MattersTextBox.Text);
        Settings.Jurisdictions = SplitLines(JurisdictionsTextBox.Text);
        Settings.JudicialClasses = SplitLines(JudicialClassesTextBox.Text);
        Settings.Subjects = SplitLines(SubjectsTextBox.Text);
        Settings.Priorities = SplitLines(PrioritiesTextBox.Text);
        Settings.RemittanceTerms = SplitLines(RemittanceTermsTextBox.Text);

        // The rule checks run after the fields above have already been copied into Settings. If
        // one fails, those values stay in the clone while the dialog stays open.
        foreach (var vm in _taskRulesCollection)
        {
            if (string.IsNullOrWhiteSpace(vm.TipoAcao)) { ShowInvalid("O Identificador da Ação não pode ser vazio."); return; }
            if (string.IsNullOrWhiteSpace(vm.TextoBotao)) { ShowInvalid("O Texto do Botão não pode ser vazio."); return; }
            if (string.IsNullOrWhiteSpace(vm.PalavrasChaveCsv)) { ShowInvalid($"A regra '{vm.TipoAcao}' deve ter pelo menos uma palavra-chave."); return; }
            if (string.IsNullOrWhiteSpace(vm.TipoMovimentacao)) { ShowInvalid($"A regra '{vm.TipoAcao}' deve ter um Tipo de Movimentação selecionado."); return; }
        }
        
        // The rules are rebuilt from the view models only after every rule has passed, so the list
        // is replaced as a whole.
        Settings.TaskRules = _taskRulesCollection.Select(vm => vm.ToRule()).ToList();

        // Setting DialogResult to true closes the modal window and tells the caller to read
        // Settings.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ConfigureEpolCredential_Click(object sender, RoutedEventArgs e)
    {
        // The stored e-mail seeds the credential window. The e-mail is taken back only when that
        // window returns true.
        var window = new EpolCredentialWindow(Settings.EpolLoginEmail, _credentialStore) { Owner = this };
        if (window.ShowDialog() == true)
            Settings.EpolLoginEmail = window.Email;
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The status is read after the check finishes. An Error state shows a warning icon, and
        // any other state shows the information icon.
        await _updateService.CheckNowAsync();
        MessageBox.Show(
            _updateService.Status.Message,
            "Atualizações do SolvaLio",
            MessageBoxButton.OK,
            _updateService.Status.State == AppUpdateState.Error ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    private void ImportData_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Selecionar a pasta da versão anterior do SolvaLio" };
        if (dialog.ShowDialog() != true) return;
        // A count of zero means no files were imported, and the dialog stays open.
        var count = new DataMigrationService().ImportFromFolder(dialog.FolderName);
        if (count == 0)
        {
            ShowInvalid("A pasta selecionada não contém arquivos JSON em dados.");
            return;
        }
        MessageBox.Show($"{count} arquivo(s) importado(s). Reinicie o aplicativo para carregar todos os dados.", "Importação concluída", MessageBoxButton.OK, MessageBoxImage.Information);
        // After a successful import the dialog closes as cancelled, so edits made in this window
        // are not saved.
        DialogResult = false;
    }

    /// <summary>
    /// Both Windows and Unix line breaks are split on. For example, "a\r\n  A \n\nb" gives ["a",
    /// "b"]: the blank line is dropped and "A" counts as a duplicate of the first "a".
    /// </summary>
    private static List<string> SplitLines(string text) => text.Split(["\r\n", "\n"], StringSplitOptions.None)
        .Select(line => line.Trim())
        .Where(line => !string.IsNullOrWhiteSpace(line))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// This is the reverse of SplitLines for display. It puts back the platform's line break
    /// between items.
    /// </summary>
    private static string JoinLines(IEnumerable<string> lines) => string.Join(Environment.NewLine, lines);
    /// <summary>
    /// The selected ComboBoxItem's content is used first, then non-blank typed text, trimmed, and
    /// finally the fallback.
    /// </summary>
    private static string ComboText(ComboBox comboBox, string fallback)
    {
        if (comboBox.SelectedItem is ComboBoxItem item) return item.Content?.ToString() ?? fallback;
        return string.IsNullOrWhiteSpace(comboBox.Text) ? fallback : comboBox.Text.Trim();
    }

    /// <summary>
    /// Finds the item whose content matches the value without regard to case. With no match,
    /// including a null value, the first item is selected.
    /// </summary>
    private static void SelectComboItem(ComboBox comboBox, string value)
    {
        foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    private static void ShowInvalid(string message) => MessageBox.Show(message, "Configurações", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// This starts empty and is replaced in Window_Loaded with the rules from Settings.
    /// </summary>
    private ObservableCollection<EpolTaskRuleViewModel> _taskRulesCollection = new ObservableCollection<EpolTaskRuleViewModel>();

    private void AddRule_Click(object sender, RoutedEventArgs e)
    {
        // The placeholder values are all non-blank, so a new rule passes the Save_Click checks
        // even if it is left unedited.
        var newRule = new EpolTaskRuleViewModel
        {
            TipoAcao = "NOVA_ACAO",
            TextoBotao = "Nova Ação",
            PalavrasChaveCsv = "palavra1, palavra2",
            TipoMovimentacao = EpolMovimentacaoRulesService.TipoPedidoNovoPrazo
        };
        _taskRulesCollection.Add(newRule);
        // Selecting the new row and scrolling to it brings it into view for editing, and also
        // makes it the target of RemoveRule_Click.
        TaskRulesDataGrid.SelectedItem = newRule;
        TaskRulesDataGrid.ScrollIntoView(newRule);
    }

    private void RemoveRule_Click(object sender, RoutedEventArgs e)
    {
        // Only the selected view model is removed. The stored rules change only when Save_Click
        // rebuilds TaskRules.
        if (TaskRulesDataGrid.SelectedItem is EpolTaskRuleViewModel selectedRule)
        {
            _taskRulesCollection.Remove(selectedRule);
        }
        else
        {
            ShowInvalid("Selecione uma regra para remover.");
        }
    }
}
