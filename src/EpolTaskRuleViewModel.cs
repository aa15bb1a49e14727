/*
 * Holds an EpolTaskRule in editable text form: the constructor joins its keyword list into one
 * comma-separated string, and ToRule splits, trims and uppercases that string to build a new rule.
 */
using System.Linq;
using SolvaLio.Models;

namespace SolvaLio;

public sealed class EpolTaskRuleViewModel
{
    public string TipoAcao { get; set; } = "";
    public string TextoBotao { get; set; } = "";
    public string PalavrasChaveCsv { get; set; } = "";
    public string TipoMovimentacao { get; set; } = "";

    public EpolTaskRuleViewModel() { }

    public EpolTaskRuleViewModel(EpolTaskRule rule)
    {
        TipoAcao = rule.TipoAcao;
        TextoBotao = rule.TextoBotao;
        // The ", " separator still round-trips because ToRule trims each piece.
        PalavrasChaveCsv = string.Join(", ", rule.PalavrasChave);
        TipoMovimentacao = rule.TipoMovimentacao;
    }

    /// <summary>
    /// Blank pieces are dropped, so " a, ,b," becomes ["A","B"]; TipoMovimentacao is copied without
    /// trimming.
    /// </summary>
    public EpolTaskRule ToRule() => new()
    {
        TipoAcao = TipoAcao?.Trim().ToUpperInvariant() ?? "",
        TextoBotao = TextoBotao?.Trim() ?? "",
        PalavrasChave = (PalavrasChaveCsv ?? "")
            .Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().ToUpperInvariant())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList(),
        TipoMovimentacao = TipoMovimentacao ?? "",
    };
}
