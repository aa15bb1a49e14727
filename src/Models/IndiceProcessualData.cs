/*
 * Defines the data models that carry case and process records through JSON serialization with
 * System.Text.Json: expired ePol cases, process index entries and their load results, the input
 * and outcome of a movement integration, operation history entries, and PJe mapping results.
 * Computed display and flag properties sit beside the stored fields; most are marked JsonIgnore so
 * that only the raw fields are written. Dates stay as "dd/MM/yyyy" strings and are parsed on
 * demand, with DateTime.MaxValue returned for blank or invalid text.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using System.Windows;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Automation;
using System.Windows.Threading;

namespace SolvaLio.Models
{
    /// <summary>
    /// One ePol case read from JSON with camelCase keys, plus computed flags used to decide how it
    /// is handled.
    /// </summary>
    public sealed class EpolVencidoItem
    {
        [JsonPropertyName("tipo")]          public string? Tipo { get; set; }
        [JsonPropertyName("numeroEpol")]    public string? NumeroEpol { get; set; }
        [JsonPropertyName("estadoCaso")]    public string? EstadoCaso { get; set; }
        [JsonPropertyName("vencimento")]    public string? Vencimento { get; set; }
        [JsonPropertyName("linkCompleto")]  public string? LinkCompleto { get; set; }
        [JsonPropertyName("caseId")]        public string? CaseId { get; set; }
        [JsonPropertyName("resultado")]     public string? Resultado { get; set; }
        [JsonIgnore]
        public DateTime VencimentoData
        {
            get
            {
                // An empty or unparsable due date returns DateTime.MaxValue, so these items sort
                // after every real date in an ascending sort.
                if (string.IsNullOrWhiteSpace(Vencimento)) return DateTime.MaxValue;
                // The text is not trimmed and the provider is null, so the current culture
                // applies: the "/" in the pattern matches that culture's date separator, and a
                // leading or trailing space makes the exact match fail and yield MaxValue.
                return DateTime.TryParseExact(
                    Vencimento, "dd/MM/yyyy", null,
                    System.Globalization.DateTimeStyles.None, out var d)
                    ? d : DateTime.MaxValue;
            }
        }

        [JsonIgnore]
        public bool UsaRenovacaoUnificada
        {
            get
            {
                // Null Tipo gives null here, which matches none of the four codes, so the result
                // is false; trimming and upper-casing make " re" count the same as "RE".
                var tipo = Tipo?.Trim().ToUpperInvariant();
                return tipo == "RE" || tipo == "MP" || tipo == "NCV" || tipo == "CP";
            }
        }

        [JsonPropertyName("renovacaoConcluida")]
        public bool RenovacaoConcluida { get; set; }

        [JsonPropertyName("certidaoMovimentacaoDisponibilizada")]
        public bool CertidaoMovimentacaoDisponibilizada { get; set; }

        /// <summary>
        /// The type is trimmed and compared ordinally without case, so "ipl " and "IPL" are both
        /// true.
        /// </summary>
        [JsonIgnore]
        public bool IsIPL => string.Equals(Tipo?.Trim(), "IPL", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A runtime-only state flag: JsonIgnore keeps it out of saved JSON, so it is false again
        /// after every load.
        /// </summary>
        [JsonIgnore]
        public bool CertidaoMovimentacaoEmAndamento { get; set; }

        [JsonPropertyName("numeroProcesso")] public string? NumeroProcesso { get; set; }
        /// <summary>
        /// True only when NumeroProcesso has a non-whitespace character.
        /// </summary>
        [JsonIgnore] public bool TemProcesso => !string.IsNullOrWhiteSpace(NumeroProcesso);

        [JsonPropertyName("tarefa")]          public string? Tarefa         { get; set; }
        [JsonPropertyName("descricaoTarefa")] public string? DescricaoTarefa { get; set; }
        [JsonPropertyName("unidade")]         public string? Unidade        { get; set; }
        [JsonPropertyName("delegado")]        public string? Delegado       { get; set; }
        [JsonPropertyName("servidor")]        public string? Servidor       { get; set; }
        [JsonPropertyName("tipoAcaoTarefa")]  public string? TipoAcaoTarefa { get; set; }
        [JsonPropertyName("textoBotaoTarefa")] public string? TextoBotaoTarefa { get; set; }
        [JsonPropertyName("isTarefaPendente")] public bool IsTarefaPendente { get; set; }
    }

    public sealed class IndiceProcessualData
    {
        /// <summary>
        /// MinValue marks data that has never been stamped with an update time.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.MinValue;
        public List<IndiceProcessualItem> Items { get; set; } = new();
    }

    public sealed class IndiceProcessualResultado
    {
        /// <summary>
        /// Quantidade is set on its own and is not derived from Itens.Count, so the two can differ.
        /// </summary>
        public bool Ok { get; set; }
        public string? Erro { get; set; }
        public int Quantidade { get; set; }
        public List<IndiceProcessualItem> Itens { get; set; } = new();
    }

    public sealed class IndiceProcessualItem
    {
        public string? Tipo { get; set; }
        public string? NumeroEpol { get; set; }
        public string? NumeroProcesso { get; set; }
        public string? Vencimento { get; set; }
        public string? Subsecao { get; set; }
        public string? Vara { get; set; }
        public string? EpolUrl { get; set; }
        public string? EpolCaseId { get; set; }
        public string? PjeUrl { get; set; }
        public string? StatusEpol { get; set; }
        public bool EmAndamentoEpol { get; set; }
        public bool EmAndamentoPje { get; set; }
        public string? Origem { get; set; }
        /// <summary>
        /// Set to the current local time when an instance is built; deserialization overwrites it
        /// only if the JSON holds this property.
        /// </summary>
        public DateTime UltimaVerificacao { get; set; } = DateTime.Now;

        /// <summary>
        /// Each Exibicao property returns the trimmed value or a fixed placeholder text, and
        /// JsonIgnore keeps these display strings out of the saved data.
        /// </summary>
        [JsonIgnore]
        public string TipoExibicao => !string.IsNullOrWhiteSpace(Tipo) ? Tipo!.Trim() : "sem tipo";

        [JsonIgnore]
        public string NumeroEpolExibicao => !string.IsNullOrWhiteSpace(NumeroEpol) ? NumeroEpol!.Trim() : "sem ePol";

        [JsonIgnore]
        public string NumeroProcessoExibicao => !string.IsNullOrWhiteSpace(NumeroProcesso) ? NumeroProcesso!.Trim() : "sem processo";

        [JsonIgnore]
        public string VencimentoExibicao => !string.IsNullOrWhiteSpace(Vencimento) ? Vencimento!.Trim() : "sem vencimento";

        [JsonIgnore]
        public DateTime VencimentoData
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Vencimento))
                    return DateTime.MaxValue;

                // Unlike EpolVencidoItem, the text is trimmed and parsed with the invariant
                // culture, so the "/" in the pattern is literal and surrounding spaces are
                // accepted.
                return DateTime.TryParseExact(
                    Vencimento.Trim(),
                    "dd/MM/yyyy",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var data)
                    ? data
                    : DateTime.MaxValue;
            }
        }

        [JsonIgnore]
        public string SubsecaoExibicao => !string.IsNullOrWhiteSpace(Subsecao) ? Subsecao!.Trim() : "sem subseção";

        [JsonIgnore]
        public string VaraExibicao => !string.IsNullOrWhiteSpace(Vara) ? Vara!.Trim() : "sem vara";

        [JsonIgnore]
        public bool TemEpolUrl => !string.IsNullOrWhiteSpace(EpolUrl);

        [JsonIgnore]
        public bool TemPjeUrl => !string.IsNullOrWhiteSpace(PjeUrl);
    }

    public sealed class IntegracaoMovimentacaoContexto
    {
        /// <summary>
        /// String fields start empty rather than null, so readers can use them without null checks.
        /// </summary>
        public string NumeroProcessoPje { get; set; } = "";
        public string NumeroCasoEpol { get; set; } = "";
        public string Subsecao { get; set; } = "";
        public string DelegadoEpol { get; set; } = "";
        public bool VerificarManifestacaoNoEpol { get; set; }
        public bool DryRun { get; set; }
    }

    public sealed class IntegracaoMovimentacaoResultado
    {
        public string NumeroProcesso { get; set; } = "";
        public bool Sucesso { get; set; }
        public bool BotaoFinalClicado { get; set; }
        public bool Movimentado { get; set; }
        public string DelegadoIdentificado { get; set; } = "";
        public string CaixaDestinoPje { get; set; } = "";
        public string MotivoErro { get; set; } = "";
        public string EtapaFalha { get; set; } = "";
        /// <summary>
        /// Typed as object, so System.Text.Json writes whatever runtime type is assigned here.
        /// </summary>
        public object? Diagnostico { get; set; }
    }

    public sealed class OperationHistoryRecord
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string OperationType { get; set; } = "";
        public string ProcessNumber { get; set; } = "";
        public string Grade { get; set; } = "";
        public string EpolNumber { get; set; } = "";
        public string DocumentPath { get; set; } = "";
        public string Result { get; set; } = "";
        public string Observation { get; set; } = "";
        
        /// <summary>
        /// Formats without a culture argument, so the separators follow the current culture; this
        /// getter and DocumentName have no JsonIgnore, so they are written when a record is
        /// serialized.
        /// </summary>
        public string TimestampDisplay => Timestamp.ToString("dd/MM/yyyy HH:mm:ss");
        /// <summary>
        /// Path.GetFileName keeps only the part after the last directory separator, and a blank
        /// path gives an empty name.
        /// </summary>
        public string DocumentName => !string.IsNullOrWhiteSpace(DocumentPath) 
            ? Path.GetFileName(DocumentPath) 
            : "";
    }

    // --- Modelos de dados para mapeamento PJe ---

    public sealed class PjeMapeamentoData
    {
        /// <summary>
        /// Explicit camelCase names fix the JSON keys no matter which naming policy the serializer
        /// options set.
        /// </summary>
        [JsonPropertyName("lastUpdated")]
        public DateTime LastUpdated { get; set; } = DateTime.MinValue;
        
        [JsonPropertyName("items")]
        public List<PjeMapeamentoItem> Items { get; set; } = new();
    }

    public sealed class PjeMapeamentoResultado
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }
        
        [JsonPropertyName("erro")]
        public string? Erro { get; set; }
        
        [JsonPropertyName("tipo")]
        public string? Tipo { get; set; }
        
        [JsonPropertyName("quantidade")]
        public int Quantidade { get; set; }
        
        /// <summary>
        /// Vinculados, Pendentes and Conflitos are set independently of each other and of the item
        /// lists.
        /// </summary>
        [JsonPropertyName("vinculados")]
        public int Vinculados { get; set; }
        
        [JsonPropertyName("pendentes")]
        public int Pendentes { get; set; }
        
        [JsonPropertyName("conflitos")]
        public int Conflitos { get; set; }
        
        [JsonPropertyName("itens")]
        public List<PjeMapeamentoItem> Itens { get; set; } = new();
        
        [JsonPropertyName("todosItensAnalisados")]
        public List<PjeMapeamentoItem> TodosItensAnalisados { get; set; } = new();
        
        /// <summary>
        /// Defaults to true, so JSON that omits this key reads as a complete run.
        /// </summary>
        [JsonPropertyName("execucaoCompleta")]
        public bool ExecucaoCompleta { get; set; } = true;
        
        [JsonPropertyName("pastas")]
        public List<PjePastaIndexacaoStatus> Pastas { get; set; } = new();
    }
}
