/*
 * Pairs a text pattern with the crime name it maps to.
 */
namespace SolvaLio.Models;

public sealed class EpolCrimeMappingItem
{
    public string Pattern { get; set; } = string.Empty;
    public string CrimeName { get; set; } = string.Empty;
}
