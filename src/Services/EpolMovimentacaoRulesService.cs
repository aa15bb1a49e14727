/*
 * Encodes the rules for moving a case between in-office states and remittance states. It defines
 * which movement types and remittance terms each state allows, what state to expect after an exit
 * or a re-entry, and the codes and templates tied to each label. Most checks compare states
 * through NormalizeSearch, which strips accents, case and punctuation, then match by substring.
 * ObterTiposMovimentacaoPermitidos, EstadoSuportado and the value lookups compare exact labels
 * instead. The class has no instance fields, only constants and static read-only data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using SolvaLio.Models;

namespace SolvaLio.Services;

public sealed class EpolMovimentacaoRulesService
{
    /// <summary>
    /// State labels as shown for a case. Exact comparisons need these strings after trimming, while
    /// substring checks only need their normalized form.
    /// </summary>
    public const string EstadoEmCartorio = "Em Cartório";
    public const string EstadoNovoPrazo = "Em Cartório - Novo Prazo";
    public const string EstadoCotaCumprir = "Em Cartório - Cota a Cumprir";
    public const string EstadoRemessaPedidoNovoPrazo = "Remessa - Pedido de Novo Prazo";
    public const string EstadoRemessaRelatado = "Remessa - Relatado";
    public const string EstadoRemessaApreciacao = "Remessa - Apreciação";
    public const string EstadoRemessaCorreicaoExterna = "Remessa - Correição Externa";
    public const string EstadoRemessaCotaCumprida = "Remessa - Cota Cumprida";

    /// <summary>
    /// Movement type labels. The switch lookups below match them exactly and case-sensitively.
    /// </summary>
    public const string TipoPedidoNovoPrazo = "PB - Remessa - Pedido de Novo Prazo";
    public const string TipoRelatado = "R - Remessa - Relatado";
    public const string TipoCorreicaoExterna = "C - Remessa - Correição Externa";
    public const string TipoApreciacao = "A - Remessa - Apreciação";
    public const string TipoCotaCumprida = "CC - Remessa - Cota Cumprida";
    public const string TipoEntradaNovoPrazo = "NIP - Em cartório - Novo Prazo";
    public const string TipoEntradaCotaCumprir = "BC - Em Cartório - Cota a Cumprir";

    public const string TermoRelatadoPreso = "Certidão Movimentação - Remessa Judiciário - Relatado (PRESO)";
    public const string TermoAtualizacaoControleExterno = "Certidão Movimentação - Remessa MP - Atualização Controle Externo";
    public const string TermoRelatadoCotaCumprida = "Certidão Movimentação - Remessa MP - Relatado/Cota cumprida";
    public const string TermoSolicitacaoPrazoPreso = "Certidão Movimentação - Remessa Judiciário - Solicitação de Prazo (PRESO)";
    public const string ServidorApreciacao = "CARLOS ALBERTO SOUZA NUNES";

    /// <summary>
    /// Types offered from plain or new-deadline in-office states. Cota Cumprida is not among them.
    /// </summary>
    private static readonly string[] DefaultTipos =
    [
        TipoPedidoNovoPrazo,
        TipoRelatado,
        TipoCorreicaoExterna,
        TipoApreciacao,
    ];

    /// <summary>
    /// Types offered while a quota is pending: Relatado is replaced by Cota Cumprida.
    /// </summary>
    private static readonly string[] CotaTipos =
    [
        TipoPedidoNovoPrazo,
        TipoCorreicaoExterna,
        TipoApreciacao,
        TipoCotaCumprida,
    ];

    private static readonly string[] Termos =
    [
        TermoRelatadoPreso,
        TermoAtualizacaoControleExterno,
        TermoRelatadoCotaCumprida,
        TermoSolicitacaoPrazoPreso,
    ];

    /// <summary>
    /// One template entry per remittance term, looked up case-insensitively by ResolverTemplate.
    /// TextoBuscaTemplate is a shorter search text, and TextoTemplateDesejado repeats the full
    /// label.
    /// </summary>
    private static readonly IReadOnlyList<CertidaoMovimentacaoTemplateConfig> TemplateConfigs =
    [
        new()
        {
            TermoRemessa = TermoRelatadoPreso,
            TextoBuscaTemplate = "relatado",
            TextoTemplateDesejado = "Certidão Movimentação - Remessa Judiciário - Relatado (PRESO)",
        },
        new()
        {
            TermoRemessa = TermoAtualizacaoControleExterno,
            TextoBuscaTemplate = "controle externo",
            TextoTemplateDesejado = "Certidão Movimentação - Remessa MP - Atualização Controle Externo",
        },
        new()
        {
            TermoRemessa = TermoRelatadoCotaCumprida,
            TextoBuscaTemplate = "relatado/cota",
            TextoTemplateDesejado = "Certidão Movimentação - Remessa MP - Relatado/Cota cumprida",
        },
        new()
        {
            TermoRemessa = TermoSolicitacaoPrazoPreso,
            TextoBuscaTemplate = "solicitação de prazo",
            TextoTemplateDesejado = "Certidão Movimentação - Remessa Judiciário - Solicitação de Prazo (PRESO)",
        },
    ];

    /// <summary>
    /// Entry-only states yield nothing first. The rest must equal a label exactly after trimming,
    /// so ' Em Cartório ' gets DefaultTipos while 'EM CARTORIO' gets an empty list.
    /// </summary>
    public IReadOnlyList<string> ObterTiposMovimentacaoPermitidos(string estadoCaso)
    {
        if (EstadoSomenteEntrada(estadoCaso))
            return [];

        return NormalizeEstado(estadoCaso) switch
        {
            EstadoCotaCumprir => CotaTipos,
            EstadoEmCartorio or EstadoNovoPrazo => DefaultTipos,
            _ => [],
        };
    }

    /// <summary>
    /// Every state that allows an exit gets the same four terms.
    /// </summary>
    public IReadOnlyList<string> ObterTermosRemessaPermitidos(string estadoCaso)
    {
        if (!EstadoSuportado(estadoCaso) || EstadoSomenteEntrada(estadoCaso))
            return [];

        return Termos;
    }

    /// <summary>
    /// In-office states must match exactly, while entry-only states are recognized by substring. A
    /// 'Remessa - Correição Externa' state is neither, so it is unsupported.
    /// </summary>
    public bool EstadoSuportado(string estadoCaso)
    {
        var normalized = NormalizeEstado(estadoCaso);
        return normalized is EstadoEmCartorio or EstadoNovoPrazo or EstadoCotaCumprir
            || EstadoSomenteEntrada(estadoCaso);
    }

    public bool EstadoPermiteSaida(string estadoCaso)
        => EstadoSuportado(estadoCaso) && !EstadoSomenteEntrada(estadoCaso);

    /// <summary>
    /// Matches by normalized substring, so 'em cartorio - cota a cumprir' counts as well.
    /// </summary>
    public bool EstadoExigeCotaCumpridaParaRelatado(string estadoCaso)
    {
        var normalized = NormalizeSearch(estadoCaso);
        return normalized.Contains("EM CARTORIO COTA A CUMPRIR", StringComparison.Ordinal);
    }

    public bool TipoExigeValidacaoAposEntrada(string tipoMovimentacao)
        => string.Equals(tipoMovimentacao, TipoPedidoNovoPrazo, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 'A - Remessa - Apreciação' normalizes to 'A REMESSA APRECIACAO'. The substring test also
    /// accepts the state label 'Remessa - Apreciação'.
    /// </summary>
    public static bool EhApreciacao(string? valor)
    {
        var normalized = NormalizeSearch(valor);
        var expected = NormalizeSearch(TipoApreciacao);
        return !string.IsNullOrWhiteSpace(normalized)
               && (normalized.Equals(expected, StringComparison.Ordinal)
                   || normalized.Contains("REMESSA APRECIACAO", StringComparison.Ordinal));
    }

    /// <summary>
    /// Accepts either a form value produced by ObterValorTipoMovimentacao or a label whose
    /// normalized text begins with one of the five remittance type prefixes. 'CC REMESSA' does not
    /// start with 'C REMESSA', so each prefix is checked on its own.
    /// </summary>
    public static bool TipoPermiteAtualizacaoTarefaPosRemessa(string? valor, string? rotulo)
    {
        var trimmed = valor?.Trim();
        if (trimmed is "0" or "1" or "2" or "3" or "CC")
            return true;

        var normalizedLabel = NormalizeSearch(rotulo);
        return normalizedLabel.StartsWith("PB REMESSA", StringComparison.Ordinal)
               || normalizedLabel.StartsWith("R REMESSA", StringComparison.Ordinal)
               || normalizedLabel.StartsWith("C REMESSA", StringComparison.Ordinal)
               || normalizedLabel.StartsWith("A REMESSA", StringComparison.Ordinal)
               || normalizedLabel.StartsWith("CC REMESSA", StringComparison.Ordinal);
    }

    /// <summary>
    /// Exact, case-sensitive match. The new-deadline request and any unknown label give null.
    /// </summary>
    public string? ObterEstadoEsperadoAposSaida(string tipoMovimentacao)
    {
        return tipoMovimentacao switch
        {
            TipoRelatado => EstadoRemessaRelatado,
            TipoCorreicaoExterna => EstadoRemessaCorreicaoExterna,
            TipoApreciacao => EstadoRemessaApreciacao,
            TipoCotaCumprida => EstadoRemessaCotaCumprida,
            _ => null,
        };
    }

    /// <summary>
    /// For example, 'Remessa - Relatado' maps to the cota entry type and so expects 'Em Cartório -
    /// Cota a Cumprir', while 'Em Cartório' expects the new-deadline state.
    /// </summary>
    public string? ObterEstadoEsperadoAposEntrada(string estadoAntesDaSaida)
    {
        return string.Equals(ObterTipoEntradaPorEstado(estadoAntesDaSaida), TipoEntradaCotaCumprir, StringComparison.OrdinalIgnoreCase)
            ? EstadoCotaCumprir
            : EstadoNovoPrazo;
    }

    /// <summary>
    /// The actual state must contain the expected one after normalization. Actual 'Em Cartório -
    /// Novo Prazo' satisfies expected 'Em Cartório', but not the reverse, and blank inputs never
    /// match.
    /// </summary>
    public bool EstadoCorrespondeAoEsperado(string estadoAtual, string estadoEsperado)
    {
        var normalizedActual = NormalizeSearch(estadoAtual);
        var normalizedExpected = NormalizeSearch(estadoEsperado);
        return !string.IsNullOrWhiteSpace(normalizedActual)
               && !string.IsNullOrWhiteSpace(normalizedExpected)
               && normalizedActual.Contains(normalizedExpected, StringComparison.Ordinal);
    }

    /// <summary>
    /// States from which only a re-entry can be recorded. The Correição Externa remittance is not
    /// listed.
    /// </summary>
    public bool EstadoSomenteEntrada(string estadoCaso)
    {
        var normalized = NormalizeSearch(estadoCaso);
        return normalized.Contains("REMESSA PEDIDO DE NOVO PRAZO", StringComparison.Ordinal)
               || normalized.Contains("REMESSA RELATADO", StringComparison.Ordinal)
               || normalized.Contains("REMESSA APRECIACAO", StringComparison.Ordinal)
               || normalized.Contains("REMESSA COTA CUMPRIDA", StringComparison.Ordinal);
    }

    /// <summary>
    /// Same as the entry-only list, minus the new-deadline request.
    /// </summary>
    public bool EstadoRemessaDefinitiva(string estadoCaso)
    {
        var normalized = NormalizeSearch(estadoCaso);
        return normalized.Contains("REMESSA RELATADO", StringComparison.Ordinal)
               || normalized.Contains("REMESSA APRECIACAO", StringComparison.Ordinal)
               || normalized.Contains("REMESSA COTA CUMPRIDA", StringComparison.Ordinal);
    }

    /// <summary>
    /// Both the type and the term must be allowed for the state, compared case-insensitively.
    /// </summary>
    public bool CombinacaoPermitida(string estadoCaso, string tipoMovimentacao, string termoRemessa)
    {
        return ObterTiposMovimentacaoPermitidos(estadoCaso)
                   .Contains(tipoMovimentacao, StringComparer.OrdinalIgnoreCase)
               && ObterTermosRemessaPermitidos(estadoCaso)
                   .Contains(termoRemessa, StringComparer.OrdinalIgnoreCase);
    }

    public CertidaoMovimentacaoTemplateConfig? ResolverTemplate(string termoRemessa)
    {
        return TemplateConfigs.FirstOrDefault(config =>
            string.Equals(config.TermoRemessa, termoRemessa, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps exact labels to the codes that TipoPermiteAtualizacaoTarefaPosRemessa accepts. The two
    /// entry types and unknown labels give null.
    /// </summary>
    public static string? ObterValorTipoMovimentacao(string tipoMovimentacao)
    {
        return tipoMovimentacao switch
        {
            TipoPedidoNovoPrazo => "0",
            TipoRelatado        => "1",
            TipoCorreicaoExterna=> "2",
            TipoApreciacao      => "3",
            TipoCotaCumprida    => "CC",
            _ => null,
        };
    }

    /// <summary>
    /// Exact, case-sensitive lookup. Unknown terms give null.
    /// </summary>
    public static string? ObterValorTermoRemessa(string termoRemessa)
    {
        return termoRemessa switch
        {
            TermoRelatadoPreso => "101",
            TermoAtualizacaoControleExterno => "1001",
            TermoRelatadoCotaCumprida => "1003",
            TermoSolicitacaoPrazoPreso => "1821",
            _ => null,
        };
    }

    /// <summary>
    /// The cota entry applies to an exact 'Em Cartório - Cota a Cumprir' (case-insensitive) or to
    /// Relatado and Cota Cumprida remittances. Everything else, null included, falls back to the
    /// new-deadline entry.
    /// </summary>
    public static string ObterTipoEntradaPorEstado(string? estadoCaso)
    {
        var normalized = NormalizeEstado(estadoCaso);
        var normalizedSearch = NormalizeSearch(estadoCaso);

        return string.Equals(normalized, EstadoCotaCumprir, StringComparison.OrdinalIgnoreCase) ||
               normalizedSearch.Contains("REMESSA RELATADO", StringComparison.Ordinal) ||
               normalizedSearch.Contains("REMESSA COTA CUMPRIDA", StringComparison.Ordinal)
            ? TipoEntradaCotaCumprir
            : TipoEntradaNovoPrazo;
    }

    private static string NormalizeEstado(string? estadoCaso)
        => string.IsNullOrWhiteSpace(estadoCaso) ? "" : estadoCaso.Trim();

    /// <summary>
    /// Decomposes to FormD and drops non-spacing marks, so 'Correição' becomes 'CORREICAO'. After
    /// upper-casing, each run of characters outside A–Z and 0–9 becomes one space. For example, 'Em
    /// Cartório - Cota a Cumprir' gives 'EM CARTORIO COTA A CUMPRIR'.
    /// </summary>
    private static string NormalizeSearch(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        var normalized = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);

        foreach (var ch in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(ch);
            }
        }

        return Regex.Replace(builder.ToString().ToUpperInvariant(), "[^A-Z0-9]+", " ")
            .Trim();
    }

    /// <summary>
    /// Returns a new list on each call, with the exit types first and then the two entry types.
    /// </summary>
    public static List<string> GetMovementTypes()
    {
        return [TipoPedidoNovoPrazo, TipoRelatado, TipoCorreicaoExterna, TipoApreciacao, TipoCotaCumprida, TipoEntradaNovoPrazo, TipoEntradaCotaCumprir];
    }

    /// <summary>
    /// Rules and their keywords are tried in list order, and the first keyword found as a substring
    /// of the normalized description wins. Keywords that are blank after normalization are skipped.
    /// Null or blank input, or no hit at all, returns two empty strings.
    /// </summary>
    public static (string texto, string tipo) ClassificarAcaoTarefa(string descricao, List<EpolTaskRule> rules)
    {
        if (string.IsNullOrWhiteSpace(descricao) || rules is null) return ("", "");
        string desc = NormalizeSearch(descricao);
        foreach (var rule in rules)
        {
            if (rule.PalavrasChave is not null)
            {
                foreach (var keyword in rule.PalavrasChave)
                {
                    string normalizedKeyword = NormalizeSearch(keyword);
                    if (!string.IsNullOrEmpty(normalizedKeyword) && desc.Contains(normalizedKeyword))
                    {
                        return (rule.TextoBotao, rule.TipoAcao);
                    }
                }
            }
        }
        return ("", "");
    }
}
