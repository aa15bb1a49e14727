using System.Text.Json.Serialization;

namespace SolvaLio.Models;

/// Payload do checkpoint durável. `items` termina sem `?` para a
/// serialização gerar `"items": []` quando a lista estiver vazia;
/// envelopes/checkpoints antigos sem a chave desserializam para lista vazia
/// através do inicializador do tipo.
public sealed class CotaMinisterialCheckpointData {
    /// <summary>
    /// The key stays "items" if Items is renamed; changing it makes stored checkpoints load as
    /// empty.
    /// </summary>
    [JsonPropertyName("items")]
    public List<CotaMinisterialCheckpoint> Items { get; set; } = new();
}
