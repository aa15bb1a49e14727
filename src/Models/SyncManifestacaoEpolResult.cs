using SolvaLio.Services;

namespace SolvaLio.Models;

/// <summary>
/// SucessoParcial marks a run where the EPOL manifestation exists but a later step, such as the PJe
/// move, did not finish, so the run should not be repeated blindly.
/// </summary>
public sealed class SyncManifestacaoEpolResult
{
    public bool Ok { get; set; }
    public bool ExpedienteMovido { get; set; }
    /// <summary>
    /// A criação da manifestação no EPOL concluiu, mas uma etapa posterior — em
    /// particular a movimentação do expediente no PJe — falhou ou ficou inconclusiva.
    /// </summary>
    public bool SucessoParcial { get; set; }
    public string Erro { get; set; } = "";
    /// <summary>
    /// Stays 0 when no deadline was determined.
    /// </summary>
    public int PrazoDias { get; set; }
    public string Etapa { get; set; } = "";
    /// <summary>Id PJE do documento da cota efetivamente criada ("0" quando não identificado).</summary>
    public string DocumentoPjeId { get; set; } = "";
    /// <summary>Delegado preenchido pelo sistema.</summary>
    public string Delegado { get; set; } = "";
}
