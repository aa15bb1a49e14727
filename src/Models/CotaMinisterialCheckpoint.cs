/*
 * Checkpoint state for a resumable automation: named stage strings, a numeric rank for each, and a
 * per-document record serialized under camelCase JSON names.
 */
using System;
using System.Text.Json;
using SolvaLio.Services;
using System.Text.Json.Serialization;

namespace SolvaLio.Models;

/// <summary>Etapas resumíveis da automação &quot;Juntado Cota Ministerial&quot;.</summary>
public static class CotaMinisterialEtapas
{
    public const string Detectada = "detectada";
    public const string PdfSalvo = "pdf_salvo";
    public const string UploadConcluido = "upload_concluido";
    public const string EntradaConcluida = "entrada_concluida";
    public const string PjeMovido = "pje_movido";

    /// <summary>
    /// Ranks PdfSalvo as 1 up to PjeMovido as 4; Detectada, a null, and any unknown or misspelled
    /// string all fall to 0, so an unrecognized stage ranks the same as the first one.
    /// </summary>
    public static int Ordem(string etapa) => etapa switch
    {
        PdfSalvo => 1,
        UploadConcluido => 2,
        EntradaConcluida => 3,
        PjeMovido => 4,
        _ => 0,
    };
}

public sealed class CotaMinisterialCheckpoint
{
    [JsonPropertyName("documentoPjeId")]
    public string DocumentoPjeId { get; set; } = "";

    [JsonPropertyName("processo")]
    public string Processo { get; set; } = "";

    [JsonPropertyName("numeroEpol")]
    public string NumeroEpol { get; set; } = "";

    [JsonPropertyName("prazoDias")]
    public int PrazoDias { get; set; } = 90;

    [JsonPropertyName("etapa")]
    public string Etapa { get; set; } = CotaMinisterialEtapas.Detectada;

    [JsonPropertyName("pdfPath")]
    public string PdfPath { get; set; } = "";

    [JsonPropertyName("erro")]
    public string Erro { get; set; } = "";

    [JsonPropertyName("atualizadoEm")]
    public DateTime AtualizadoEm { get; set; } = DateTime.Now;
}
