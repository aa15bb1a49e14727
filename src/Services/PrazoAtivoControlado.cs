namespace SolvaLio.Services;

/// <summary>A remittance whose deadline has no manifestação recorded yet.</summary>
public sealed class PrazoAtivoControlado
{
    public string EpolNumber { get; set; } = "";
    public string ProcessNumber { get; set; } = "";
    public DateTime DataRemessa { get; set; }
    public string UltimaObservacao { get; set; } = "";
}
