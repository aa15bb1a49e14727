/*
 * Runs one move of a PJe expediente into the box of the case's delegado, with one browser for ePol
 * and another for PJe. It takes the delegado from the context or reads it through ePol, maps the
 * name to a destination box, opens the subseção's box and moves the process. The run stops at the
 * first failed step with a result whose EtapaFalha names that step. Cancellation is checked
 * between steps and surfaces as OperationCanceledException rather than as a failed result.
 */
using System.Threading;
using SolvaLio.Models;

namespace SolvaLio.Services;

public sealed class AutomacaoEndToEndOrchestrator
{
    private readonly Logger _logger;
    private readonly EpolExtracaoDelegadoService _epolExtrator;
    private readonly PJeMovimentacaoDelegadoService _pjeMovimentador;
    private readonly PJeAutomationService _pjeAutomationService;

    public AutomacaoEndToEndOrchestrator(
        Logger logger,
        EpolExtracaoDelegadoService epolExtrator,
        PJeMovimentacaoDelegadoService pjeMovimentador,
        PJeAutomationService pjeAutomationService)
    {
        _logger = logger;
        _epolExtrator = epolExtrator;
        _pjeMovimentador = pjeMovimentador;
        _pjeAutomationService = pjeAutomationService;
    }

    /// <summary>
    /// Orquestração em ponte de fluxo:
    /// 1. Extrai o delegado do caso no ePol.
    /// 2. Mapeia o delegado à caixa correspondente no PJe.
    /// 3. Abre a caixa da subseção e move o expediente para a caixa do delegado.
    /// </summary>
    public async Task<IntegracaoMovimentacaoResultado> ExecutarFluxoMoverParaDelegadoAsync(
        IntegracaoMovimentacaoContexto contexto,
        IBrowserAutomationService epolBrowser,
        IBrowserAutomationService pjeBrowser,
        CancellationToken cancellationToken = default)
    {
        _logger.Info($"Iniciando Sincronização End-to-End para o PJe {contexto.NumeroProcessoPje} (ePol {contexto.NumeroCasoEpol}).");

        // Checked before any browser work, so a cancelled run touches neither browser.
        cancellationToken.ThrowIfCancellationRequested();

        // 1. Extrair o delegado do ePol
        var delegado = contexto.DelegadoEpol?.Trim() ?? "";
        // A delegado already present in the context is trimmed and reused, which skips the ePol
        // read; a blank one triggers extraction through epolBrowser.
        if (string.IsNullOrWhiteSpace(delegado))
        {
            delegado = await _epolExtrator.ExtrairDelegadoDoCasoAsync(epolBrowser);
        }
        else
        {
            _logger.Info("Reutilizando delegado capturado antes das alterações no ePol: " + delegado);
        }
        // Extraction can also come back blank, which ends the run at ExtracaoDelegado before PJe
        // is touched.
        if (string.IsNullOrWhiteSpace(delegado))
        {
            return new IntegracaoMovimentacaoResultado
            {
                Sucesso = false,
                EtapaFalha = "ExtracaoDelegado",
                MotivoErro = "Não foi possível extrair o nome do delegado do cabeçalho do ePol."
            };
        }

        // 2. Mapear delegado para a caixa correspondente no PJe
        var caixaDestino = _pjeMovimentador.MapearCaixaDoDelegado(delegado);
        // A blank mapping means the name has no box, so nothing in PJe is opened.
        if (string.IsNullOrWhiteSpace(caixaDestino))
        {
            return new IntegracaoMovimentacaoResultado
            {
                Sucesso = false,
                DelegadoIdentificado = delegado,
                EtapaFalha = "MapeamentoCaixa",
                MotivoErro = $"Delegado '{delegado}' não mapeado para nenhuma caixa."
            };
        }

        cancellationToken.ThrowIfCancellationRequested();

        // 3. Abrir a caixa do PJe correspondente à subseção
        if (!await _pjeMovimentador.AbrirCaixaAsync(pjeBrowser, contexto.Subsecao, cancellationToken))
        {
            return new IntegracaoMovimentacaoResultado
            {
                Sucesso = false,
                DelegadoIdentificado = delegado,
                CaixaDestinoPje = caixaDestino,
                EtapaFalha = "NavegacaoPJe",
                MotivoErro = "Falha ao abrir a caixa correspondente da subseção '" + contexto.Subsecao + "' no PJe."
            };
        }
        cancellationToken.ThrowIfCancellationRequested();

        // 4. Executar a movimentação do processo para a caixa alvo
        var resultadoMovimentacao = await _pjeMovimentador.MoverExpedienteParaCaixaAsync(pjeBrowser, contexto.NumeroProcessoPje, caixaDestino, contexto.DryRun, cancellationToken);
        // Retried only when the move failed before its final click, at the localizar_processo or
        // botão mover step. Any other failure, or any result with BotaoFinalClicado set, is
        // returned as it is, so a move that reached the final click is never repeated.
        if (!resultadoMovimentacao.Sucesso && !resultadoMovimentacao.BotaoFinalClicado &&
            (string.Equals(resultadoMovimentacao.EtapaFalha, "localizar_processo", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(resultadoMovimentacao.EtapaFalha, "botão mover", StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Warning($"PJe: estado da caixa ficou obsoleto na etapa '{resultadoMovimentacao.EtapaFalha}'. A caixa será reaberta e a seleção refeita uma única vez.");
            // If the reopen fails, the first move result is returned. Otherwise the second
            // attempt's result replaces it, and no further retry follows.
            _pjeMovimentador.InvalidarCaixaAtual();
            if (await _pjeMovimentador.AbrirCaixaAsync(pjeBrowser, contexto.Subsecao, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                resultadoMovimentacao = await _pjeMovimentador.MoverExpedienteParaCaixaAsync(pjeBrowser, contexto.NumeroProcessoPje, caixaDestino, contexto.DryRun, cancellationToken);
            }
        }

        // The delegado is attached to every move result, whether successful, failed or from a
        // DryRun.
        resultadoMovimentacao.DelegadoIdentificado = delegado;
        return resultadoMovimentacao;
    }
}
