namespace SolvaLio.Models;

/// <summary>A saved class/subject choice for one subsection; SubjectFull holds the subject path separated by '|'.</summary>
public sealed class FavoritePreset
{
    public string Name { get; set; } = "";
    public string Jurisdiction { get; set; } = "";
    public string JudicialClass { get; set; } = "";
    public string SubjectFull { get; set; } = "";
}
