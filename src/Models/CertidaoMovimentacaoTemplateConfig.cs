/*
 * Plain data types for a certidão de movimentação operation: a config holding three template
 * strings, a request that carries those same three strings plus case identification and two
 * behavior flags, and a result reporting outcome flags, identifiers and a log. The request and
 * result map to camelCase JSON keys through JsonPropertyName, while the config has no attributes.
 */
using System.Collections.Generic;
using SolvaLio.Services;
using System.Text.Json.Serialization;

namespace SolvaLio.Models;

/// <summary>
/// With no JSON attributes, System.Text.Json reads and writes these properties under their C#
/// names, so a config payload uses PascalCase keys where the request uses camelCase ones for the
/// same three values.
/// </summary>
public sealed class CertidaoMovimentacaoTemplateConfig
{
    public string TermoRemessa { get; set; } = "";
    public string TextoBuscaTemplate { get; set; } = "";
    public string TextoTemplateDesejado { get; set; } = "";
}

public sealed class DisponibilizarCertidaoMovimentacaoRequest
{
    /// <summary>
    /// CaseId, NumeroEpol, EstadoCaso, Vencimento and LinkCompleto are nullable, while the template
    /// strings default to empty, so a payload that omits them yields null here but "" for the
    /// templates.
    /// </summary>
    [JsonPropertyName("caseId")]
    public string? CaseId { get; set; }
    [JsonPropertyName("numeroEpol")]
    public string? NumeroEpol { get; set; }
    [JsonPropertyName("estadoCaso")]
    public string? EstadoCaso { get; set; }
    [JsonPropertyName("tipoMovimentacao")]
    public string TipoMovimentacao { get; set; } = "";
    [JsonPropertyName("vencimento")]
    public string? Vencimento { get; set; }
    [JsonPropertyName("termoRemessa")]
    public string TermoRemessa { get; set; } = "";
    [JsonPropertyName("textoBuscaTemplate")]
    public string TextoBuscaTemplate { get; set; } = "";
    [JsonPropertyName("textoTemplateDesejado")]
    public string TextoTemplateDesejado { get; set; } = "";
    [JsonPropertyName("executarDisponibilizacao")]
    public bool ExecutarDisponibilizacao { get; set; } = true;
    [JsonPropertyName("voltarParaCasoAoFinal")]
    public bool VoltarParaCasoAoFinal { get; set; } = true;
    [JsonPropertyName("linkCompleto")]
    public string? LinkCompleto { get; set; }
}

public sealed class DisponibilizarCertidaoMovimentacaoResultado
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
    [JsonPropertyName("disponibilizado")]
    public bool Disponibilizado { get; set; }
    [JsonPropertyName("encontrada")]
    public bool Encontrada { get; set; }
    [JsonPropertyName("buscaCompleta")]
    public bool BuscaCompleta { get; set; }
    [JsonPropertyName("jaDisponibilizada")]
    public bool JaDisponibilizada { get; set; }
    [JsonPropertyName("saidaRegistrada")]
    public bool SaidaRegistrada { get; set; }
    [JsonPropertyName("entradaRegistrada")]
    public bool EntradaRegistrada { get; set; }
    [JsonPropertyName("mensagem")]
    public string? Mensagem { get; set; }
    [JsonPropertyName("erro")]
    public string? Erro { get; set; }
    [JsonPropertyName("etapa")]
    public string? Etapa { get; set; }
    [JsonPropertyName("casoId")]
    public string? CasoId { get; set; }
    [JsonPropertyName("numeroEpol")]
    public string? NumeroEpol { get; set; }
    [JsonPropertyName("vencimento")]
    public string? Vencimento { get; set; }
    [JsonPropertyName("tipoMovimentacao")]
    public string? TipoMovimentacao { get; set; }
    [JsonPropertyName("termoRemessa")]
    public string? TermoRemessa { get; set; }
    [JsonPropertyName("urlRetorno")]
    public string? UrlRetorno { get; set; }
    [JsonPropertyName("log")]
    public List<string> Log { get; set; } = new();
}
