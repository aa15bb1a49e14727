/*
 * Keeps one checkpoint per document and process pair in a single JSON file, so a later run can see
 * how far a cota ministerial got and which PDF it produced. Find and Save both reread the whole
 * file while holding the instance lock. Save then updates the matching entry, or appends a new
 * one, and rewrites the file. Processes are matched by their extracted number, so differently
 * labelled strings for the same process land on one entry.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolvaLio.Models;

namespace SolvaLio.Services;

public sealed class CotaMinisterialCheckpointStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Serializes Find and Save on this instance only, so the read-modify-write in Save is guarded
    /// against calls through the same object but not against a second store instance.
    /// </summary>
    private readonly object _gate = new();

    public CotaMinisterialCheckpoint? Find(string documentoPjeId, string processo)
    {
        lock (_gate)
            return LoadCore().Items.FirstOrDefault(item =>
                string.Equals(item.DocumentoPjeId, documentoPjeId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeProcesso(item.Processo), NormalizeProcesso(processo), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Etapa never moves back to a stage whose Ordem is lower than the stored one, so a late save
    /// of an earlier step cannot undo progress. A blank pdfPath keeps the stored path, and a null
    /// erro clears the stored error to "".
    /// </summary>
    public CotaMinisterialCheckpoint Save(string documentoPjeId, string processo, string numeroEpol, int prazoDias, string etapa, string? pdfPath = null, string? erro = null)
    {
        lock (_gate)
        {
            // Reading with paraGravar makes a corrupt non-empty file throw here rather than be
            // silently replaced by a file holding only this entry.
            var data = LoadCore(paraGravar: true);
            var item = data.Items.FirstOrDefault(existing =>
                string.Equals(existing.DocumentoPjeId, documentoPjeId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeProcesso(existing.Processo), NormalizeProcesso(processo), StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                item = new CotaMinisterialCheckpoint { DocumentoPjeId = documentoPjeId, Processo = processo };
                data.Items.Add(item);
            }

            item.NumeroEpol = numeroEpol;
            item.PrazoDias = prazoDias;
            if (CotaMinisterialEtapas.Ordem(etapa) >= CotaMinisterialEtapas.Ordem(item.Etapa))
                item.Etapa = etapa;
            if (!string.IsNullOrWhiteSpace(pdfPath))
                item.PdfPath = pdfPath;
            item.Erro = erro ?? "";
            item.AtualizadoEm = DateTime.Now;

            AppPaths.EnsureAll();
            File.WriteAllText(AppPaths.CotasMinisteriaisPath, JsonSerializer.Serialize(data, JsonOptions));
            return item;
        }
    }

    /// <summary>
    /// A missing or empty file yields an empty set; so does an unreadable or malformed one for a
    /// lookup, while a save (paraGravar) throws rather than replace checkpoints it could not read.
    /// </summary>
    private static CotaMinisterialCheckpointData LoadCore(bool paraGravar = false)
    {
        try
        {
            return File.Exists(AppPaths.CotasMinisteriaisPath)
                ? JsonSerializer.Deserialize<CotaMinisterialCheckpointData>(File.ReadAllText(AppPaths.CotasMinisteriaisPath), JsonOptions) ?? new()
                : new();
        }
        catch when (!paraGravar || new FileInfo(AppPaths.CotasMinisteriaisPath).Length == 0)
        {
            return new();
        }
    }

    private static string NormalizeProcesso(string? processo)
    {
        // Example: "autos 1234567-89.1111.2.33.4444 (vara)" reduces to
        // "1234567-89.1111.2.33.4444". A string with no such number is only trimmed, and null
        // becomes "".
        var match = Regex.Match(processo ?? "", @"\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}");
        return match.Success ? match.Value : (processo ?? "").Trim();
    }
}
