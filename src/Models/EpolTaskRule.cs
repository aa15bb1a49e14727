/*
 * Rule record for an EPOL task, holding action type, button text, keywords and movement type, with
 * Clone giving an independent copy.
 */
using System.Collections.Generic;
using SolvaLio.Services;

namespace SolvaLio.Models;

public sealed class EpolTaskRule
{
    public string TipoAcao { get; set; } = "";
    public string TextoBotao { get; set; } = "";
    public List<string> PalavrasChave { get; set; } = new();
    public string TipoMovimentacao { get; set; } = "";

    /// <summary>
    /// Copies PalavrasChave into a new list, so editing the clone's keywords leaves the original's
    /// untouched.
    /// </summary>
    public EpolTaskRule Clone() => new()
    {
        TipoAcao = TipoAcao,
        TextoBotao = TextoBotao,
        PalavrasChave = new List<string>(PalavrasChave),
        TipoMovimentacao = TipoMovimentacao
    };
}
