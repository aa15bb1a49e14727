/*
 * Request and result shapes exchanged as JSON for several EPOL operations: the highest folha, the
 * last piece, the starting folha for a prazo, downloading pieces over a folha interval, and
 * RenovarPrazo. Each result pairs an Ok flag with a nullable Erro, and every result except
 * RenovarPrazoResultado also carries a Log list that starts empty. The download result nests an
 * interval and a list of selected pieces, each with its line id, folha and line text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolvaLio.Models;

public sealed class EpolMaiorFolhaResultado
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    /// <summary>
    /// Defaults to 0 when not set, as do PaginasVarridas and UltimaPecaFolha, so a payload that
    /// omits these keys reads as 0.
    /// </summary>
    [JsonPropertyName("maiorFolha")] public int MaiorFolha { get; set; }
    /// <summary>
    /// Starts empty, like every list in these types, so a payload without the key still yields an
    /// empty list; only an explicit JSON null makes it null.
    /// </summary>
    [JsonPropertyName("folhasEncontradas")] public List<int> FolhasEncontradas { get; set; } = new();
    [JsonPropertyName("linhasDetectadas")] public List<string> LinhasDetectadas { get; set; } = new();
    [JsonPropertyName("paginasVarridas")] public int PaginasVarridas { get; set; }
    [JsonPropertyName("ultimaPecaFolha")] public int UltimaPecaFolha { get; set; }
    [JsonPropertyName("ultimaPecaNome")] public string? UltimaPecaNome { get; set; }
    /// <summary>
    /// Uses the same JSON key as the flag in EpolUltimaPecaResultado, so both types read that key
    /// from a payload in the same way.
    /// </summary>
    [JsonPropertyName("ultimaPecaEhCertidaoMovimentacao")] public bool UltimaPecaEhCertidaoMovimentacao { get; set; }
    [JsonPropertyName("erro")] public string? Erro { get; set; }
    [JsonPropertyName("log")] public List<string> Log { get; set; } = new();
}

public sealed class EpolUltimaPecaResultado
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("ultimaPecaEhCertidaoMovimentacao")] public bool UltimaPecaEhCertidaoMovimentacao { get; set; }
    [JsonPropertyName("ultimaPecaResumo")] public string? UltimaPecaResumo { get; set; }
    [JsonPropertyName("motivo")] public string? Motivo { get; set; }
    [JsonPropertyName("erro")] public string? Erro { get; set; }
    [JsonPropertyName("log")] public List<string> Log { get; set; } = new();
}

public sealed class EpolPecaSelecionadaDownload
{
    [JsonPropertyName("idLinha")] public string? IdLinha { get; set; }
    [JsonPropertyName("folha")] public int Folha { get; set; }
    [JsonPropertyName("textoLinha")] public string? TextoLinha { get; set; }
}

public sealed class EpolFolhaInicialPrazoResultado
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("folhaInicial")] public int FolhaInicial { get; set; }
    /// <summary>
    /// FolhaReferencia is a separate int from FolhaInicial; both read as 0 when the payload omits
    /// them.
    /// </summary>
    [JsonPropertyName("folhaReferencia")] public int FolhaReferencia { get; set; }
    [JsonPropertyName("criterio")] public string? Criterio { get; set; }
    [JsonPropertyName("tipoPeca")] public string? TipoPeca { get; set; }
    [JsonPropertyName("nomePeca")] public string? NomePeca { get; set; }
    [JsonPropertyName("linhasDetectadas")] public List<string> LinhasDetectadas { get; set; } = new();
    [JsonPropertyName("erro")] public string? Erro { get; set; }
    [JsonPropertyName("log")] public List<string> Log { get; set; } = new();
}

public sealed class EpolDownloadIntervalo
{
    [JsonPropertyName("folhaInicial")] public int FolhaInicial { get; set; }
    [JsonPropertyName("folhaFinal")] public int FolhaFinal { get; set; }
}

public sealed class EpolDownloadPecasResultado
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("downloadExecutado")] public bool DownloadExecutado { get; set; }
    [JsonPropertyName("arquivoUnico")] public bool ArquivoUnico { get; set; }
    /// <summary>
    /// Stored apart from Selecionadas; nothing here keeps it equal to Selecionadas.Count.
    /// </summary>
    [JsonPropertyName("totalSelecionado")] public int TotalSelecionado { get; set; }
    /// <summary>
    /// Starts as a new interval, so Intervalo.FolhaInicial and FolhaFinal read as 0 instead of
    /// failing on null when no interval was sent.
    /// </summary>
    [JsonPropertyName("intervalo")] public EpolDownloadIntervalo Intervalo { get; set; } = new();
    [JsonPropertyName("selecionadas")] public List<EpolPecaSelecionadaDownload> Selecionadas { get; set; } = new();
    [JsonPropertyName("erro")] public string? Erro { get; set; }
    [JsonPropertyName("log")] public List<string> Log { get; set; } = new();
}

public sealed class RenovarPrazoRequest
{
    [JsonPropertyName("caseId")] public string? CaseId { get; set; }
    [JsonPropertyName("numeroEpol")] public string? NumeroEpol { get; set; }
    /// <summary>
    /// Defaults to 30 days, and Confirmar to true, when the caller or the payload leaves them out.
    /// </summary>
    [JsonPropertyName("quantidadeDias")] public int QuantidadeDias { get; set; } = 30;
    /// <summary>
    /// Held as a string rather than a DateTime, so no date format is parsed or checked when the
    /// JSON is read.
    /// </summary>
    [JsonPropertyName("dataAPartir")] public string? DataAPartir { get; set; }
    [JsonPropertyName("confirmar")] public bool Confirmar { get; set; } = true;
}

public sealed class RenovarPrazoResultado
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("confirmado")] public bool Confirmado { get; set; }
    [JsonPropertyName("etapa")] public string? Etapa { get; set; }
    [JsonPropertyName("erro")] public string? Erro { get; set; }
    [JsonPropertyName("dataOk")] public bool DataOk { get; set; }
    [JsonPropertyName("valorDataAtual")] public string? ValorDataAtual { get; set; }
    [JsonPropertyName("caseId")] public string? CaseId { get; set; }
    [JsonPropertyName("numeroEpol")] public string? NumeroEpol { get; set; }
    [JsonPropertyName("dataAPartir")] public string? DataAPartir { get; set; }
    /// <summary>
    /// Unlike the request's QuantidadeDias, this one has no default and reads as 0 until set.
    /// </summary>
    [JsonPropertyName("quantidadeDias")] public int QuantidadeDias { get; set; }
}
