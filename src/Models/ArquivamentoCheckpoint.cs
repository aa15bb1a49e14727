/*
 * Defines the stage names used when archiving a case and a checkpoint that can be saved as JSON.
 * The checkpoint records the case identifiers, the stage reached, the PDF path, the last error and
 * the time of the last update. `Ordem` ranks the stages so that progress can be compared. A new
 * checkpoint starts at `Detectado`.
 */
using System;
using System.Text.Json.Serialization;

namespace SolvaLio.Models;

/// <summary>Etapas canônicas do arquivamento de PIJ.</summary>
public static class ArquivamentoEtapas
{
    public const string Detectado = "detectado";
    public const string PdfSalvo = "pdf_salvo";
    public const string EpolAtualizado = "epol_atualizado";
    public const string PjeRemetido = "pje_remetido";

    /// <summary>
    /// Matching is exact and case-sensitive. `Detectado`, null and any unknown text all rank 0. For
    /// example, `Ordem("epol_atualizado")` gives 2, which is higher than `Ordem("pdf_salvo")` at 1.
    /// </summary>
    public static int Ordem(string? etapa) => etapa switch
    {
        PdfSalvo => 1,
        EpolAtualizado => 2,
        PjeRemetido => 3,
        _ => 0
    };
}

/// <summary>Checkpoint persistido do arquivamento.</summary>
public sealed class ArquivamentoCheckpoint
{
    /// <summary>
    /// These attributes fix the JSON keys, so renaming a C# property does not break checkpoints
    /// that are already saved.
    /// </summary>
    [JsonPropertyName("documentoPjeId")]
    public string DocumentoPjeId { get; set; } = "";
    [JsonPropertyName("processo")]
    public string Processo { get; set; } = "";
    [JsonPropertyName("numeroEpol")]
    public string NumeroEpol { get; set; } = "";
    [JsonPropertyName("tipoCasoEpol")]
    public string TipoCasoEpol { get; set; } = "";
    [JsonPropertyName("etapa")]
    public string Etapa { get; set; } = ArquivamentoEtapas.Detectado;
    [JsonPropertyName("pdfPath")]
    public string PdfPath { get; set; } = "";
    [JsonPropertyName("erro")]
    public string Erro { get; set; } = "";
    [JsonPropertyName("atualizadoEm")]
    public DateTime AtualizadoEm { get; set; } = DateTime.Now;
    [JsonPropertyName("epolDispensado")]
    public bool EpolDispensado { get; set; }
}
