using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>The mappings from an ePol penal typification to a PJe favourite, kept as a JSON list.</summary>
public sealed class EpolCrimeMappingStore
{
    private static string FilePath => Path.Combine(AppPaths.SharedDataRoot, "epol_crime_mappings.json");

    public List<EpolCrimeMappingItem> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<EpolCrimeMappingItem>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    public void Save(List<EpolCrimeMappingItem> items)
    {
        File.WriteAllText(FilePath, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
    }
}
