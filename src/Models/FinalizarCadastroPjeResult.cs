/*
 * Two immutable records report the outcome of a multi-step operation: a boolean flag for each
 * step, optional step and error text, and a list of log lines. FinalizarCadastroPjeResult can nest
 * a PjeTermoRemessaResult and always carries a PjeProtocoloResult.
 */
using System.Collections.Generic;

namespace SolvaLio.Models;

/// <summary>
/// Every parameter after Mensagem has a default (empty string, false or null), so a caller can
/// build a result from only Ok, PendenteMapeamento and Mensagem.
/// </summary>
public sealed record PjeTermoRemessaResult(
    bool Ok,
    bool PendenteMapeamento,
    string Mensagem,
    string TipoDocumento = "",
    string Descricao = "",
    bool EditorTextoSelecionado = false,
    bool TextoPreenchido = false,
    bool BotaoLapisClicado = false,
    string? Etapa = null,
    string? Erro = null,
    IReadOnlyList<string>? Log = null);

/// <summary>
/// The first seven values, including Log, have no default and must be passed. TarefaEpolAtualizada
/// is a nullable bool, so null stays distinct from false.
/// </summary>
public sealed record FinalizarCadastroPjeResult(
    bool Ok,
    bool DadosExtraidosPje,
    bool TelaProtocoloFechada,
    bool EpolAtualizado,
    bool TermoRemessaPjeGerado,
    PjeProtocoloResult DadosPJe,
    IReadOnlyList<string> Log,
    string? Erro = null,
    PjeTermoRemessaResult? TermoRemessaPje = null,
    bool ComprovanteSalvo = false,
    string? CaminhoComprovante = null,
    bool ComprovanteDisponibilizadoEpol = false,
    string? EtapaErro = null,
    bool MovimentacaoEpolExecutada = false,
    string? MovimentacaoEpolResultado = null,
    bool SucessoParcial = false,
    bool? TarefaEpolAtualizada = null,
    string? TarefaEpolResultado = null);
