namespace SolvaLio.Models;

/// <summary>The items of the last PJe mapping run, kept for the diagnostic window.</summary>
public sealed class PjeDiagnosticoData
{
    public DateTime Timestamp { get; set; }
    public string? Escopo { get; set; }
    public List<PjeMapeamentoItem> Itens { get; set; } = new();
}
