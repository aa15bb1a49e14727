using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>JSON list of every operation the robot ran, in the order they ran.</summary>
public sealed class HistoryStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public HistoryStore(string? path = null)
    {
        _path = string.IsNullOrWhiteSpace(path) ? AppPaths.HistoryPath : path;
    }

    public List<OperationHistoryRecord> Load()
    {
        lock (_gate)
        {
            try
            {
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<List<OperationHistoryRecord>>(File.ReadAllText(_path)) ?? new()
                    : new();
            }
            catch
            {
                return new();
            }
        }
    }

    public void Append(OperationHistoryRecord record)
    {
        lock (_gate)
        {
            var records = Load();
            records.Add(record);
            File.WriteAllText(_path, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
