/*
 * Keeps a list of due EPOL items as JSON at AppPaths.EpolVencidosPath, and loads, saves and
 * removes entries by a composite text key. Each removal method reloads the file, edits the list in
 * memory, saves only when something was removed, and returns the resulting data with a count. A
 * local removal also queues its key with DataSyncService, while remote removals and prunes only
 * change the file. BuildKey makes the keys and MatchesKey compares them, also accepting a looser
 * match on id, tipo and task flag.
 */
using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

public sealed class EpolVencidosStore
{
    /// <summary>
    /// A missing or empty file gives an empty list; so does an unreadable or corrupt one for a
    /// reader, while a caller that saves what it loaded (paraGravar) gets the error instead.
    /// </summary>
    public EpolVencidosData Load(bool paraGravar = false)
    {
        try
        {
            if (!File.Exists(AppPaths.EpolVencidosPath))
            {
                return new EpolVencidosData();
            }

            var json = File.ReadAllText(AppPaths.EpolVencidosPath);
            // The wrapper object shape is tried first; if it parses but has no Items, an empty
            // list is returned rather than trying the array shape.
            try
            {
                var data = JsonSerializer.Deserialize<EpolVencidosData>(json);
                if (data != null && data.Items != null)
                {
                    return data;
                }
            }
            catch
            {
                // Fallback for a file holding a bare array of items, whose LastUpdated is taken
                // from the file's write time; if this parse also throws, the outer filter decides.
                var items = JsonSerializer.Deserialize<List<EpolVencidoItem>>(json);
                if (items != null)
                {
                    return new EpolVencidosData
                    {
                        Items = items,
                        LastUpdated = File.GetLastWriteTime(AppPaths.EpolVencidosPath)
                    };
                }
            }

            return new EpolVencidosData();
        }
        catch when (!paraGravar || new FileInfo(AppPaths.EpolVencidosPath).Length == 0)
        {
            return new EpolVencidosData();
        }
    }

    public void Save(EpolVencidosData data)
    {
        try
        {
            // Errors are swallowed below, so a caller cannot tell whether the write succeeded.
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(AppPaths.EpolVencidosPath, json);
        }
        catch
        {
            // Ignore persistence errors to avoid breaking UI.
        }
    }

    public EpolVencidosData RemoveAndSave(EpolVencidoItem item, out int removedCount)
    {
        removedCount = 0;
        var targetKey = BuildKey(item);
        // Loads with paraGravar false, so an unreadable file reads as an empty list, nothing
        // matches and nothing is saved.
        var data = Load();

        if (string.IsNullOrWhiteSpace(targetKey))
        {
            return data;
        }

        // Only the first matching entry is removed, so removedCount is never above 1 even when
        // duplicates match.
        var removedIndex = data.Items.FindIndex(existing => MatchesKey(existing, targetKey));
        if (removedIndex < 0)
        {
            return data;
        }

        data.Items.RemoveAt(removedIndex);
        removedCount = 1;
        data.LastUpdated = DateTime.Now;
        Save(data);
        // The queued key is built from the item passed in, not from the stored entry that matched
        // it.
        DataSyncService.Instance?.EnqueueVencidoRemoval(targetKey, item.NumeroEpol, "REMOVIDO");
        return data;
    }

    public EpolVencidosData ApplyRemoteRemoval(string key, out int removedCount)
    {
        removedCount = 0;
        var data = Load();
        if (string.IsNullOrWhiteSpace(key))
        {
            return data;
        }

        var removedIndex = data.Items.FindIndex(existing => MatchesKey(existing, key));
        if (removedIndex >= 0)
        {
            data.Items.RemoveAt(removedIndex);
            removedCount = 1;
            data.LastUpdated = DateTime.Now;
            Save(data);
        }

        return data;
    }

    public EpolVencidosData ApplyRemotePrune(HashSet<string> removedKeys, out int removedCount)
    {
        removedCount = 0;
        var data = Load();
        // With no keys or no items there is nothing to drop and the file is left untouched.
        if (removedKeys == null || removedKeys.Count == 0 || data.Items.Count == 0)
        {
            return data;
        }

        var filtered = new List<EpolVencidoItem>(data.Items.Count);
        foreach (var item in data.Items)
        {
            // An item is dropped when a removed key matches it by MatchesKey's rule, as one remote
            // removal does: the whole key, or its id, tipo and task flag whatever the due date.
            if (removedKeys.Any(rk => MatchesKey(item, rk)))
            {
                removedCount++;
                continue;
            }

            filtered.Add(item);
        }

        if (removedCount > 0)
        {
            data.Items = filtered;
            data.LastUpdated = DateTime.Now;
            Save(data);
        }

        return data;
    }

    /// <summary>
    /// Example: target "ABC1|Prazo|v1|tarefa|T|A" matches an item with CaseId " abc1 ", Tipo
    /// "prazo" and IsTarefaPendente true even if its Vencimento, Tarefa or action differ; a key
    /// with fewer than four parts matches only exactly.
    /// </summary>
    public static bool MatchesKey(EpolVencidoItem item, string targetKey)
    {
        if (item == null || string.IsNullOrWhiteSpace(targetKey))
        {
            return false;
        }

        var key = BuildKey(item);
        if (string.Equals(key, targetKey, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var parts = targetKey.Split('|');
        if (parts.Length >= 4)
        {
            var id = parts[0];
            var tipo = parts[1];
            var isTarefa = string.Equals(parts[3], "tarefa", StringComparison.OrdinalIgnoreCase);
            // The key's id is checked against both the trimmed CaseId and the normalized
            // NumeroEpol, so either identifier can match whichever one BuildKey chose.
            var caseIdMatch = !string.IsNullOrWhiteSpace(item.CaseId)
                && string.Equals(item.CaseId.Trim(), id, StringComparison.OrdinalIgnoreCase);
            var epolMatch = !string.IsNullOrWhiteSpace(item.NumeroEpol)
                && string.Equals(NormalizeEpolNumber(item.NumeroEpol), id, StringComparison.OrdinalIgnoreCase);
            var idMatch = caseIdMatch || epolMatch;
            if (idMatch)
            {
                var tipoMatch = string.Equals(item.Tipo?.Trim(), tipo, StringComparison.OrdinalIgnoreCase);
                var flagMatch = item.IsTarefaPendente == isTarefa;
                if (tipoMatch && flagMatch)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static string BuildKey(EpolVencidoItem item)
    {
        // The id prefers CaseId, then normalized NumeroEpol, then the trimmed LinkCompleto.
        var id = !string.IsNullOrWhiteSpace(item.CaseId)
            ? item.CaseId.Trim()
            : !string.IsNullOrWhiteSpace(item.NumeroEpol)
                ? NormalizeEpolNumber(item.NumeroEpol)
                : item.LinkCompleto?.Trim() ?? "";
        // An empty key means "no target": RemoveAndSave stops and MatchesKey never matches it.
        if (string.IsNullOrWhiteSpace(id))
        {
            return "";
        }

        // Example: CaseId "C7", Tipo "Prazo", Vencimento null, pending task, Tarefa "Revisar" and
        // no action type give "C7|Prazo||tarefa|Revisar|".
        return string.Join("|", id,
            item.Tipo?.Trim() ?? "",
            item.Vencimento?.Trim() ?? "",
            item.IsTarefaPendente ? "tarefa" : "caso",
            item.Tarefa?.Trim() ?? "",
            item.TipoAcaoTarefa?.Trim() ?? "");
    }

    public static string NormalizeEpolNumber(string value)
    {
        // Keeps only letters and digits, so "12.345/2-A" becomes "123452A".
        return new string(value.Where(char.IsLetterOrDigit).ToArray());
    }
}
