using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>JSON list of every operation the robot ran, in the order they ran.</summary>
public sealed class HistoryStore
{
    /// <summary>
    /// A missing or empty file gives an empty list; so does an unreadable or corrupt one for a
    /// reader, while Append (paraGravar) throws rather than write over the history it could not read.
    /// </summary>
    public List<OperationHistoryRecord> Load(bool paraGravar = false)
    {
        try
        {
            return File.Exists(AppPaths.HistoryPath)
                ? JsonSerializer.Deserialize<List<OperationHistoryRecord>>(File.ReadAllText(AppPaths.HistoryPath)) ?? new()
                : new();
        }
        catch when (!paraGravar || new FileInfo(AppPaths.HistoryPath).Length == 0)
        {
            return new();
        }
    }

    public void Append(OperationHistoryRecord record)
    {
        var records = Load(paraGravar: true);
        records.Add(record);
        File.WriteAllText(AppPaths.HistoryPath, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
    }
}
