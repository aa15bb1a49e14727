using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>JSON list of every operation the robot ran, in the order they ran.</summary>
public sealed class HistoryStore
{
    public List<OperationHistoryRecord> Load()
    {
        try
        {
            return File.Exists(AppPaths.HistoryPath)
                ? JsonSerializer.Deserialize<List<OperationHistoryRecord>>(File.ReadAllText(AppPaths.HistoryPath)) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    public void Append(OperationHistoryRecord record)
    {
        var records = Load();
        records.Add(record);
        File.WriteAllText(AppPaths.HistoryPath, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
    }
}
