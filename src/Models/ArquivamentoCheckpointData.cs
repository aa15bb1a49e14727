/*
 * Holds ArquivamentoCheckpoint entries under the JSON key "items", empty when the key is absent.
 */
using System.Text.Json.Serialization;

namespace SolvaLio.Models;

public sealed class ArquivamentoCheckpointData
{
    [JsonPropertyName("items")]
    public List<ArquivamentoCheckpoint> Items { get; set; } = [];
}
