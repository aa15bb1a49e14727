/*
 * Request and result shapes for an EPOL status query: the request names a processo, EPOL number,
 * URL and a flag, and the result echoes these with Ok, Erro and the status read.
 */
namespace SolvaLio.Models;

public sealed class ConsultarStatusEpolRequest
{
    public string Processo { get; set; } = "";
    public string NumeroEpol { get; set; } = "";
    public string EpolUrl { get; set; } = "";
    public bool ManterEpolAtivoParaSincronizacao { get; set; }
}

public sealed class ConsultarStatusEpolResult
{
    public bool Ok { get; set; }
    /// <summary>true = manifestação EXISTE no EPOL e “Em Andamento”.</summary>
    public bool EmAndamentoEpol { get; set; }
    public string Erro { get; set; } = "";
    public string StatusEpol { get; set; } = "";
    public string NumeroEpol { get; set; } = "";
    public string Processo { get; set; } = "";
    public string EpolUrl { get; set; } = "";
}
