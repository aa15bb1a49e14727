/*
 * Drives a PJe web session through a browser automation object that must be attached after
 * construction; each public operation throws InvalidOperationException until one is set. Every
 * step runs a JavaScript snippet, parses the JSON status it returns, logs its messages, and then
 * either stops with a labelled AutomationPlaceholderResult or moves on. Consulting a process first
 * checks whether it is already open; otherwise it prepares the search form, pastes the number
 * through the clipboard with Ctrl+V, and finalizes the search. Registering a process validates the
 * input, fills the form page by page, uploads the main PDF and its attachments (split when large)
 * over CDP with a Windows file-dialog fallback, and opens the signing and protocol screens. A
 * separate call then presses Protocolar.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvaLio.Models;

namespace SolvaLio.Services;

public sealed partial class PJeAutomationService
{
    private readonly Logger _logger;
    private readonly AppSettings _settings;
    /// <summary>
    /// Null until SetBrowserAutomation or SetWebViewAutomation runs; every public operation checks
    /// it before touching the page, and the last assignment wins.
    /// </summary>
    private IBrowserAutomationService? _browserAutomation;
    private string? _lastExpectedEpolNumber;

    /// <summary>
    /// Win32 virtual-key codes for Ctrl, Enter and V, in the byte form keybd_event takes.
    /// </summary>
    private const byte VirtualKeyControl = 17;
    private const byte VirtualKeyEnter = 13;
    private const byte VirtualKeyV = 86;
    /// <summary>
    /// KEYEVENTF_KEYUP: passing it to keybd_event releases a key, while passing 0 presses it.
    /// </summary>
    private const uint KeyEventKeyUp = 2u;

    /// <summary>
    /// Returns a zero handle when no window matches; SetLastError lets Marshal.GetLastWin32Error
    /// report why.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
    private static extern nint FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Synthesizes a single key press or release at the OS level, so it reaches whatever window has
    /// the focus at that moment.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "keybd_event")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);
    
    /// <summary>
    /// Readable by any caller, but only this class can assign it.
    /// </summary>
    public EpolCaseInfo? CurrentEpolCaseInfo { get; private set; }

    /// <summary>
    /// The browser is not a constructor argument: it is attached later, so an instance can exist
    /// before the browser is ready.
    /// </summary>
    public PJeAutomationService(Logger logger, AppSettings settings)
    {
        _logger = logger;
        _settings = settings;
    }

    public void SetBrowserAutomation(IBrowserAutomationService browserAutomation)
    {
        _browserAutomation = browserAutomation;
    }

    /// <summary>
    /// A typed entry point that stores the WebView service in the same field as
    /// SetBrowserAutomation, through its IBrowserAutomationService interface.
    /// </summary>
    public void SetWebViewAutomation(WebViewAutomationService webViewAutomation)
    {
        SetBrowserAutomation(webViewAutomation);
    }

    /// <summary>
    /// Hands the current browser to the mapping service and passes every other argument through
    /// unchanged; the result comes entirely from PjeMapeamentoService.MapearAsync.
    /// </summary>
    public async Task<PjeMapeamentoResultado> MapearPjeAsync(
        PjeMapeamentoService service,
        PjeMapeamentoTipo tipo,
        string? subsecaoAlvo,
        IEnumerable<PjeMapeamentoItem>? cacheMapeamento,
        bool confirmSmartRemittance,
        CancellationToken cancellationToken)
    {
        if (_browserAutomation is null)
            throw new InvalidOperationException("Navegador PJe ainda nao foi inicializado.");

        return await service.MapearAsync(_browserAutomation, tipo, subsecaoAlvo, cacheMapeamento, confirmSmartRemittance, cancellationToken);
    }

    /// <summary>
    /// Returns one of three labels: "Consulta enviada", "Aguardando login" or "Consulta não
    /// enviada". Up to three scripts run in sequence: detect an already open process, prepare the
    /// form, then finalize the search.
    /// </summary>
    public async Task<AutomationPlaceholderResult> ConsultarProcessoAsync(ConsultaRequest request, CancellationToken cancellationToken)
    {
        if (_browserAutomation is null)
            throw new InvalidOperationException("Navegador PJe ainda não foi inicializado.");

        _logger.Info($"Iniciando consulta de {request.ProcessNumber} ({request.Grade}).");

        // If the process page is already showing, the script reports success and the method
        // returns here without touching the clipboard or the form.
        var initialResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildVerifyProcessoJaAbertoScript(request.ProcessNumber));
        var initialScript = ParseScriptResult(initialResult);
        LogScriptMessages(initialScript);
        if (initialScript.Status == "success")
        {
            var initialMessage = GetResultMessage(initialScript);
            _logger.Success(initialMessage);
            return new AutomationPlaceholderResult("Consulta enviada", initialMessage);
        }

        // A login prompt at this first check stops the flow before any click is made.
        if (initialScript.Status == "login_required")
        {
            var initialMessage = GetResultMessage(initialScript);
            _logger.Warning(initialMessage);
            return new AutomationPlaceholderResult("Aguardando login", initialMessage);
        }

        _logger.Info("Clicando em Consulta Processos no PJe.");

        // The prepare script must answer exactly "ready_to_paste". That means the search form is
        // open and the number field can take a paste; any other status ends the call.
        var openResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildPrepareConsultaScript());
        var prepareResult = ParseScriptResult(openResult);
        // The frontend delay runs before the logs are written, giving the page time to settle
        // before the next step.
        await DelayForFrontendAsync(cancellationToken);
        LogScriptMessages(prepareResult);

        // A missing status becomes "unknown". It matches neither expected value, so it ends as
        // "Consulta não enviada".
        var status = prepareResult.Status ?? "unknown";
        var message = GetResultMessage(prepareResult);
        if (status == "login_required")
        {
            _logger.Warning(message);
            return new AutomationPlaceholderResult("Aguardando login", message);
        }

        if (status != "ready_to_paste")
        {
            _logger.Warning(message);
            return new AutomationPlaceholderResult("Consulta não enviada", message);
        }

        // Overwrites whatever the user had on the clipboard. Ctrl+V then lands in whichever field
        // the prepare script left focused.
        await SetClipboardTextAsync(request.ProcessNumber);
        _logger.Info("Número do processo copiado para a área de transferência.");
        await _browserAutomation.PressCtrlVAsync();
        _logger.Info("Ctrl+V enviado ao primeiro campo do número do processo.");

        // Gives the page 1200 ms to react to the paste before the finalize script runs; cancelling
        // during this wait throws.
        await Task.Delay(1200, cancellationToken);
        var confirmResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildFinalizeConsultaScript(request.ProcessNumber));
        var result = ParseScriptResult(confirmResult);
        await DelayForFrontendAsync(cancellationToken);
        LogScriptMessages(result);

        status = result.Status ?? "unknown";
        message = GetResultMessage(result);
        if (status == "login_required")
        {
            _logger.Warning(message);
            return new AutomationPlaceholderResult("Aguardando login", message);
        }

        // Only "success" counts here. A login prompt gets its own label above, and every other
        // status is reported as not sent.
        if (status != "success")
        {
            _logger.Warning(message);
            return new AutomationPlaceholderResult("Consulta não enviada", message);
        }

        _logger.Success(message);
        return new AutomationPlaceholderResult("Consulta enviada", message);
    }

    /// <summary>
    /// Only the last step's "Preenchimento concluído" is a finished cadastro: each failed step returns
    /// its own words, some holding "concluído" ("Upload não concluído").
    /// </summary>
    public static bool CadastroConcluido(AutomationPlaceholderResult resultado) => resultado.Result == "Preenchimento concluído";

    /// <summary>
    /// Runs the registration form step by step. Each step's non-success status returns a label
    /// naming that step, so a caller can tell exactly where the flow stopped. Only a full run
    /// returns "Preenchimento concluído", the value CadastroConcluido tests for.
    /// </summary>
    public async Task<AutomationPlaceholderResult> CadastrarProcessoAsync(
        CadastroRequest request,
        CancellationToken cancellationToken)
    {
        if (_browserAutomation is null)
            throw new InvalidOperationException("Navegador PJe ainda não foi inicializado.");

        // Cancellation is checked before any validation or page work, so a cancelled token never
        // opens the form.
        cancellationToken.ThrowIfCancellationRequested();

        // Written-text mode needs only non-blank text; PDF mode needs a valid file whose name
        // matches the ePol number.
        if (request.UsarEditorTextoDocumentoPrincipal)
        {
            if (string.IsNullOrWhiteSpace(request.TextoDocumentoPrincipal))
            {
                _logger.Warning("O texto da peticao inicial escrita nao foi informado.");
                return new AutomationPlaceholderResult(
                    "Petição inicial inválida",
                    "O texto da peticao inicial escrita nao foi informado.");
            }

            _logger.Info("Cadastro preparado com peticao inicial escrita, sem PDF.");
        }
        else if (string.IsNullOrWhiteSpace(request.PdfPath)
            || !File.Exists(request.PdfPath)
            || !string.Equals(Path.GetExtension(request.PdfPath), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            // Reached when the path is blank, the file does not exist, or the extension is not
            // .pdf. The extension check ignores case, so "IP.PDF" passes.
            _logger.Warning("O modo de cadastro com PDF exige um Documento Base PDF valido.");
            return new AutomationPlaceholderResult(
                "Documento Base invalido",
                "O modo de cadastro com PDF exige um Documento Base PDF valido.");
        }
        else if (!EpolDocumentIdentity.TryValidateFileName(request.PdfPath, request.EpolNumber, out var validationMessage))
        {
            // EpolDocumentIdentity compares the PDF file name with the requested ePol number and
            // supplies the message that is returned unchanged.
            _logger.Warning(validationMessage);
            return new AutomationPlaceholderResult("Documento Base divergente", validationMessage);
        }

        // Both values are computed in either mode. The formatted ePol is used later to link the
        // passive party.
        var cadastroUrl = BuildCadastroProcessoUrl();
        var formattedEpol = FormatEpolForPje(request.EpolType, request.EpolNumber);
        if (!request.UsarEditorTextoDocumentoPrincipal)
            _logger.Info($"Cadastro preparado para ePol {formattedEpol} com PDF {Path.GetFileName(request.PdfPath)}.");
        _logger.Info($"Abrindo Novo Processo no PJe: {cadastroUrl}");

        // The navigation script's status is only logged, never checked; the verification script
        // that follows decides whether the form opened.
        var cadastroNavigationResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildStartCadastroNavigationScript(cadastroUrl));
        var cadastroNavigation = ParseScriptResult(cadastroNavigationResult);
        LogScriptMessages(cadastroNavigation);
        await DelayForFrontendAsync(cancellationToken);

        var openResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildVerifyCadastroNavigationScript());
        var openScript = ParseScriptResult(openResult);
        await DelayForFrontendAsync(cancellationToken);
        LogScriptMessages(openScript);

        var openStatus = openScript.Status ?? "unknown";
        var openMessage = GetResultMessage(openScript);
        // A login prompt is checked only while opening the form; the later steps treat any
        // non-success status, login included, as a step failure.
        if (openStatus == "login_required")
        {
            _logger.Warning(openMessage);
            return new AutomationPlaceholderResult("Aguardando login", openMessage);
        }

        if (openStatus != "success")
        {
            _logger.Warning(openMessage);
            return new AutomationPlaceholderResult("Cadastro não aberto", openMessage);
        }

        _logger.Success(openMessage);

        // Every step from here follows the same pattern: run, parse, wait for the frontend, log,
        // then stop with a step label unless the status is exactly "success".
        var selectResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildSelectCadastroDadosIniciaisScript(request));
        var selectScript = ParseScriptResult(selectResult);
        await DelayForFrontendAsync(cancellationToken);
        LogScriptMessages(selectScript);
        var selectStatus = selectScript.Status ?? "unknown";
        var selectMessage = GetResultMessage(selectScript);
        if (selectStatus != "success")
        {
            _logger.Warning(selectMessage);
            return new AutomationPlaceholderResult("Dados iniciais não selecionados", selectMessage);
        }

        _logger.Success(selectMessage);

        var includeResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildClickIncluirProcessoScript());
        var includeScript = ParseScriptResult(includeResult);
        await DelayForFrontendAsync(cancellationToken);
        LogScriptMessages(includeScript);
        var includeStatus = includeScript.Status ?? "unknown";
        var includeMessage = GetResultMessage(includeScript);
        if (includeStatus != "success")
        {
            _logger.Warning(includeMessage);
            return new AutomationPlaceholderResult("Incluir não acionado", includeMessage);
        }

        _logger.Success(includeMessage);

        // The subject from the request goes into the script; the result only confirms whether it
        // was selected.
        var subjectResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildSelectCadastroAssuntoScript(request.Subject));
        var subjectScript = ParseScriptResult(subjectResult);
        await DelayForFrontendAsync(cancellationToken);
        LogScriptMessages(subjectScript);
        var subjectStatus = subjectScript.Status ?? "unknown";
        var subjectMessage = GetResultMessage(subjectScript);
        if (subjectStatus != "success")
        {
            _logger.Warning(subjectMessage);
            return new AutomationPlaceholderResult("Assunto não selecionado", subjectMessage);
        }

        _logger.Success(subjectMessage);

        var activePartyResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildAbrirModalPoloAtivoScript());
        var activePartyScript = ParseScriptResult(activePartyResult);
        await DelayForFrontendAsync(cancellationToken);
        LogScriptMessages(activePartyScript);
        var activePartyStatus = activePartyScript.Status ?? "unknown";
        var activePartyMessage = GetResultMessage(activePartyScript);
        if (activePartyStatus != "success")
        {
            _logger.Warning(activePartyMessage);
            return new AutomationPlaceholderResult("Polo ativo não iniciado", activePartyMessage);
        }

        _logger.Success(activePartyMessage);

        // The passive party is linked using the ePol number in the PJe format computed above.
        var passivePartyResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildVincularPoloPassivoScript(formattedEpol));
        var passivePartyScript = ParseScriptResult(passivePartyResult);
        await DelayForFrontendAsync(cancellationToken);
        LogScriptMessages(passivePartyScript);
        var passivePartyStatus = passivePartyScript.Status ?? "unknown";
        var passivePartyMessage = GetResultMessage(passivePartyScript);
        if (passivePartyStatus != "success")
        {
            _logger.Warning(passivePartyMessage);
            return new AutomationPlaceholderResult("Polo passivo não vinculado", passivePartyMessage);
        }

        _logger.Success(passivePartyMessage);

        // The secrecy and priority flags from the request fill the characteristics step.
        var characteristicsResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(
            BuildPreencherCaracteristicasScript(request.SecretJustice, request.Priority));
        var characteristicsScript = ParseScriptResult(characteristicsResult);
        await DelayForFrontendAsync(cancellationToken);
        LogScriptMessages(characteristicsScript);
        var characteristicsStatus = characteristicsScript.Status ?? "unknown";
        var characteristicsMessage = GetResultMessage(characteristicsScript);
        if (characteristicsStatus != "success")
        {
            _logger.Warning(characteristicsMessage);
            return new AutomationPlaceholderResult("Características não preenchidas", characteristicsMessage);
        }

        _logger.Success(characteristicsMessage);

        // Written-text mode leaves the PDF path here. The null-forgiving operator is backed by the
        // blank-text check at the top, and the text is trimmed before it is written.
        if (request.UsarEditorTextoDocumentoPrincipal)
            return await PrepararPeticaoInicialEscritaAsync(request.TextoDocumentoPrincipal!.Trim(), cancellationToken);

        // DefaultMaxFileSizeBytes is 45 × 1024 × 1024, the 45 MB limit the log messages quote. The
        // first part (index 0) always goes to the main document slot; any further parts are queued
        // as attachments ahead of the caller's apensos.
        var mainPdfParts = PdfSplitterService.SplitPdfIfNecessary(request.PdfPath!, PdfSplitterService.DefaultMaxFileSizeBytes);
        // More than one part means the main PDF exceeded the size limit; only part 0 fills the
        // main slot.
        bool isMainSplit = mainPdfParts.Count > 1;
        string mainPdfPath = mainPdfParts[0];

        if (isMainSplit)
        {
            _logger.Info($"[PDF Split] O arquivo principal foi dividido em {mainPdfParts.Count} partes de até 45 MB.");
        }

        var mainDocumentName = Path.GetFileNameWithoutExtension(mainPdfPath);
        // The main document name is the first part's file name without its extension. Unlike the
        // earlier steps, no frontend delay follows this script.
        var preparePeticaoResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildPrepararPeticaoDocumentoScript(mainDocumentName));
        var preparePeticaoScript = ParseScriptResult(preparePeticaoResult);
        LogScriptMessages(preparePeticaoScript);
        var preparePeticaoStatus = preparePeticaoScript.Status ?? "unknown";
        var preparePeticaoMessage = GetResultMessage(preparePeticaoScript);
        if (preparePeticaoStatus != "success")
        {
            _logger.Warning(preparePeticaoMessage);
            return new AutomationPlaceholderResult("Documento não iniciado", preparePeticaoMessage);
        }

        _logger.Success(preparePeticaoMessage);

        _logger.Info($"Iniciando upload do arquivo PDF principal: {Path.GetFileName(mainPdfPath)}...");
        // allowNativeFallback is false, so the CDP helper never opens a dialog itself. The first
        // try targets the main-document input by id; the second takes any file input.
        bool cdpUploaded = await SetFileInputFilesCdpAsync(_browserAutomation, "input[type='file'][id*='uploadDocumentoPrincipal']", mainPdfPath, _logger, allowNativeFallback: false);
        if (!cdpUploaded)
        {
            cdpUploaded = await SetFileInputFilesCdpAsync(_browserAutomation, "input[type='file']", mainPdfPath, _logger, allowNativeFallback: false);
        }

        if (!cdpUploaded)
        {
            _logger.Info("[CDP Upload] CDP indisponível ou falhou. Utilizando diálogo nativo do Windows como fallback.");
            // Fallback path: a script clicks the upload control without waiting for a promise,
            // then the Windows open-file dialog is driven with the file path.
            await _browserAutomation.ExecuteScriptAsync(BuildClickUploadDocumentoScript());
            await UploadFileThroughWindowsDialogAsync(mainPdfPath, cancellationToken);
        }
        else
        {
            _logger.Success($"Arquivo enviado com sucesso via CDP: {mainPdfPath}");
        }

        // Waits for the page to show the main file as uploaded, matching it by file name with a
        // limit argument of 60. A timeout ends the registration with "Upload não concluído".
        if (!await AguardarUploadConcluirAsync(Path.GetFileName(mainPdfPath), 60, cancellationToken))
        {
            _logger.Warning("Upload não concluiu. Verifique o arquivo e a conexão.");
            return new AutomationPlaceholderResult("Upload não concluído", "Upload não concluiu. Verifique o arquivo e a conexão.");
        }

        // Attachment order is fixed: the remaining parts of the main PDF come first, then each
        // apenso's parts in the caller's order. For example, a main PDF split into 3 parts plus
        // one apenso split into 2 gives 4 uploads: main parts 2 and 3, then apenso parts 1 and 2.
        List<string> finalApensosToUpload = new();
        if (isMainSplit)
        {
            for (int i = 1; i < mainPdfParts.Count; i++)
            {
                finalApensosToUpload.Add(mainPdfParts[i]);
            }
        }

        if (request.ApensosPaths is not null && request.ApensosPaths.Count > 0)
        {
            foreach (var file in request.ApensosPaths)
            {
                // Apenso paths are not checked for existence or extension here. The splitter
                // receives them as given, and an unsplit file comes back as a single entry.
                var splitApenso = PdfSplitterService.SplitPdfIfNecessary(file, PdfSplitterService.DefaultMaxFileSizeBytes);
                if (splitApenso.Count > 1)
                {
                    _logger.Info($"[PDF Split] O apenso {Path.GetFileName(file)} foi dividido em {splitApenso.Count} partes de até 45 MB.");
                }
                finalApensosToUpload.AddRange(splitApenso);
            }
        }

        if (finalApensosToUpload.Count > 0)
        {
            _logger.Info($"[Cadastro] Total de {finalApensosToUpload.Count} arquivos de anexos/apensos para enviar ao PJe.");
            for (int i = 0; i < finalApensosToUpload.Count; i++)
            {
                var fileToUpload = finalApensosToUpload[i];
                var fileName = Path.GetFileName(fileToUpload);
                // The same zero-based index goes to both the completion wait and the details fill,
                // so both address the i-th attachment the page shows.
                int annexIndex = i;
                
                _logger.Info($"Iniciando upload do anexo {i + 1}/{finalApensosToUpload.Count}: {fileName}");

                // The dropzone is awaited before every attachment. If it never appears, the whole
                // registration stops, and files already uploaded stay on the page.
                if (!await WaitForDropzoneInputAsync(cancellationToken))
                {
                    _logger.Warning("Seletor de upload de anexo (dropzone) não foi encontrado.");
                    return new AutomationPlaceholderResult("Erro no anexo", "Upload de apenso não pôde ser iniciado porque o dropzone não apareceu.");
                }

                // The :not(...) clause keeps an attachment out of the main-document input, which
                // stays on the page after the main upload.
                const string attachmentInputSelector = "input[type='file']:not([id*='uploadDocumentoPrincipal'])";
                bool attachmentUploaded = await SetFileInputFilesCdpAsync(_browserAutomation, attachmentInputSelector, fileToUpload, _logger, allowNativeFallback: false);
                if (!attachmentUploaded)
                {
                    _logger.Info($"[CDP Upload] CDP falhou para anexo. Usando diálogo clássico.");
                    // Fallback for attachments: clicks the element with id commandLinkAdicionar,
                    // then drives the Windows file dialog.
                    await _browserAutomation.ExecuteScriptAsync(@"document.getElementById('commandLinkAdicionar')?.click();");
                    await UploadFileThroughWindowsDialogAsync(fileToUpload, cancellationToken);
                }
                else
                {
                    _logger.Success($"Anexo enviado com sucesso via CDP: {fileName}");
                }

                // A failed or late attachment upload stops the loop. Later attachments and the
                // signing step are skipped.
                if (!await AguardarUploadAnexoConcluirAsync(annexIndex, cancellationToken))
                {
                    _logger.Warning($"Upload do anexo {fileName} falhou ou não concluiu a tempo.");
                    return new AutomationPlaceholderResult("Upload anexo falhou", $"O upload do anexo {fileName} não completou com sucesso.");
                }

                // Preenche tipo = "Inquérito Policial" e descrição = nome do arquivo
                var descricao = Path.GetFileNameWithoutExtension(fileToUpload);
                _logger.Info($"Preenchendo tipo e descrição para o anexo {fileName} (descrição: {descricao})");
                // Every attachment gets the fixed type "Inquérito Policial" and, as its
                // description, the file name without its extension; for example, "Volume 2.pdf"
                // becomes "Volume 2".
                var (detailsSuccess, detailsMessage) = await PreencherDetalhesAnexoAsync(annexIndex, "Inquérito Policial", descricao, cancellationToken);
                if (!detailsSuccess)
                {
                    _logger.Warning($"Falha ao preencher detalhes do anexo: {detailsMessage}");
                    return new AutomationPlaceholderResult("Detalhes do anexo falharam", detailsMessage);
                }
                
                _logger.Success($"Anexo {i + 1}/{finalApensosToUpload.Count} preenchido com sucesso.");

                // A one-second pause separates attachments, so the next dropzone wait starts after
                // the page has handled the previous row.
                await Task.Delay(1000, cancellationToken);
            }
        }

        // Signing runs only after every attachment has been uploaded and described; like the
        // protocol step, it has no frontend delay.
        var assinarResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildAssinarDocumentosScript());
        var assinarScript = ParseScriptResult(assinarResult);
        LogScriptMessages(assinarScript);
        var assinarStatus = assinarScript.Status ?? "unknown";
        var assinarMessage = GetResultMessage(assinarScript);
        if (assinarStatus != "success")
        {
            _logger.Warning(assinarMessage);
            return new AutomationPlaceholderResult("Assinatura não acionada", assinarMessage);
        }

        _logger.Success(assinarMessage);

        var protocolarResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildAbrirProtocolarInicialScript());
        var protocolarScript = ParseScriptResult(protocolarResult);
        LogScriptMessages(protocolarScript);
        var protocolarStatus = protocolarScript.Status ?? "unknown";
        var protocolarMessage = GetResultMessage(protocolarScript);
        if (protocolarStatus != "success")
        {
            _logger.Warning(protocolarMessage);
            return new AutomationPlaceholderResult("Protocolar Inicial não aberta", protocolarMessage);
        }

        _logger.Success(protocolarMessage);

        // The flow stops at the protocol screen, and the final click is left to the user or to
        // ProtocolarCadastroPjeAsync.
        await ShowCadastroFinishedMessageAsync();

        return new AutomationPlaceholderResult("Preenchimento concluído", "Revise os dados na tela do PJe e clique em PROTOCOLAR para finalizar.");
    }

    /// <summary>
    /// Written-text path of the registration, reached only after the characteristics step
    /// succeeded. Unlike the PDF path, status checks here ignore case, so "Success" also passes.
    /// </summary>
    private async Task<AutomationPlaceholderResult> PrepararPeticaoInicialEscritaAsync(
        string textoDocumento,
        CancellationToken cancellationToken)
    {
        if (_browserAutomation is null)
            throw new InvalidOperationException("Navegador PJe ainda nao foi inicializado.");

        cancellationToken.ThrowIfCancellationRequested();

        _logger.Info("Preparando peticao inicial escrita no PJe, sem upload de PDF.");
        // "cadastro PJe" is passed as the document name because there is no PDF file name in this
        // mode.
        var preparePeticaoResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(
            BuildPrepararPeticaoDocumentoScript("cadastro PJe"));
        var preparePeticaoScript = ParseScriptResult(preparePeticaoResult);
        LogScriptMessages(preparePeticaoScript);

        var preparePeticaoStatus = preparePeticaoScript.Status ?? "unknown";
        var preparePeticaoMessage = GetResultMessage(preparePeticaoScript);
        if (!string.Equals(preparePeticaoStatus, "success", StringComparison.OrdinalIgnoreCase))
        {
            _logger.Warning(preparePeticaoMessage);
            return new AutomationPlaceholderResult("Petição inicial não preparada", preparePeticaoMessage);
        }

        _logger.Success(preparePeticaoMessage);
        _logger.Info("Selecionando Editor de texto e escrevendo a peticao inicial.");

        // WaitAsync only stops awaiting when the token is cancelled; the script already running in
        // the page keeps going.
        var termoResult = await _browserAutomation.ExecuteScriptAwaitingPromiseOnceAsync(
            BuildGerarTermoRemessaEscritoPjeScript("Petição Inicial", "cadastro PJe", textoDocumento, true))
            .WaitAsync(cancellationToken);
        var termoScript = ParseScriptResult(termoResult);
        LogScriptMessages(termoScript);

        var termoStatus = termoScript.Status ?? "unknown";
        var termoMessage = GetResultMessage(termoScript);
        if (!string.Equals(termoStatus, "success", StringComparison.OrdinalIgnoreCase))
        {
            _logger.Warning(termoMessage);
            return new AutomationPlaceholderResult("Petição inicial escrita não concluída", termoMessage);
        }

        _logger.Success(termoMessage);

        // Opens the same protocol screen as the PDF path, after the editor text has been written.
        var protocolarResult = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildAbrirProtocolarInicialScript());
        var protocolarScript = ParseScriptResult(protocolarResult);
        LogScriptMessages(protocolarScript);

        var protocolarStatus = protocolarScript.Status ?? "unknown";
        var protocolarMessage = GetResultMessage(protocolarScript);
        if (!string.Equals(protocolarStatus, "success", StringComparison.OrdinalIgnoreCase))
        {
            _logger.Warning(protocolarMessage);
            return new AutomationPlaceholderResult("Protocolar Inicial nao aberta", protocolarMessage);
        }

        _logger.Success(protocolarMessage);
        await ShowCadastroFinishedMessageAsync();

        // Uses the same "Preenchimento concluído" result text as the PDF path, so
        // CadastroConcluido treats both modes alike.
        return new AutomationPlaceholderResult(
            "Preenchimento concluído",
            "Petição inicial escrita preparada. Revise os dados na tela do PJe e clique em PROTOCOLAR para finalizar.");
    }

    /// <summary>
    /// Returns three values: whether the script succeeded, an error message that is null on
    /// success, and whether the Protocolar button was actually clicked. Success with no click means
    /// the post-protocol screen was already open.
    /// </summary>
    public async Task<ProtocolarCadastroPjeResult> ProtocolarCadastroPjeAsync(CancellationToken cancellationToken)
    {
        if (_browserAutomation is null)
            throw new InvalidOperationException("Navegador PJe ainda não foi inicializado.");

        cancellationToken.ThrowIfCancellationRequested();

        // The script first checks for the post-protocol screen, so a repeated call does not click
        // again. It then finds the button by id, by name, or by the exact text "protocolar". The
        // click is scheduled 50 ms later, so the JSON result returns before the click can navigate
        // away. Success therefore means the click was scheduled, not that the protocol was
        // completed.
        var result = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(
            """
            (async function() {
                const logs = [];
                const log = (...args) => {
                    const texto = args.map(arg => {
                        if (typeof arg === 'string') return arg;
                        try { return JSON.stringify(arg); } catch { return String(arg); }
                    }).join(' ');
                    logs.push(texto);
                    try { console.log('[PJe protocolo]', ...args); } catch {}
                };

                function clicarCompleto(el) {
                    if (!el) return false;

                    el.scrollIntoView({ block: 'center', inline: 'nearest' });
                    el.focus?.();

                    const rect = el.getBoundingClientRect();
                    const x = rect.left + rect.width / 2;
                    const y = rect.top + rect.height / 2;
                    const opts = {
                        bubbles: true,
                        cancelable: true,
                        composed: true,
                        view: window,
                        clientX: x,
                        clientY: y,
                        screenX: window.screenX + x,
                        screenY: window.screenY + y,
                        button: 0,
                        buttons: 1
                    };

                    try { el.dispatchEvent(new MouseEvent('mouseover', opts)); } catch {}
                    try { el.dispatchEvent(new MouseEvent('mousemove', opts)); } catch {}
                    try { el.dispatchEvent(new MouseEvent('mousedown', opts)); } catch {}
                    try { el.dispatchEvent(new MouseEvent('mouseup', opts)); } catch {}
                    try { el.click?.(); } catch {}
                    return true;
                }

                const telaPosProtocoloAberta = () => {
                    const href = location.href || '';
                    const texto = String(document.body?.innerText || '')
                        .replace(/\u00a0/g, ' ')
                        .replace(/\s+/g, ' ')
                        .toLowerCase()
                        .normalize('NFD')
                        .replace(/[\u0300-\u036f]/g, '');

                    return href.includes('resultadoProtocolacaoDistribuicao.seam') ||
                        (href.includes('/Processo/update.seam') &&
                            texto.includes('processo distribuido com o numero') &&
                            texto.includes('salvar comprovante'));
                };

                if (telaPosProtocoloAberta()) {
                    return JSON.stringify({
                        status: 'success',
                        message: 'Tela pós-protocolo já estava aberta.',
                        logs,
                        data: { ok: true, botaoClicado: false }
                    });
                }

                const btn =
                    document.querySelector('#formBotoesAcao\\:btnProtocolar') ||
                    document.querySelector('input[name="formBotoesAcao:btnProtocolar"]') ||
                    [...document.querySelectorAll('input[type="button"], button')].find(el =>
                        String(el.value || el.innerText || el.textContent || '').trim().toLowerCase() === 'protocolar');

                if (!btn) {
                    return JSON.stringify({
                        status: 'error',
                        message: 'Botão Protocolar não encontrado.',
                        logs,
                        data: { ok: false, botaoClicado: false }
                    });
                }

                setTimeout(() => {
                    try { clicarCompleto(btn); } catch(e) {}
                }, 50);
                return JSON.stringify({
                    status: 'success',
                    message: 'Botão Protocolar acionado.',
                    logs,
                    data: { ok: true, botaoClicado: true }
                });
            })();
            """);

        // The page text check inside the script replaces non-breaking spaces, collapses
        // whitespace, lowercases, and strips accents after NFD, so "Distribuído" matches
        // "distribuido".
        var script = ParseScriptResult(result);
        LogScriptMessages(script);

        // The status comparison ignores case; on failure the script's own message is returned, and
        // the click flag is false.
        if (!string.Equals(script.Status, "success", StringComparison.OrdinalIgnoreCase))
            return new ProtocolarCadastroPjeResult(false, GetResultMessage(script), false);

        // The flag is false when data is not an object or lacks botaoClicado. GetBoolean throws if
        // the property holds anything other than a JSON boolean.
        var botaoClicado = script.Data.ValueKind == JsonValueKind.Object
            && script.Data.TryGetProperty("botaoClicado", out var clicadoElement)
            && clicadoElement.GetBoolean();

        return new ProtocolarCadastroPjeResult(true, null, botaoClicado);
    }
}
