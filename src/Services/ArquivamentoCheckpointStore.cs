/*
 * Persists progress checkpoints of the arquivamento flow in a single JSON file, keyed by document
 * id plus a normalized process number. Every lookup and save rereads the whole file under one
 * lock, so nothing is cached and callers in this process see each other's writes. Save then
 * rewrites the entire list. Stages only move forward by ArquivamentoEtapas.Ordem, and
 * FindPendingEpolUpdates lists the entries that are still short of EpolAtualizado.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolvaLio.Models;

namespace SolvaLio.Services;

public sealed class ArquivamentoCheckpointStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _path;
    private readonly object _gate = new();

    public ArquivamentoCheckpointStore(string? path = null)
    {
        // A blank path falls back to ArquivamentosPath.
        _path = string.IsNullOrWhiteSpace(path) ? AppPaths.ArquivamentosPath : path;
    }

    /// <summary>
    /// Both keys must match; string.Equals treats two nulls as equal, so an entry saved with a null
    /// id is found again by a null id.
    /// </summary>
    public ArquivamentoCheckpoint? Find(string? documentoPjeId, string? processo)
    {
        lock (_gate)
        {
            return LoadCore().Items.FirstOrDefault(item =>
                string.Equals(item.DocumentoPjeId, documentoPjeId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeProcesso(item.Processo), NormalizeProcesso(processo), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Ignores the document id and returns the most recently updated checkpoint for the process, or
    /// null.
    /// </summary>
    public ArquivamentoCheckpoint? FindByProcess(string? processo)
    {
        lock (_gate)
        {
            return LoadCore().Items
                .Where(item => string.Equals(NormalizeProcesso(item.Processo), NormalizeProcesso(processo), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.AtualizadoEm)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Sorted oldest first by AtualizadoEm, and any entry with EpolDispensado set is excluded at
    /// every stage. ToList copies the results, so callers iterate them outside the lock.
    /// </summary>
    public IReadOnlyList<ArquivamentoCheckpoint> FindPendingEpolUpdates()
    {
        lock (_gate)
        {
            return LoadCore().Items
                .Where(item => !item.EpolDispensado && ArquivamentoEtapas.Ordem(item.Etapa) < ArquivamentoEtapas.Ordem(ArquivamentoEtapas.EpolAtualizado))
                .OrderBy(item => item.AtualizadoEm)
                .ToList();
        }
    }

    public ArquivamentoCheckpoint Save(string? documentoPjeId, string? processo, string? numeroEpol, string etapa, string? pdfPath = null, string? erro = null, string? tipoCasoEpol = null, bool? epolDispensado = null)
    {
        lock (_gate)
        {
            var data = LoadCore(paraGravar: true);
            var checkpoint = data.Items.FirstOrDefault(existing =>
                string.Equals(existing.DocumentoPjeId, documentoPjeId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeProcesso(existing.Processo), NormalizeProcesso(processo), StringComparison.OrdinalIgnoreCase));
            if (checkpoint == null)
            {
                checkpoint = new ArquivamentoCheckpoint { DocumentoPjeId = documentoPjeId!, Processo = processo! };
                data.Items.Add(checkpoint);
            }

            // Always overwritten, so a save with a null numeroEpol clears the stored value.
            checkpoint.NumeroEpol = numeroEpol;
            if (!string.IsNullOrWhiteSpace(tipoCasoEpol)) checkpoint.TipoCasoEpol = tipoCasoEpol.Trim().ToUpperInvariant();
            if (epolDispensado.HasValue) checkpoint.EpolDispensado = epolDispensado.Value;
            // The stage never moves backwards: with EpolAtualizado stored, a save that names an
            // earlier stage keeps EpolAtualizado but still updates the other fields.
            if (ArquivamentoEtapas.Ordem(etapa) >= ArquivamentoEtapas.Ordem(checkpoint.Etapa)) checkpoint.Etapa = etapa;
            if (!string.IsNullOrWhiteSpace(pdfPath)) checkpoint.PdfPath = pdfPath;
            // A save without erro clears any earlier error.
            checkpoint.Erro = erro ?? "";
            checkpoint.AtualizadoEm = DateTime.Now;

            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // Each save rewrites the whole data set in place.
            File.WriteAllText(_path, JsonSerializer.Serialize(data, JsonOptions));
            return checkpoint;
        }
    }

    private ArquivamentoCheckpointData LoadCore(bool paraGravar = false)
    {
        try
        {
            // A missing or empty file yields an empty list; so does an unreadable or corrupt one for
            // a lookup, while a save (paraGravar) throws rather than write over checkpoints it
            // could not read.
            if (!File.Exists(_path)) return new ArquivamentoCheckpointData();
            // A file containing the JSON literal null deserializes to null, which becomes an empty
            // data set.
            return JsonSerializer.Deserialize<ArquivamentoCheckpointData>(File.ReadAllText(_path), JsonOptions) ?? new ArquivamentoCheckpointData();
        }
        catch when (!paraGravar || new FileInfo(_path).Length == 0)
        {
            return new ArquivamentoCheckpointData();
        }
    }

    /// <summary>
    /// Takes the first substring that fits the 7-2.4.1.2.4 digit pattern, so surrounding text is
    /// ignored: "Proc. 0001234-56.2023.8.26.0001 " yields "0001234-56.2023.8.26.0001". Text without
    /// that pattern is only trimmed.
    /// </summary>
    private static string NormalizeProcesso(string? processo)
    {
        var match = System.Text.RegularExpressions.Regex.Match(processo ?? "", @"\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}");
        return match.Success ? match.Value : (processo ?? "").Trim();
    }
}
