using SolvaLio.Services;

namespace SolvaLio.Models;

/// <summary>
/// Every string defaults to empty rather than null; an empty value means not informed.
/// </summary>
public sealed class SyncManifestacaoEpolRequest
{
    public string Processo { get; set; } = "";
    public string Ipl { get; set; } = "";
    public string TipoCasoEpol { get; set; } = "";
    /// <summary>
    /// Kept as text, not a number, so the caller must parse it and handle empty or non-numeric
    /// values.
    /// </summary>
    public string Dias { get; set; } = "";
    public string UrlDocumento { get; set; } = "";
    /// <summary>
    /// Vara/subseção do caso no EPOL (ex.: &quot;1ª SUBSEÇÃO JUDICIÁRIA FEDERAL&quot;, &quot;2ª SUBSEÇÃO JUDICIÁRIA FEDERAL&quot;).
    /// Usada pra distinguir BNMPs com IPL/processo idênticos em varas diferentes.
    /// </summary>
    public string Subsecao { get; set; } = "";
    /// <summary>
    /// "resolver_prazo" (padrão): o alvo é resolvido a partir dos dados do documento (acima).
    /// "pin": os campos acima já são o alvo exato e a execução segue direto.
    /// </summary>
    public string Acao { get; set; } = "resolver_prazo";

    /// <summary>
    /// Id do documento no PJE, para identificar o documento correto de forma estrita.
    /// Vazio quando não informado.
    /// </summary>
    public string DocumentoPjeId { get; set; } = "";

    /// <summary>
    /// <b>Diagnóstico</b> — descrição literal do evento do PJe que motivou esta automação
    /// (ex.: "Juntada - Documento - Manifestação Externa (antiga Petição)").
    /// Vazio quando o caso não veio de um evento roteado. Só serve para conferência/log.
    /// </summary>
    public string MotivoClassificacao { get; set; } = "";

    /// <summary>
    /// Tipo do evento gatilho de origem do pipeline; vazio em execuções manuais/diagnóstico.
    /// </summary>
    public string EventoGatilho { get; set; } = "";

    /// <summary>
    /// Título do documento que ancorou a leitura contextual do caso; vazio em execuções manuais.
    /// </summary>
    public string DocumentoAncoraTitulo { get; set; } = "";

    /// <summary>
    /// Estado contextual da manifestação no EPOL (ex.: "agendamento"/"rascunho") — só registrado,
    /// para auditoria; vazio quando nao foi lido.
    /// </summary>
    public string EstadoEpolContexto { get; set; } = "";

    /// <summary>Decisão contextual executada/sugerida. Opcional.</summary>
    public string DecisaoContextual { get; set; } = "";

    /// <summary>Justificativa da decisão. Opcional.</summary>
    public string JustificativaContextual { get; set; } = "";

    /// <summary>Veredicto de consistência PJE↔EPOL ("consistente"/"duvida"/"divergencia"). Opcional.</summary>
    public string ConsistenciaPjeEpol { get; set; } = "";
}
