/*
 * Builds the whole window tree in code from control fields that already exist, giving it its size,
 * title, header, hidden update banner, six tabs and a log column beside them. Small static helpers
 * keep the pieces uniform. Legenda sets a control's caption and spacing, Linha makes a wrapping
 * row, Campo makes a labelled field, and Formulario makes a scrolling column. Painel puts a
 * toolbar above a grid, Colunas adds read-only bound text columns, ColunaBotao adds a per-row
 * button, and MontarPainelBloqueavel builds a titled panel with an overlay. A WPF element can have
 * only one parent, so each control instance is placed in exactly one spot of the tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using SolvaLio.Behaviors;

namespace SolvaLio;

/// <summary>
/// The window's layout, built in code from the control instances of MainWindow.Controls.cs
/// (InitializeComponent has already wired their handlers).
/// </summary>
public partial class MainWindow
{
    private void MontarLayout()
    {
        Title = "SolvaLio";
        Width = 1280;
        Height = 820;

        // Every "Parar" button starts disabled; ExecuteOperationAsync enables only the one passed
        // to it while its automation runs.
        foreach (var parar in new[] { ConsultaStopButton, PjeMapeamentoStopButton, ManifestacaoPrazoStopButton, CadastroStopButton,
                     EpolEntryStopButton, MovimentacaoStopButton, PjeMovimentacaoStopButton, EpolPjeStopButton, VencidosStopButton })
        {
            Legenda(parar, "Parar");
            parar.IsEnabled = false;
        }

        // Header
        SyncStatusDot.Width = SyncStatusDot.Height = 8;
        SyncStatusBadge.Padding = new Thickness(8, 2, 8, 2);
        SyncStatusBadge.Child = Linha(SyncStatusDot, SyncStatusTextBlock);
        SyncStatusTextBlock.Margin = new Thickness(6, 0, 0, 0);
        // The robot state badge and the sync badge come first, then the header buttons, all in one
        // right-docked row.
        var acoes = Linha(_statusBadge, SyncStatusBadge, Legenda(LoginButton, "Entrar"), Legenda(ShowHistoryButton, "Histórico"),
            Legenda(ShowSettingsButton, "Configurações"), Legenda(ToggleLogButton, "Log"));
        // The action row is docked right and added before the title row; because a DockPanel's
        // last child fills the remaining space, the title takes what is left.
        DockPanel.SetDock(acoes, Dock.Right);
        HeaderVersionTextBlock.Margin = new Thickness(8, 0, 0, 0);
        HeaderVersionTextBlock.VerticalAlignment = VerticalAlignment.Center;
        var cabecalho = new DockPanel
        {
            Margin = new Thickness(10, 8, 10, 4),
            Children = { acoes, Linha(new TextBlock { Text = "SolvaLio", FontSize = 18, FontWeight = FontWeights.Bold }, HeaderVersionTextBlock) }
        };

        // Update banner
        UpdateBannerTitleTextBlock.FontWeight = FontWeights.Bold;
        UpdateProgressBar.Height = 6;
        var bannerBotoes = Linha(Legenda(RestartUpdateButton, "Reiniciar e atualizar"), Legenda(DismissUpdateButton, "Dispensar"));
        DockPanel.SetDock(bannerBotoes, Dock.Right);
        // Kept hidden until AplicarStatusAtualizacao reports an update state that shows it.
        UpdateBannerBorder.Visibility = Visibility.Collapsed;
        UpdateBannerBorder.Background = Brushes.LightYellow;
        UpdateBannerBorder.Padding = new Thickness(10, 6, 10, 6);
        UpdateBannerBorder.Child = new DockPanel
        {
            Children = { bannerBotoes, new StackPanel { Children = { UpdateBannerTitleTextBlock, UpdateBannerMessageTextBlock, UpdateProgressBar } } }
        };

        // Vencidos
        SetItens(VencidosFilterComboBox, "Todos", "Vencidos", "Tarefas pendentes", "Renovados");
        SetItens(VencidosTipoFilterComboBox, "Todos");
        SetItens(VencidosPrazoComboBox, "30", "60", "90");
        // Index 2 selects "90" as the default deadline.
        VencidosPrazoComboBox.SelectedIndex = 2;
        VencidosBadgeBorder.Background = (Brush)FindResource("InstitutionalRedBrush");
        VencidosBadgeBorder.CornerRadius = new CornerRadius(8);
        VencidosBadgeBorder.Padding = new Thickness(6, 0, 6, 0);
        VencidosBadgeBorder.Margin = new Thickness(6, 0, 0, 0);
        VencidosBadgeTextBlock.Foreground = Brushes.White;
        VencidosBadgeBorder.Child = VencidosBadgeTextBlock;
        // The tab header is a row holding the title and a red rounded badge whose text is set
        // elsewhere.
        VencidosTabItem.Header = Linha(new TextBlock { Text = "Vencidos" }, VencidosBadgeBorder);
        // Each pair is a header and a binding path on the row item; a path that matches no
        // property leaves the cells blank rather than throwing.
        Colunas(VencidosDataGrid, ("Tipo", "Tipo"), ("Número ePol", "NumeroEpol"), ("Estado", "EstadoCaso"), ("Vencimento", "Vencimento"),
            ("Processo", "NumeroProcesso"), ("Tarefa", "Tarefa"), ("Ação", "TextoBotaoTarefa"), ("Resultado", "Resultado"));
        // Extended selection lets several rows be picked at once, with Shift and Ctrl.
        VencidosDataGrid.SelectionMode = DataGridSelectionMode.Extended;
        VencidosTabItem.Content = Painel(VencidosDataGrid,
            Legenda(VencidosRefreshButton, "Recarregar"), Legenda(DetectarTarefasButton, "Detectar tarefas"),
            Legenda(DetectarVencidosButton, "Detectar vencidos"), Legenda(DetectarTudoButton, "Detectar tudo"), VencidosStopButton,
            Campo("Situação", VencidosFilterComboBox), Campo("Tipo", VencidosTipoFilterComboBox), Campo("Prazo (dias)", VencidosPrazoComboBox),
            Legenda(RenovarPrazoButton, "Renovar prazo"), UltimaAtualizacaoTextBlock);

        // Consulta
        ConsultaTabItem.Header = "Consulta";
        // A submit from the process input calls the same handler as the button, passing the button
        // as sender.
        ConsultaProcessInput.SubmitRequested += (_, _) => RunConsulta_Click(ConsultaRunButton, new RoutedEventArgs());
        ConsultaTabItem.Content = Formulario(Campo("Número do processo (PJe 1º Grau)", ConsultaProcessInput),
            Linha(Legenda(ConsultaRunButton, "Consultar"), ConsultaStopButton));

        // Mapeamento PJe
        Colunas(PjeMapeamentoDataGrid, ("Processo", "ProcessoNumero"), ("ePol", "NumeroEpolExibicao"), ("Subseção", "SubsecaoExibicao"),
            ("Pendência", "TipoPendencia"), ("Prazo (dias)", "PrazoManifestacaoDias"), ("Status ePol", "StatusEpol"));
        // These button columns are added after the text columns, so they appear at the right end
        // of each row.
        PjeMapeamentoDataGrid.Columns.Add(ColunaBotao("PJe", OpenMappedPjeProcess_Click));
        PjeMapeamentoDataGrid.Columns.Add(ColunaBotao("ePol", OpenMappedEpolCase_Click));
        PjeMapeamentoDataGrid.Columns.Add(ColunaBotao("Resolver", ResolverManifestacaoMapeamentoRow_Click));
        // These two tabs have no fields; they exist only as locals in this method.
        var mapeamento = new TabItem
        {
            Header = "Mapeamento PJe",
            Content = Painel(PjeMapeamentoDataGrid,
                Legenda(PjeMapearPendentesButton, "Mapear pendentes"), Legenda(PjeMapearTodosButton, "Mapear todos"),
                Legenda(PjeMapearAmericanaButton, "Americana"), Legenda(PjeMapearLimeiraButton, "Limeira"),
                Legenda(PjeMapearPiracicabaButton, "Piracicaba"), Legenda(PjeMapearSaoPauloButton, "São Paulo"),
                Legenda(PjeDiagnosticoButton, "Diagnóstico"), PjeMapeamentoStopButton, PjeMapeamentoStatusTextBlock)
        };

        // Manifestação de prazo
        var manifestacao = new TabItem
        {
            Header = "Manifestação de prazo",
            Content = Formulario(Campo("Número ePol", ManifestacaoPrazoEpolInput),
                Linha(Legenda(ManifestacaoPrazoSyncButton, "Sincronizar caso"), Legenda(ManifestacaoPrazoResolverButton, "Resolver"),
                    Legenda(ManifestacaoPrazoEndToEndIndividualButton, "End-to-End (individual)"),
                    Legenda(ManifestacaoPrazoEndToEndButton, "End-to-End (todos pendentes)"), ManifestacaoPrazoStopButton),
                FilaPrazosStatusTextBlock,
                Campo("PDF da manifestação", Linha(Legenda(ManifestacaoPrazoLoadFileButton, "Carregar PDF"), ManifestacaoPrazoFileTextBox)),
                Linha(Legenda(ManifestacaoPrazoRunButton, "Disponibilizar manifestação no ePol")))
        };
        // Set after Formulario: the field is the same instance already placed in the tree, and it
        // sits in a Linha, not a Campo, so nothing overrides this width.
        ManifestacaoPrazoFileTextBox.MinWidth = 500;

        // Cadastro
        CadastroTabItem.Header = "Cadastro";
        UnmappedTypificationBorder.Visibility = Visibility.Collapsed;
        UnmappedTypificationBorder.Background = Brushes.LightYellow;
        UnmappedTypificationBorder.Padding = new Thickness(8);
        UnmappedTypificationBorder.Child = Linha(UnmappedTextLabel, UnmappedCrimeFavoritesComboBox, Legenda(UnmappedAssociateButton, "Associar"));
        UnmappedCrimeFavoritesComboBox.MinWidth = 220;
        // The subject box accepts typed text, and with text search off, typing does not jump the
        // selection to a matching item.
        CadastroSubjectComboBox.IsEditable = true;
        CadastroSubjectComboBox.IsTextSearchEnabled = false;
        foreach (var combo in new[] { CadastroMatterComboBox, CadastroJurisdictionComboBox, CadastroJudicialClassComboBox, CadastroEpolTypeComboBox, CadastroPriorityComboBox })
            ComboBoxOpenOnClickBehavior.SetEnabled(combo, true);
        CadastroManualStepsExpander.Header = "Etapas manuais";
        CadastroManualStepsExpander.Content = new StackPanel
        {
            Children =
            {
                Linha(Legenda(CadastroManualPrepararPjeButton, "Preparar PJe"), Legenda(CadastroManualProtocolarButton, "Protocolar"),
                    Legenda(CadastroManualProcessoPjeButton, "Processo PJe"), Legenda(CadastroManualExtrairDadosButton, "Extrair dados"),
                    Legenda(CadastroManualSalvarFecharButton, "Salvar e fechar"), Legenda(CadastroManualDisponibilizarButton, "Disponibilizar comprovante"),
                    Legenda(CadastroManualAtualizarEpolButton, "Atualizar ePol"), Legenda(CadastroManualGerarTermoButton, "Gerar termo")),
                Campo("Processo", CadastroManualProcessoTextBox),
                Campo("Órgão julgador", CadastroManualOrgaoTextBox)
            }
        };
        // Children are stacked top to bottom in exactly the order listed here.
        CadastroTabItem.Content = Formulario(UnmappedTypificationBorder,
            new GroupBox
            {
                Header = "Favoritos",
                Content = new StackPanel
                {
                    Children =
                    {
                        Linha(Campo("Americana - classe", AmericanaFavClassCombo), Campo("Americana - assunto", AmericanaFavSubjectCombo)),
                        Linha(Campo("Limeira - classe", LimeiraFavClassCombo), Campo("Limeira - assunto", LimeiraFavSubjectCombo)),
                        Linha(Campo("Piracicaba - classe", PiracicabaFavClassCombo), Campo("Piracicaba - assunto", PiracicabaFavSubjectCombo)),
                        Linha(Legenda(ManageFavoritesButton, "Gerenciar favoritos"))
                    }
                }
            },
            Campo("PDF da representação", CadastroPdfPicker), Campo("Matéria", CadastroMatterComboBox),
            Campo("Jurisdição", CadastroJurisdictionComboBox), Campo("Classe judicial", CadastroJudicialClassComboBox),
            Linha(Legenda(FederalPoliceCheckBox, "Polícia Federal"), Legenda(PublicProsecutorCheckBox, "Ministério Público Federal")),
            Linha(Campo("Tipo ePol", CadastroEpolTypeComboBox), Campo("Número ePol", CadastroEpolInput), Campo("Processo de referência", CadastroReferenceProcessInput)),
            Campo("Assunto", CadastroSubjectComboBox), Campo("Prioridade", CadastroPriorityComboBox),
            Linha(new TextBlock { Text = "Segredo de justiça:" }, Legenda(CadastroSecretYesRadioButton, "Sim"), Legenda(CadastroSecretNoRadioButton, "Não")),
            Legenda(CadastroGerarCertidaoRemessaCheckBox, "Gerar certidão de remessa antes do cadastro"),
            Legenda(CadastroGerarTermoPjeCheckBox, "Gerar termo de remessa no PJe"),
            Legenda(CadastroAtualizarEpolAposProtocoloCheckBox, "Atualizar o ePol após o protocolo"),
            Legenda(CadastroDisponibilizarComprovanteCheckBox, "Disponibilizar o comprovante no ePol"),
            Legenda(CadastroMovimentarEpolAposAndamentoCheckBox, "Movimentar o ePol após o andamento"),
            CadastroManualStepsExpander,
            Linha(Legenda(CadastroRunButton, "Cadastrar"), Legenda(CadastroFinalizarButton, "Finalizar"), CadastroStopButton));

        // Movimentação
        MovimentacaoTabItem.Header = "Movimentação";
        EpolCaseStateTextBox.IsReadOnly = true;
        // Set before Campo runs on it below; Campo keeps the larger of 500 and 180.
        EpolCaseLinkTextBox.MinWidth = 500;
        EpolManualStepsExpander.Header = "Etapas manuais";
        EpolManualStepsExpander.Content = Linha(Legenda(EpolManualDisponibilizarButton, "Disponibilizar certidão"),
            Legenda(EpolManualCalcularFolhaButton, "Calcular folha final"), Legenda(EpolManualBaixarPecasButton, "Baixar peças"),
            Legenda(EpolManualExecutarSaidaButton, "Executar saída"), Legenda(EpolManualExecutarEntradaButton, "Executar entrada"),
            Legenda(EpolManualRenovarPrazoButton, "Renovar prazo"), Legenda(EpolManualEnviarPjeButton, "Enviar PDF ao PJe"),
            Legenda(EpolManualAtualizarTarefaButton, "Atualizar tarefa ePol2"));
        // Each row after the title goes into the panel's stack, in order, beneath the overlay.
        MontarPainelBloqueavel(EpolWorkflowPanelBorder, EpolWorkflowPanelContent, EpolWorkflowBlockedOverlay, "ePol",
            Linha(Legenda(EpolSyncButton, "Sincronizar caso aberto"), Campo("Link do caso", EpolCaseLinkTextBox)),
            Linha(Campo("Número ePol", MovimentacaoEpolInput), Legenda(EpolSearchButton, "Buscar caso"),
                Campo("Processo", MovimentacaoProcessInput), Legenda(EpolConsultarProcessoButton, "Consultar processo"),
                Campo("Estado do caso", EpolCaseStateTextBox)),
            Linha(Campo("Termo de remessa", EpolRemittanceTermComboBox), Legenda(EpolDisponibilizarButton, "Disponibilizar certidão"),
                Campo("Tipo de movimentação", EpolMovementTypeComboBox), Legenda(EpolMovimentarButton, "Movimentar (saída)")),
            Linha(Campo("Folha inicial", EpolFolhaInicialTextBox), Campo("Folha final antes da certidão", EpolFolhaFinalAntesCertidaoTextBox),
                Campo("Folha final calculada", EpolFolhaFinalCalculadaTextBox), Campo("Termo de remessa no PJe", MovimentacaoRemittanceTermComboBox)),
            Linha(Legenda(EpolIncluirCertidaoDownloadCheckBox, "Incluir certidão no download"), Legenda(EpolArquivoUnicoCheckBox, "Arquivo único"),
                Legenda(EpolSalvarTarefaPosRemessaCheckBox, "Salvar tarefa pós-remessa"), Legenda(EpolEntradaAutomaticaCheckBox, "Entrada automática")),
            Linha(Campo("Prazo da entrada (dias)", EpolEntryDeadlineDaysComboBox), Campo("Tipo de entrada", EpolEntryMovementTypeTextBox),
                Legenda(EpolEntryRunButton, "Executar entrada"), EpolEntryStopButton),
            EpolManualStepsExpander,
            Linha(Legenda(EpolClearButton, "Limpar"), Legenda(EpolRunButton, "Executar fluxo"), MovimentacaoStopButton));
        // The same blockable panel layout, used for the manual PJe steps.
        MontarPainelBloqueavel(PjeManualPanelBorder, PjeManualPanelContent, PjeManualBlockedOverlay, "PJe",
            Linha(Legenda(PjeMovimentacaoLoadFileButton, "Carregar PDF"), PjeMovimentacaoFileTextBox,
                Legenda(MovimentacaoRunButton, "Movimentar no PJe"), PjeMovimentacaoStopButton),
            Linha(Campo("Certidão", EpolPjeCertidaoComboBox), Campo("Movimentação ePol", EpolPjeMovimentacaoComboBox),
                Campo("Documento PJe", EpolPjePjeDocComboBox), Campo("Prazo da entrada", EpolPjePrazoEntradaComboBox),
                Legenda(EpolPjeRunButton, "Executar ePol + PJe"), EpolPjeStopButton));
        PjeMovimentacaoFileTextBox.MinWidth = 400;
        MovimentacaoTabItem.Content = Formulario(Campo("PDF", MovimentacaoPdfPicker), EpolWorkflowPanelBorder, PjeManualPanelBorder);

        // Tabs appear in this order; ConfigureMainTabs runs later, on Loaded.
        foreach (var aba in new[] { VencidosTabItem, ConsultaTabItem, mapeamento, manifestacao, CadastroTabItem, MovimentacaoTabItem })
            MainTabControl.Items.Add(aba);

        // Body: tabs and the log column
        LogPanelColumn.Width = new GridLength(360);
        Grid.SetColumn(LogPanel, 1);
        LogPanel.Margin = new Thickness(6, 0, 0, 0);
        // The first column is star-sized by default, so the tabs get all the width the log column
        // does not take.
        var corpo = new Grid
        {
            Margin = new Thickness(10, 4, 10, 10),
            ColumnDefinitions = { new ColumnDefinition(), LogPanelColumn },
            Children = { MainTabControl, LogPanel }
        };
        // The header and banner dock at the top in that order, and the body, added last, fills the
        // rest.
        var janela = new DockPanel { Children = { cabecalho, UpdateBannerBorder, corpo } };
        DockPanel.SetDock(cabecalho, Dock.Top);
        DockPanel.SetDock(UpdateBannerBorder, Dock.Top);
        Content = janela;
    }

    /// <summary>
    /// Replaces any existing content with the text and returns the same control, so it can be
    /// nested inline; besides buttons, it is used on check boxes and radio buttons, and only
    /// buttons get the extra padding.
    /// </summary>
    private static T Legenda<T>(T controle, string texto) where T : ContentControl
    {
        controle.Content = texto;
        controle.Margin = new Thickness(0, 0, 6, 6);
        if (controle is Button) controle.Padding = new Thickness(10, 3, 10, 3);
        return controle;
    }

    /// <summary>
    /// A WrapPanel lets a row fold onto further lines when the window is too narrow.
    /// </summary>
    private static WrapPanel Linha(params UIElement[] filhos)
    {
        var linha = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var filho in filhos) linha.Children.Add(filho);
        return linha;
    }

    /// <summary>
    /// Raises the minimum width of inputs to at least 180 without shrinking it; for example 0
    /// becomes 180 and 500 stays 500. The caption sits above the control.
    /// </summary>
    private static StackPanel Campo(string rotulo, FrameworkElement controle)
    {
        if (controle is ComboBox or TextBox or UserControl) controle.MinWidth = Math.Max(controle.MinWidth, 180);
        return new StackPanel { Margin = new Thickness(0, 0, 10, 6), Children = { new TextBlock { Text = rotulo }, controle } };
    }

    /// <summary>
    /// The stacked content scrolls vertically once it is taller than the tab.
    /// </summary>
    private static ScrollViewer Formulario(params UIElement[] filhos)
    {
        var pilha = new StackPanel { Margin = new Thickness(8) };
        foreach (var filho in filhos) pilha.Children.Add(filho);
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = pilha };
    }

    /// <summary>A toolbar above a grid that fills the rest of the tab.</summary>
    private static DockPanel Painel(DataGrid grade, params UIElement[] barra)
    {
        // The grid is added after the toolbar, so as the DockPanel's last child it fills
        // everything below it.
        var topo = Linha(barra);
        topo.Margin = new Thickness(8, 8, 8, 2);
        DockPanel.SetDock(topo, Dock.Top);
        return new DockPanel { Children = { topo, grade } };
    }

    /// <summary>
    /// Items are appended to what the combo already holds, and the first item is then selected.
    /// </summary>
    private static void SetItens(ComboBox combo, params string[] itens)
    {
        foreach (var item in itens) combo.Items.Add(item);
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Columns are only those listed, and the grid cannot be edited.
    /// </summary>
    private static void Colunas(DataGrid grade, params (string Titulo, string Propriedade)[] colunas)
    {
        grade.AutoGenerateColumns = false;
        grade.IsReadOnly = true;
        foreach (var (titulo, propriedade) in colunas)
            grade.Columns.Add(new DataGridTextColumn { Header = titulo, Binding = new Binding(propriedade) });
    }

    /// <summary>A row button whose DataContext and Tag are the row's item.</summary>
    private static DataGridTemplateColumn ColunaBotao(string texto, RoutedEventHandler clique)
    {
        // The template produces one button per row; each row's button gets the same caption,
        // padding and click handler.
        var botao = new FrameworkElementFactory(typeof(Button));
        botao.SetValue(ContentControl.ContentProperty, texto);
        botao.SetValue(Control.PaddingProperty, new Thickness(6, 0, 6, 0));
        // A Binding with no path binds Tag to the DataContext itself, which is the row's item, so
        // the click handler can read it from the sender's Tag.
        botao.SetBinding(FrameworkElement.TagProperty, new Binding());
        botao.AddHandler(ButtonBase.ClickEvent, clique);
        return new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = botao } };
    }

    /// <summary>The panel's fields with its blocking overlay (collapsed) on top of them, in one grid cell.</summary>
    private static void MontarPainelBloqueavel(Border borda, Grid conteudo, Border sobreposicao, string titulo, params UIElement[] linhas)
    {
        // The overlay is added after the content with no row or column set, so both share the
        // single cell and the overlay draws on top.
        var pilha = new StackPanel();
        foreach (var linha in linhas) pilha.Children.Add(linha);
        sobreposicao.Visibility = Visibility.Collapsed;
        // Alpha 0x99 is 153 of 255, about 60% opaque white, so the fields stay faintly visible
        // beneath it.
        sobreposicao.Background = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
        conteudo.Children.Add(pilha);
        conteudo.Children.Add(sobreposicao);
        borda.BorderBrush = Brushes.Silver;
        borda.BorderThickness = new Thickness(1);
        borda.Padding = new Thickness(8);
        borda.Margin = new Thickness(0, 0, 0, 8);
        // The bold title sits above the content grid inside the silver-bordered box.
        borda.Child = new StackPanel { Children = { new TextBlock { Text = titulo, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) }, conteudo } };
    }
}
