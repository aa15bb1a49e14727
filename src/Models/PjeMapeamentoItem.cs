/*
 * Holds one panel entry in a form that round-trips through JSON: each stored property maps to one
 * camelCase name. The [JsonIgnore] members are computed on every read and never written. Those
 * members use two regexes, created once, to pull canonical numbers out of free text. They also
 * trim the jurisdiction to a city name and turn the string codes in TipoPendencia,
 * DecisaoContextual and ConfiancaCota into flags.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SolvaLio.Models;

/// <summary>
/// One expediente of the PJe panel as the mapping found it; stored by PjeMapeamentoStore and returned by the
/// in-page mapping script with the same camelCase names.
/// </summary>
public sealed class PjeMapeamentoItem
{
    [JsonPropertyName("processo")]
    public string? Processo { get; set; }

    [JsonPropertyName("processoCompleto")]
    public string? ProcessoCompleto { get; set; }

    [JsonPropertyName("jurisdicao")]
    public string? Jurisdicao { get; set; }

    [JsonPropertyName("pasta")]
    public string? Pasta { get; set; }

    [JsonPropertyName("item")]
    public string? Item { get; set; }

    [JsonPropertyName("classe")]
    public string? Classe { get; set; }

    [JsonPropertyName("vara")]
    public string? Vara { get; set; }

    [JsonPropertyName("aposX")]
    public string? AposX { get; set; }

    [JsonPropertyName("temPecaDilatacaoPrazo")]
    public string? TemPecaDilatacaoPrazo { get; set; }

    [JsonPropertyName("dataPeca")]
    public string? DataPeca { get; set; }

    [JsonPropertyName("tituloPeca")]
    public string? TituloPeca { get; set; }

    /// <summary>
    /// Nullable so that an absent or null JSON value stays null rather than becoming 0 days.
    /// </summary>
    [JsonPropertyName("prazoManifestacaoDias")]
    public int? PrazoManifestacaoDias { get; set; }

    [JsonPropertyName("tipoPendencia")]
    public string? TipoPendencia { get; set; }

    [JsonPropertyName("documentoPjeId")]
    public string? DocumentoPjeId { get; set; }

    [JsonPropertyName("documentoPjeUrl")]
    public string? DocumentoPjeUrl { get; set; }

    [JsonPropertyName("prazoCotaDias")]
    public int? PrazoCotaDias { get; set; }

    [JsonPropertyName("confiancaCota")]
    public string? ConfiancaCota { get; set; }

    [JsonPropertyName("motivoClassificacaoCota")]
    public string? MotivoClassificacaoCota { get; set; }

    [JsonPropertyName("etapaCota")]
    public string? EtapaCota { get; set; }

    [JsonPropertyName("erroCota")]
    public string? ErroCota { get; set; }

    [JsonPropertyName("etapaArquivamento")]
    public string? EtapaArquivamento { get; set; }

    [JsonPropertyName("erroArquivamento")]
    public string? ErroArquivamento { get; set; }

    [JsonPropertyName("eventoGatilho")]
    public string? EventoGatilho { get; set; }

    [JsonPropertyName("documentoAncoraId")]
    public string? DocumentoAncoraId { get; set; }

    [JsonPropertyName("documentoAncoraTitulo")]
    public string? DocumentoAncoraTitulo { get; set; }

    [JsonPropertyName("documentoAncoraTipo")]
    public string? DocumentoAncoraTipo { get; set; }

    [JsonPropertyName("estadoEpolContexto")]
    public string? EstadoEpolContexto { get; set; }

    [JsonPropertyName("checkpointContexto")]
    public string? CheckpointContexto { get; set; }

    [JsonPropertyName("historicoContexto")]
    public string? HistoricoContexto { get; set; }

    [JsonPropertyName("decisaoContextual")]
    public string? DecisaoContextual { get; set; }

    [JsonPropertyName("justificativaContextual")]
    public string? JustificativaContextual { get; set; }

    [JsonPropertyName("consistenciaPjeEpol")]
    public string? ConsistenciaPjeEpol { get; set; }

    /// <summary>
    /// Non-nullable flags such as this one deserialize to false when the JSON omits them.
    /// </summary>
    [JsonPropertyName("contextoConclusivo")]
    public bool ContextoConclusivo { get; set; }

    [JsonPropertyName("verificacaoManifestacaoVersao")]
    public string? VerificacaoManifestacaoVersao { get; set; }

    [JsonPropertyName("dataUltimoMovimento")]
    public string? DataUltimoMovimento { get; set; }

    [JsonPropertyName("ultimoMovimento")]
    public string? UltimoMovimento { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("destinatarioManifestacao")]
    public string? DestinatarioManifestacao { get; set; }

    [JsonPropertyName("remessaExecutada")]
    public bool RemessaExecutada { get; set; }

    [JsonPropertyName("statusEpol")]
    public string? StatusEpol { get; set; }

    [JsonPropertyName("emAndamentoEpol")]
    public bool EmAndamentoEpol { get; set; }

    [JsonPropertyName("epolUrl")]
    public string? EpolUrl { get; set; }

    /// <summary>
    /// Non-nullable, so a missing value deserializes to DateTime.MinValue rather than null.
    /// </summary>
    [JsonPropertyName("ultimaVerificacao")]
    public DateTime UltimaVerificacao { get; set; }

    [JsonPropertyName("serverDeleted")]
    public bool ServerDeleted { get; set; }

    /// <summary>
    /// Whitespace-only AposX counts as absent; otherwise the whole trimmed text is returned, unlike
    /// NumeroEpolExibicao, which keeps only the number.
    /// </summary>
    [JsonIgnore]
    public string? EpolReferencia => string.IsNullOrWhiteSpace(AposX) ? null : AposX.Trim();

    /// <summary>
    /// Processo is tried first and ProcessoCompleto only when Processo holds no number; e.g. "Proc.
    /// 1234567-89.1234.5.67.8901 (PJe)" yields just "1234567-89.1234.5.67.8901".
    /// </summary>
    [JsonIgnore]
    public string? ProcessoNumero => MatchOrNull(ProcessoRegex, Processo) ?? MatchOrNull(ProcessoRegex, ProcessoCompleto);

    /// <summary>
    /// Takes the first "20", two digits, a dot and 4 to 8 digits; e.g. "IPL 2077.1234567-X" gives
    /// "2077.1234567", and text with no such part gives null.
    /// </summary>
    [JsonIgnore]
    public string? NumeroEpolExibicao => MatchOrNull(EpolRegex, AposX);

    /// <summary>
    /// City of the jurisdiction node ("Subseção Judiciária de Limeira" shows "Limeira"); the whole node
    /// text when it has no such prefix, and a placeholder when it is empty.
    /// </summary>
    [JsonIgnore]
    public string SubsecaoExibicao
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Jurisdicao)) return "sem subseção";
            // Accepts unaccented spellings and the connectors de/do/da in any case, and is not
            // anchored at the start, so "1a SUBSECAO JUDICIARIA DA Capital" gives "Capital".
            var match = Regex.Match(Jurisdicao, @"Subse[çc][ãa]o\s+Judici[áa]ria\s+d[eoa]\s+(.+)$", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : Jurisdicao.Trim();
        }
    }

    /// <summary>
    /// Either field alone is enough, so an item can be an archiving case while TipoPendencia holds
    /// another code.
    /// </summary>
    [JsonIgnore]
    public bool EhArquivamento => TipoPendencia == "ARQUIVAMENTO" || DecisaoContextual == "ARQUIVAMENTO_DETERMINADO";

    [JsonIgnore]
    public bool EhCotaMinisterial => TipoPendencia == "COTA_MINISTERIAL";

    /// <summary>
    /// Always a subset of EhCotaMinisterial; other confidence values leave it false.
    /// </summary>
    [JsonIgnore]
    public bool EhCotaMinisterialAmbigua => EhCotaMinisterial && ConfiancaCota == "AMBIGUA";

    [JsonIgnore]
    public bool EhRevisaoContextual => DecisaoContextual == "REVISAO" || TipoPendencia == "CONTEXTO_PROCESSUAL_REVISAO";

    /// <summary>
    /// Unanchored, so the number is found inside longer text; the dotted CNJ layout must match
    /// exactly, with no optional separators.
    /// </summary>
    private static readonly Regex ProcessoRegex = new(@"\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}");
    private static readonly Regex EpolRegex = new(@"20\d{2}\.\d{4,8}");

    private static string? MatchOrNull(Regex regex, string? text)
    {
        // Null or empty text skips the regex; Match.Empty has Success false, so the result is
        // null.
        var match = string.IsNullOrEmpty(text) ? Match.Empty : regex.Match(text);
        return match.Success ? match.Value : null;
    }
}
