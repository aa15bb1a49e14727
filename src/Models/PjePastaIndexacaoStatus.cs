using System.Text.Json.Serialization;

namespace SolvaLio.Models;

/// <summary>
/// One PJe folder (caixa) scanned by a folder indexing run; Concluida false means the scan of that
/// folder was partial, so its cached items are kept.
/// </summary>
public sealed class PjePastaIndexacaoStatus
{
    [JsonPropertyName("jurisdicao")]
    public string? Jurisdicao { get; set; }

    [JsonPropertyName("pasta")]
    public string? Pasta { get; set; }

    [JsonPropertyName("concluida")]
    public bool Concluida { get; set; }
}
