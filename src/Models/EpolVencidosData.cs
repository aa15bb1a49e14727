/*
 * Two JSON shapes around EpolVencidoItem: a stored list with its update time, and an operation
 * result with Ok, error, count, text results, items and logs.
 */
using System;
using System.Collections.Generic;

namespace SolvaLio.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class EpolVencidosData
{
    [JsonPropertyName("lastUpdated")]
    public DateTime LastUpdated { get; set; } = DateTime.MinValue;
    [JsonPropertyName("items")]
    public List<EpolVencidoItem> Items { get; set; } = new();
}

public sealed class EpolVencidosResultado
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
    [JsonPropertyName("erro")]
    public string? Erro { get; set; }
    [JsonPropertyName("quantidade")]
    public int Quantidade { get; set; }
    [JsonPropertyName("resultados")]
    public List<string> Resultados { get; set; } = new();
    [JsonPropertyName("itens")]
    public List<EpolVencidoItem> Itens { get; set; } = new();
    [JsonPropertyName("logs")]
    public List<string> Logs { get; set; } = new();
}
