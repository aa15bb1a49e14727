/*
 * Creates the main window's controls as fields initialized with new(), grouped by area: header,
 * update banner, Consulta, PJe mapping, deadline manifestation, Cadastro, Movimentação, the manual
 * PJe panel, Vencidos and the log. InitializeComponent then subscribes the window's Loaded and
 * SizeChanged events and the controls' Click, SelectionChanged and TextChanged events to the
 * class's handler methods. Field initializers run before any constructor body, so every control
 * object already exists when InitializeComponent attaches handlers. Many controls share one
 * handler, and those handlers get the raised control as sender. This code sets no layout or
 * control properties; it only builds the objects and wires their events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using SolvaLio.Controls;

namespace SolvaLio;

public partial class MainWindow : Window
{
    // Header
    internal Border SyncStatusBadge = new();
    internal Ellipse SyncStatusDot = new();
    internal TextBlock SyncStatusTextBlock = new();
    internal TextBlock HeaderVersionTextBlock = new();
    /// <summary>
    /// These three header buttons are private readonly, unlike the internal fields around them, so
    /// only this class can reach them and their references cannot be reassigned after construction.
    /// </summary>
    private readonly Button LoginButton = new();
    private readonly Button ShowHistoryButton = new();
    private readonly Button ShowSettingsButton = new();

    // Update banner
    internal Border UpdateBannerBorder = new();
    internal TextBlock UpdateBannerTitleTextBlock = new();
    internal TextBlock UpdateBannerMessageTextBlock = new();
    internal ProgressBar UpdateProgressBar = new();
    internal Button RestartUpdateButton = new();
    internal Button DismissUpdateButton = new();

    internal ColumnDefinition LogPanelColumn = new();
    internal TabControl MainTabControl = new();

    // Consulta
    internal TabItem ConsultaTabItem = new();
    internal ProcessNumberInput ConsultaProcessInput = new();
    internal Button ConsultaRunButton = new();
    /// <summary>
    /// StopAutomation_Click is shared by nine stop buttons (Consulta, PJe mapping, manifestation,
    /// Cadastro, ePol entry, Movimentação, manual PJe, ePol-PJe and Vencidos), so any of them ends
    /// the run through the same path whichever tab started it.
    /// </summary>
    internal Button ConsultaStopButton = new();

    // Mapeamento PJe
    internal Button PjeMapearPendentesButton = new();
    internal Button PjeMapearTodosButton = new();
    internal Button PjeDiagnosticoButton = new();
    internal Button PjeMapeamentoStopButton = new();
    /// <summary>
    /// All four subsection buttons feed MapearSubsecao_Click, so that handler can only tell the
    /// subsections apart through its sender.
    /// </summary>
    internal Button PjeMapearAmericanaButton = new();
    internal Button PjeMapearLimeiraButton = new();
    internal Button PjeMapearPiracicabaButton = new();
    internal Button PjeMapearSaoPauloButton = new();
    internal DataGrid PjeMapeamentoDataGrid = new();
    internal TextBlock PjeMapeamentoStatusTextBlock = new();

    // Manifestação de prazo
    internal EpolNumberInput ManifestacaoPrazoEpolInput = new();
    internal Button ManifestacaoPrazoSyncButton = new();
    internal Button ManifestacaoPrazoResolverButton = new();
    internal Button ManifestacaoPrazoEndToEndIndividualButton = new();
    internal Button ManifestacaoPrazoEndToEndButton = new();
    internal TextBlock FilaPrazosStatusTextBlock = new();
    internal Button ManifestacaoPrazoLoadFileButton = new();
    internal TextBox ManifestacaoPrazoFileTextBox = new();
    internal Button ManifestacaoPrazoRunButton = new();
    internal Button ManifestacaoPrazoStopButton = new();

    // Cadastro
    internal TabItem CadastroTabItem = new();
    internal Border UnmappedTypificationBorder = new();
    internal TextBlock UnmappedTextLabel = new();
    internal ComboBox UnmappedCrimeFavoritesComboBox = new();
    internal Button UnmappedAssociateButton = new();
    internal ComboBox AmericanaFavClassCombo = new();
    internal ComboBox AmericanaFavSubjectCombo = new();
    internal ComboBox LimeiraFavClassCombo = new();
    internal ComboBox LimeiraFavSubjectCombo = new();
    internal ComboBox PiracicabaFavClassCombo = new();
    internal ComboBox PiracicabaFavSubjectCombo = new();
    private readonly Button ManageFavoritesButton = new();
    internal FilePickerControl CadastroPdfPicker = new();
    internal ComboBox CadastroMatterComboBox = new();
    internal ComboBox CadastroJurisdictionComboBox = new();
    internal ComboBox CadastroJudicialClassComboBox = new();
    internal CheckBox FederalPoliceCheckBox = new();
    internal CheckBox PublicProsecutorCheckBox = new();
    internal ComboBox CadastroEpolTypeComboBox = new();
    internal EpolNumberInput CadastroEpolInput = new();
    internal ProcessNumberInput CadastroReferenceProcessInput = new();
    /// <summary>
    /// An editable ComboBox exposes no TextChanged event of its own, so the bubbling
    /// TextBoxBase.TextChangedEvent raised by its inner text box is caught here through AddHandler
    /// with CadastroSubjectComboBox_TextChanged.
    /// </summary>
    internal ComboBox CadastroSubjectComboBox = new();
    internal ComboBox CadastroPriorityComboBox = new();
    internal RadioButton CadastroSecretYesRadioButton = new();
    internal RadioButton CadastroSecretNoRadioButton = new();
    /// <summary>
    /// The five Cadastro flow checkboxes share CadastroFluxoOption_Click and listen to Click, not
    /// Checked. The handler therefore runs on user clicks and not when IsChecked is set from code.
    /// </summary>
    internal CheckBox CadastroGerarCertidaoRemessaCheckBox = new();
    internal CheckBox CadastroGerarTermoPjeCheckBox = new();
    internal CheckBox CadastroAtualizarEpolAposProtocoloCheckBox = new();
    internal CheckBox CadastroDisponibilizarComprovanteCheckBox = new();
    internal CheckBox CadastroMovimentarEpolAposAndamentoCheckBox = new();
    internal Expander CadastroManualStepsExpander = new();
    internal Button CadastroManualPrepararPjeButton = new();
    internal Button CadastroManualProtocolarButton = new();
    internal Button CadastroManualProcessoPjeButton = new();
    internal Button CadastroManualExtrairDadosButton = new();
    internal Button CadastroManualSalvarFecharButton = new();
    internal Button CadastroManualDisponibilizarButton = new();
    internal Button CadastroManualAtualizarEpolButton = new();
    internal Button CadastroManualGerarTermoButton = new();
    internal Button CadastroRunButton = new();
    internal Button CadastroFinalizarButton = new();
    internal Button CadastroStopButton = new();
    internal TextBox CadastroManualProcessoTextBox = new();
    internal TextBox CadastroManualOrgaoTextBox = new();

    // Movimentação
    internal TabItem MovimentacaoTabItem = new();
    internal FilePickerControl MovimentacaoPdfPicker = new();
    internal Border EpolWorkflowPanelBorder = new();
    internal Grid EpolWorkflowPanelContent = new();
    internal Button EpolSyncButton = new();
    /// <summary>
    /// TextChanged on this box and SelectionChanged on EpolMovementTypeComboBox both go to
    /// EpolMovimentacaoInput_Changed. Since TextChangedEventArgs and SelectionChangedEventArgs
    /// differ, that handler's argument type must be a base they share, such as RoutedEventArgs.
    /// </summary>
    internal TextBox EpolCaseLinkTextBox = new();
    internal EpolNumberInput MovimentacaoEpolInput = new();
    internal Button EpolSearchButton = new();
    internal ProcessNumberInput MovimentacaoProcessInput = new();
    internal Button EpolConsultarProcessoButton = new();
    internal TextBox EpolCaseStateTextBox = new();
    internal ComboBox EpolRemittanceTermComboBox = new();
    /// <summary>
    /// The manual-step buttons reuse the main handlers. EpolManualDisponibilizarButton also runs
    /// RunEpolDisponibilizar_Click, EpolManualExecutarSaidaButton runs
    /// RunEpolSomenteMovimentar_Click like EpolMovimentarButton, and
    /// EpolManualExecutarEntradaButton runs RunEpolEntrada_Click like EpolEntryRunButton.
    /// </summary>
    internal Button EpolDisponibilizarButton = new();
    internal ComboBox EpolMovementTypeComboBox = new();
    internal Button EpolMovimentarButton = new();
    internal TextBox EpolFolhaInicialTextBox = new();
    internal TextBox EpolFolhaFinalAntesCertidaoTextBox = new();
    internal TextBox EpolFolhaFinalCalculadaTextBox = new();
    internal ComboBox MovimentacaoRemittanceTermComboBox = new();
    internal CheckBox EpolIncluirCertidaoDownloadCheckBox = new();
    internal CheckBox EpolArquivoUnicoCheckBox = new();
    /// <summary>
    /// Wired to Click, so EpolSalvarTarefaPosRemessaCheckBox_Click reacts only to user clicks and
    /// not to IsChecked set from code.
    /// </summary>
    internal CheckBox EpolSalvarTarefaPosRemessaCheckBox = new();
    internal CheckBox EpolEntradaAutomaticaCheckBox = new();
    internal ComboBox EpolEntryDeadlineDaysComboBox = new();
    internal TextBox EpolEntryMovementTypeTextBox = new();
    internal Button EpolEntryRunButton = new();
    internal Button EpolEntryStopButton = new();
    internal Expander EpolManualStepsExpander = new();
    internal Button EpolManualDisponibilizarButton = new();
    internal Button EpolManualCalcularFolhaButton = new();
    internal Button EpolManualBaixarPecasButton = new();
    internal Button EpolManualExecutarSaidaButton = new();
    internal Button EpolManualExecutarEntradaButton = new();
    internal Button EpolManualRenovarPrazoButton = new();
    internal Button EpolManualEnviarPjeButton = new();
    internal Button EpolManualAtualizarTarefaButton = new();
    internal Button EpolClearButton = new();
    /// <summary>
    /// EpolRunButton and EpolPjeRunButton both start RunFluxoCombinado_Click, so the combined flow
    /// starts the same way from the Movimentação area and from the manual PJe panel.
    /// </summary>
    internal Button EpolRunButton = new();
    internal Button MovimentacaoStopButton = new();
    internal Border EpolWorkflowBlockedOverlay = new();

    // Painel manual PJe
    internal Border PjeManualPanelBorder = new();
    internal Grid PjeManualPanelContent = new();
    internal Button PjeMovimentacaoLoadFileButton = new();
    internal TextBox PjeMovimentacaoFileTextBox = new();
    internal Button MovimentacaoRunButton = new();
    internal Button PjeMovimentacaoStopButton = new();
    internal Border PjeManualBlockedOverlay = new();
    internal ComboBox EpolPjeCertidaoComboBox = new();
    internal ComboBox EpolPjeMovimentacaoComboBox = new();
    internal ComboBox EpolPjePjeDocComboBox = new();
    internal ComboBox EpolPjePrazoEntradaComboBox = new();
    internal Button EpolPjeRunButton = new();
    internal Button EpolPjeStopButton = new();

    // Vencidos
    internal TabItem VencidosTabItem = new();
    internal Border VencidosBadgeBorder = new();
    internal TextBlock VencidosBadgeTextBlock = new();
    internal Button VencidosRefreshButton = new();
    internal Button DetectarTarefasButton = new();
    internal Button DetectarVencidosButton = new();
    internal Button DetectarTudoButton = new();
    internal Button VencidosStopButton = new();
    internal DataGrid VencidosDataGrid = new();
    /// <summary>
    /// VencidosFilterComboBox and VencidosTipoFilterComboBox share VencidosFilter_Changed, so a
    /// change in either filter runs the same handler.
    /// </summary>
    internal ComboBox VencidosFilterComboBox = new();
    internal ComboBox VencidosTipoFilterComboBox = new();
    internal ComboBox VencidosPrazoComboBox = new();
    internal TextBlock UltimaAtualizacaoTextBlock = new();
    internal Button RenovarPrazoButton = new();

    // Log
    internal Button ToggleLogButton = new();
    internal LogPanelControl LogPanel = new();

    /// <summary>
    /// Subscribes handlers with += only and unsubscribes none. Calling it a second time would
    /// attach every handler again, and each event would then run its handler twice. For example,
    /// one click on ConsultaRunButton would invoke RunConsulta_Click two times. It touches only
    /// events, so the fields above must be constructed first, which their initializers guarantee.
    /// </summary>
    private void InitializeComponent()
    {
        Loaded += Window_Loaded;
        SizeChanged += MainWindow_SizeChanged;

        LoginButton.Click += Login_Click;
        ShowHistoryButton.Click += ShowHistory_Click;
        ShowSettingsButton.Click += ShowSettings_Click;

        RestartUpdateButton.Click += RestartUpdate_Click;
        DismissUpdateButton.Click += DismissUpdate_Click;

        ConsultaRunButton.Click += RunConsulta_Click;
        ConsultaStopButton.Click += StopAutomation_Click;

        PjeMapearPendentesButton.Click += MapearPjePendentes_Click;
        PjeMapearTodosButton.Click += MapearPjeTodos_Click;
        PjeDiagnosticoButton.Click += AbrirDiagnosticoMapeamento_Click;
        PjeMapeamentoStopButton.Click += StopAutomation_Click;
        PjeMapearAmericanaButton.Click += MapearSubsecao_Click;
        PjeMapearLimeiraButton.Click += MapearSubsecao_Click;
        PjeMapearPiracicabaButton.Click += MapearSubsecao_Click;
        PjeMapearSaoPauloButton.Click += MapearSubsecao_Click;

        ManifestacaoPrazoSyncButton.Click += SyncManifestacaoPrazoEpolCase_Click;
        ManifestacaoPrazoResolverButton.Click += RunManifestacaoPrazoResolver_Click;
        ManifestacaoPrazoEndToEndIndividualButton.Click += RunManifestacaoPrazoEndToEndIndividual_Click;
        ManifestacaoPrazoEndToEndButton.Click += RunManifestacaoPrazoEndToEnd_Click;
        ManifestacaoPrazoLoadFileButton.Click += LoadManifestacaoPrazoFile_Click;
        ManifestacaoPrazoRunButton.Click += RunManifestacaoPrazo_Click;
        ManifestacaoPrazoStopButton.Click += StopAutomation_Click;

        UnmappedAssociateButton.Click += UnmappedAssociateButton_Click;
        AmericanaFavClassCombo.SelectionChanged += AmericanaFavClassCombo_SelectionChanged;
        AmericanaFavSubjectCombo.SelectionChanged += AmericanaFavSubjectCombo_SelectionChanged;
        LimeiraFavClassCombo.SelectionChanged += LimeiraFavClassCombo_SelectionChanged;
        LimeiraFavSubjectCombo.SelectionChanged += LimeiraFavSubjectCombo_SelectionChanged;
        PiracicabaFavClassCombo.SelectionChanged += PiracicabaFavClassCombo_SelectionChanged;
        PiracicabaFavSubjectCombo.SelectionChanged += PiracicabaFavSubjectCombo_SelectionChanged;
        ManageFavoritesButton.Click += ManageFavorites_Click;

        CadastroGerarCertidaoRemessaCheckBox.Click += CadastroFluxoOption_Click;
        CadastroGerarTermoPjeCheckBox.Click += CadastroFluxoOption_Click;
        CadastroAtualizarEpolAposProtocoloCheckBox.Click += CadastroFluxoOption_Click;
        CadastroDisponibilizarComprovanteCheckBox.Click += CadastroFluxoOption_Click;
        CadastroMovimentarEpolAposAndamentoCheckBox.Click += CadastroFluxoOption_Click;
        CadastroSubjectComboBox.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler(CadastroSubjectComboBox_TextChanged));
        CadastroManualPrepararPjeButton.Click += RunCadastroManualPrepararPje_Click;
        CadastroManualProtocolarButton.Click += RunCadastroManualProtocolar_Click;
        CadastroManualProcessoPjeButton.Click += RunCadastroManualProcessoPje_Click;
        CadastroManualExtrairDadosButton.Click += RunCadastroManualExtrairDados_Click;
        CadastroManualSalvarFecharButton.Click += RunCadastroManualSalvarFechar_Click;
        CadastroManualDisponibilizarButton.Click += RunCadastroManualDisponibilizar_Click;
        CadastroManualAtualizarEpolButton.Click += RunCadastroManualAtualizarEpol_Click;
        CadastroManualGerarTermoButton.Click += RunCadastroManualGerarTermo_Click;
        CadastroRunButton.Click += RunCadastro_Click;
        CadastroFinalizarButton.Click += RunCadastroFinalizar_Click;
        CadastroStopButton.Click += StopAutomation_Click;

        EpolSyncButton.Click += SyncEpolCase_Click;
        EpolCaseLinkTextBox.TextChanged += EpolMovimentacaoInput_Changed;
        EpolCaseLinkTextBox.MouseDoubleClick += EpolCaseLinkTextBox_MouseDoubleClick;
        EpolSearchButton.Click += SearchEpolCase_Click;
        EpolConsultarProcessoButton.Click += ConsultarProcessoMovimentacao_Click;
        EpolRemittanceTermComboBox.SelectionChanged += EpolRemittanceTermComboBox_SelectionChanged;
        EpolDisponibilizarButton.Click += RunEpolDisponibilizar_Click;
        EpolMovementTypeComboBox.SelectionChanged += EpolMovimentacaoInput_Changed;
        EpolMovimentarButton.Click += RunEpolSomenteMovimentar_Click;
        EpolSalvarTarefaPosRemessaCheckBox.Click += EpolSalvarTarefaPosRemessaCheckBox_Click;
        EpolEntryRunButton.Click += RunEpolEntrada_Click;
        EpolEntryStopButton.Click += StopAutomation_Click;
        EpolManualDisponibilizarButton.Click += RunEpolDisponibilizar_Click;
        EpolManualCalcularFolhaButton.Click += CalcularFolhaFinal_Click;
        EpolManualBaixarPecasButton.Click += BaixarPecas_Click;
        EpolManualExecutarSaidaButton.Click += RunEpolSomenteMovimentar_Click;
        EpolManualExecutarEntradaButton.Click += RunEpolEntrada_Click;
        EpolManualRenovarPrazoButton.Click += RunEpolRenovarPrazo_Click;
        EpolManualEnviarPjeButton.Click += EnviarPdfAoPje_Click;
        EpolManualAtualizarTarefaButton.Click += EpolManualAtualizarTarefa_Click;
        EpolClearButton.Click += ClearEpolMovimentacao_Click;
        EpolRunButton.Click += RunFluxoCombinado_Click;
        MovimentacaoStopButton.Click += StopAutomation_Click;

        PjeMovimentacaoLoadFileButton.Click += LoadPjeMovimentacaoFile_Click;
        MovimentacaoRunButton.Click += RunMovimentacao_Click;
        PjeMovimentacaoStopButton.Click += StopAutomation_Click;
        EpolPjeRunButton.Click += RunFluxoCombinado_Click;
        EpolPjeStopButton.Click += StopAutomation_Click;

        VencidosRefreshButton.Click += VencidosRefreshButton_Click;
        DetectarTarefasButton.Click += DetectarTarefas_Click;
        DetectarVencidosButton.Click += DetectarVencidos_Click;
        DetectarTudoButton.Click += DetectarTudo_Click;
        VencidosStopButton.Click += StopAutomation_Click;
        VencidosFilterComboBox.SelectionChanged += VencidosFilter_Changed;
        VencidosTipoFilterComboBox.SelectionChanged += VencidosFilter_Changed;
        RenovarPrazoButton.Click += RenovarPrazo_Click;

        ToggleLogButton.Click += ToggleLog_Click;
    }
}
