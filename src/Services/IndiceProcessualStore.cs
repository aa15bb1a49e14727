/*
 * Keeps an index of case records in a JSON file and merges batches from several sources into it,
 * matching each record by a normalized ePol key or a normalized process key. Every merge takes the
 * static lock, loads the file in write mode, drops stored records that have no key or an ignored
 * type, matches incoming records, sorts, and saves through a temp file that is swapped in.
 * MergeAndSave and MergePjeSnapshotAndSave let new non-blank values win (unless the input is
 * spreadsheet-only) and then hand their input to DataSyncService. MergeBundledAndSave and
 * ApplyRemoteDelta only fill blanks and report what they changed. The helpers Limpar,
 * NormalizarEpol, NormalizarProcesso and NormalizeSearch define the keys and comparisons that
 * every merge shares.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>
/// An instance holds only serializer options, and all index state lives in the file at
/// AppPaths.IndiceProcessualPath, so separate instances read and write the same data.
/// </summary>
public sealed class IndiceProcessualStore
{
    /// <summary>
    /// Selects how Mesclar treats fields and flags. Planilha only fills blanks and yields a false
    /// ePol flag, Epol yields a true ePol flag, Pje yields a true PJe flag, and Auto derives both
    /// flags from the incoming item itself.
    /// </summary>
    public enum FonteMerge
    {
        Auto,
        Planilha,
        Epol,
        Pje
    }

    /// <summary>
    /// Caps the number of swap tries. The waits between tries are 100, 200, 300, 400 and 500 ms, so
    /// a save waits at most 1.5 s before the IOException from the sixth try escapes.
    /// </summary>
    private const int SaveMaxAttempts = 6;

    /// <summary>
    /// Guards both each merge's read-modify-write and the file swap in Save. C# lock is reentrant,
    /// so Save can take it again while a merge already holds it.
    /// </summary>
    private static readonly object SaveLock = new();

    /// <summary>
    /// Load and Save share these options, so the file is read with the same settings it was written
    /// with.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// A missing or empty file gives an empty index; so does an unreadable or corrupt one for a
    /// reader, while a merge (paraGravar) throws rather than save over the index it could not read.
    /// </summary>
    public IndiceProcessualData Load(bool paraGravar = false) {
        try {
            if (!File.Exists(AppPaths.IndiceProcessualPath)) {
                return new IndiceProcessualData();
            }

            // A file holding the JSON literal null deserializes to null, which is also turned into
            // an empty index.
            return JsonSerializer.Deserialize<IndiceProcessualData>(File.ReadAllText(AppPaths.IndiceProcessualPath), _jsonOptions)
                ?? new IndiceProcessualData();
        } catch when (!paraGravar || new FileInfo(AppPaths.IndiceProcessualPath).Length == 0) {
            return new IndiceProcessualData();
        }
    }

    public void Save(IndiceProcessualData data) {
        AppPaths.EnsureAll();
        // This changes the caller's object, so the index a merge returns carries the new
        // timestamp.
        data.LastUpdated = DateTime.Now;
        // Serialization runs before the lock is taken, so only the file swap itself waits on other
        // writers.
        var json = JsonSerializer.Serialize(data, _jsonOptions);
        // The lock is static, so saves from every instance in this process take turns. The merges
        // hold it from their Load to their Save, so two of them never lose each other's changes.
        lock (SaveLock) {
            SaveAtomicallyWithRetry(AppPaths.IndiceProcessualPath, json);
        }
    }

    /// <summary>
    /// Writes the full contents to a hidden temp file in the target's own directory, then swaps
    /// that file over the target. Readers see either the old file or the new one, never a partly
    /// written file.
    /// </summary>
    private static void SaveAtomicallyWithRetry(string targetPath, string contents) {
        var directory = Path.GetDirectoryName(targetPath)
            ?? throw new InvalidOperationException($"Diretório do índice processual não identificado: {targetPath}");
        // For a target named indice.json this gives ".indice.json." followed by 32 hex digits and
        // ".tmp", so concurrent writers do not share a temp file.
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.tmp");

        try {
            // The whole write finishes before the target is touched, so a failure here leaves the
            // existing index as it was.
            File.WriteAllText(tempPath, contents);

            for (var attempt = 1; ; attempt++) {
                try {
                    if (File.Exists(targetPath)) {
                        // Passing null as the backup name means no backup copy is kept. Setting
                        // ignoreMetadataErrors lets the swap go ahead when attributes or ACLs
                        // cannot be carried over to the replacement.
                        File.Replace(tempPath, targetPath, null, ignoreMetadataErrors: true);
                    } else {
                        // This path runs on the first save, when no index exists yet. If another
                        // process creates the target between the check and the move, File.Move
                        // throws IOException and the next try takes the Replace path.
                        File.Move(tempPath, targetPath);
                    }
                    return;
                } catch (IOException) when (attempt < SaveMaxAttempts) {
                    Thread.Sleep(attempt * 100);
                }
            }
        } finally {
            // After a successful swap the temp file has been consumed, so this cleanup only acts
            // when writing or swapping failed.
            if (File.Exists(tempPath)) {
                try {
                    File.Delete(tempPath);
                } catch {
                    // Temporário residual não deve mascarar o resultado principal.
                }
            }
        }
    }

    /// <summary>
    /// Merges a batch from the given source into the index, saves it, queues the batch for sync,
    /// and returns the saved data.
    /// </summary>
    public IndiceProcessualData MergeAndSave(IEnumerable<IndiceProcessualItem> novosItens, FonteMerge fonte = FonteMerge.Auto) {
        lock (SaveLock) {
            // Loading with paraGravar makes a corrupt file abort the merge, rather than be
            // overwritten with only this batch.
            var atual = Load(paraGravar: true);
            // Stored records with no key or with an ignored type are filtered out here, so every
            // merge also prunes them from the file.
            var itens = atual.Items
                .Where(item => !string.IsNullOrWhiteSpace(item.NumeroEpol) || !string.IsNullOrWhiteSpace(item.NumeroProcesso))
                .Where(item => !TipoIgnorado(item.Tipo))
                .ToList();

            // An ePol batch is treated as the full list. Every stored record is first marked out
            // of it, and records matched again are switched back in progress by Mesclar, so
            // unmatched records keep the "Fora da lista ePol" status.
            if (fonte == FonteMerge.Epol) {
                foreach (var antigo in itens) {
                    antigo.EmAndamentoEpol = false;
                    antigo.StatusEpol = "Fora da lista ePol";
                }
            }

            foreach (var novo in novosItens) {
                if (novo is null || TipoIgnorado(novo.Tipo)) {
                    continue;
                }

                // Keys are compared after normalization, so "2023/1234" and "2023.0001234" match.
                // An item with neither key cannot be placed and is skipped.
                var chaveEpol = NormalizarEpol(novo.NumeroEpol);
                var chaveProcesso = NormalizarProcesso(novo.NumeroProcesso);
                if (string.IsNullOrWhiteSpace(chaveEpol) && string.IsNullOrWhiteSpace(chaveProcesso)) {
                    continue;
                }

                // This is a linear search that matches on either key and takes the first hit.
                // Items added earlier in this same batch are in the list too, so a repeated item
                // merges into its first copy instead of being added twice.
                var existente = itens.FirstOrDefault(item =>
                    (!string.IsNullOrWhiteSpace(chaveEpol) && NormalizarEpol(item.NumeroEpol) == chaveEpol) ||
                    (!string.IsNullOrWhiteSpace(chaveProcesso) && NormalizarProcesso(item.NumeroProcesso) == chaveProcesso));

                // The caller's own object is cleaned in place and stored, so the caller sees these
                // changes.
                if (existente is null) {
                    novo.NumeroEpol = Limpar(novo.NumeroEpol);
                    novo.Tipo = Limpar(novo.Tipo);
                    novo.NumeroProcesso = Limpar(novo.NumeroProcesso);
                    novo.Vencimento = Limpar(novo.Vencimento);
                    novo.Subsecao = Limpar(novo.Subsecao);
                    novo.Vara = Limpar(novo.Vara);
                    novo.EpolUrl = Limpar(novo.EpolUrl);
                    novo.EpolCaseId = Limpar(novo.EpolCaseId);
                    novo.PjeUrl = Limpar(novo.PjeUrl);
                    novo.StatusEpol = Limpar(novo.StatusEpol);
                    novo.Origem = Limpar(novo.Origem);
                    novo.EmAndamentoEpol = DefinirEmAndamento(novo, fonte);
                    novo.EmAndamentoPje = DefinirEmAndamentoPje(novo, fonte);
                    novo.UltimaVerificacao = DateTime.Now;
                    itens.Add(novo);
                } else {
                    Mesclar(existente, novo, fonte);
                }
            }

            // Records with an ePol number come first, ordered by ePol key, and records with only a
            // process number follow, ordered by process key.
            atual.Items = itens
                .OrderBy(item => string.IsNullOrWhiteSpace(item.NumeroEpol) ? 1 : 0)
                .ThenBy(item => NormalizarEpol(item.NumeroEpol))
                .ThenBy(item => NormalizarProcesso(item.NumeroProcesso))
                .ToList();
            Save(atual);
            // Runs only when a sync service instance exists, and it receives the caller's sequence
            // as given, including entries the loop skipped.
            DataSyncService.Instance?.EnqueueIndicePush(novosItens);
            return atual;
        }
    }

    /// <summary>
    /// Aplica o índice fornecido pela organização (empacotado na release).
    ///
    /// Insere exclusivamente registros ainda não cadastrados; para registro
    /// já existente apenas preenche, por campo, informações ausentes no
    /// cadastro local (referências de urls/processos etc.), nunca sobrescrevendo
    /// dado digitado. Não publica nuvem: atualiza apenas a cópia local.
    /// Retorna a quantidade de linhas acrescentadas ou que receberam preenchimento.
    /// </summary>
    public int MergeBundledAndSave(IEnumerable<IndiceProcessualItem> bundledItems) {
        lock (SaveLock) {
            var atual = Load(paraGravar: true);
            var itens = atual.Items
                .Where(item => item is not null)
                .Where(item => !string.IsNullOrWhiteSpace(item.NumeroEpol) || !string.IsNullOrWhiteSpace(item.NumeroProcesso))
                .Where(item => !TipoIgnorado(item.Tipo))
                .ToList();

            // Both maps compare keys case-insensitively. When two records share a key, the one
            // indexed last wins.
            var byEpol = new Dictionary<string, IndiceProcessualItem>(StringComparer.OrdinalIgnoreCase);
            var byProcess = new Dictionary<string, IndiceProcessualItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in itens) {
                IndexItem(item, byEpol, byProcess);
            }

            var changes = 0;
            foreach (var bundled in bundledItems.Where(item => item is not null)) {
                if (TipoIgnorado(bundled.Tipo)) {
                    continue;
                }

                var chaveEpol = NormalizarEpol(bundled.NumeroEpol);
                var chaveProcesso = NormalizarProcesso(bundled.NumeroProcesso);
                if (string.IsNullOrWhiteSpace(chaveEpol) && string.IsNullOrWhiteSpace(chaveProcesso)) {
                    continue;
                }

                IndiceProcessualItem? existente = null;
                // The ePol key is tried first, and the process key is looked up only when the ePol
                // lookup finds nothing.
                if (!string.IsNullOrWhiteSpace(chaveEpol)) {
                    byEpol.TryGetValue(chaveEpol, out existente);
                }

                if (existente is null && !string.IsNullOrWhiteSpace(chaveProcesso)) {
                    byProcess.TryGetValue(chaveProcesso, out existente);
                }

                if (existente is null) {
                    NormalizeBundledItem(bundled);
                    itens.Add(bundled);
                    // Indexing the inserted record makes a later duplicate in the same bundle fill
                    // its gaps instead of being inserted again.
                    IndexItem(bundled, byEpol, byProcess);
                    changes++;
                } else if (MergeBundledFields(existente, bundled)) {
                    // Filling may have given the record a key it lacked, so it is indexed again
                    // under its current keys.
                    IndexItem(existente, byEpol, byProcess);
                    changes++;
                }
            }

            // With nothing changed the file is left untouched, including its LastUpdated stamp.
            if (changes == 0) {
                return 0;
            }

            atual.Items = itens
                .OrderBy(item => string.IsNullOrWhiteSpace(item.NumeroEpol) ? 1 : 0)
                .ThenBy(item => NormalizarEpol(item.NumeroEpol))
                .ThenBy(item => NormalizarProcesso(item.NumeroProcesso))
                .ToList();
            Save(atual);
            return changes;
        }
    }

    /// <summary>
    /// Registers the record under each non-blank normalized key, replacing any record already
    /// stored under that key.
    /// </summary>
    private static void IndexItem(
        IndiceProcessualItem item,
        IDictionary<string, IndiceProcessualItem> byEpol,
        IDictionary<string, IndiceProcessualItem> byProcess) {
        var chaveEpol = NormalizarEpol(item.NumeroEpol);
        var chaveProcesso = NormalizarProcesso(item.NumeroProcesso);
        if (!string.IsNullOrWhiteSpace(chaveEpol)) {
            byEpol[chaveEpol] = item;
        }

        if (!string.IsNullOrWhiteSpace(chaveProcesso)) {
            byProcess[chaveProcesso] = item;
        }
    }

    /// <summary>
    /// Cleans the text fields the way MergeAndSave does but keeps the in-progress flags as given.
    /// It stamps the current time only when UltimaVerificacao still holds the default
    /// DateTime.MinValue.
    /// </summary>
    private static void NormalizeBundledItem(IndiceProcessualItem item) {
        item.Tipo = Limpar(item.Tipo);
        item.NumeroEpol = Limpar(item.NumeroEpol);
        item.NumeroProcesso = Limpar(item.NumeroProcesso);
        item.Vencimento = Limpar(item.Vencimento);
        item.Subsecao = Limpar(item.Subsecao);
        item.Vara = Limpar(item.Vara);
        item.EpolUrl = Limpar(item.EpolUrl);
        item.EpolCaseId = Limpar(item.EpolCaseId);
        item.PjeUrl = Limpar(item.PjeUrl);
        item.StatusEpol = Limpar(item.StatusEpol);
        item.Origem = Limpar(item.Origem);
        if (item.UltimaVerificacao == DateTime.MinValue) {
            item.UltimaVerificacao = DateTime.Now;
        }
    }

    /// <summary>
    /// Preenche campos vazios do registro local com os do pacote de
    /// referência. Campo já preenchido no cadastro nunca é sobrescrito;
    /// a única união é das marcas de Origem. Retorna se houve alteração.
    /// </summary>
    private static bool MergeBundledFields(IndiceProcessualItem local, IndiceProcessualItem bundled) {
        var changed = false;

        // Each call sets a field only when its cleaned local value is blank and the cleaned
        // bundled value is not, and it reports whether it assigned anything.
        changed |= FillIfEmpty(local.Tipo, bundled.Tipo, value => local.Tipo = value);
        changed |= FillIfEmpty(local.NumeroEpol, bundled.NumeroEpol, value => local.NumeroEpol = value);
        changed |= FillIfEmpty(local.NumeroProcesso, bundled.NumeroProcesso, value => local.NumeroProcesso = value);
        changed |= FillIfEmpty(local.Vencimento, bundled.Vencimento, value => local.Vencimento = value);
        changed |= FillIfEmpty(local.Subsecao, bundled.Subsecao, value => local.Subsecao = value);
        changed |= FillIfEmpty(local.Vara, bundled.Vara, value => local.Vara = value);
        changed |= FillIfEmpty(local.EpolUrl, bundled.EpolUrl, value => local.EpolUrl = value);
        changed |= FillIfEmpty(local.EpolCaseId, bundled.EpolCaseId, value => local.EpolCaseId = value);
        changed |= FillIfEmpty(local.PjeUrl, bundled.PjeUrl, value => local.PjeUrl = value);
        changed |= FillIfEmpty(local.StatusEpol, bundled.StatusEpol, value => local.StatusEpol = value);

        // Origem tags are united, so local "Planilha" and bundled "PJe" become "PJe+Planilha". The
        // record counts as changed only when the resulting text differs ordinally from the old
        // one.
        var origem = MesclarOrigem(local.Origem, bundled.Origem);
        if (!string.Equals(local.Origem, origem, StringComparison.Ordinal)) {
            local.Origem = origem;
            changed = true;
        }

        // The flags only go from false to true here, so a bundled false never clears a local true.
        if (!local.EmAndamentoEpol && bundled.EmAndamentoEpol) {
            local.EmAndamentoEpol = true;
            changed = true;
        }

        if (!local.EmAndamentoPje && bundled.EmAndamentoPje) {
            local.EmAndamentoPje = true;
            changed = true;
        }

        // The later of the two verification times is kept.
        if (bundled.UltimaVerificacao > local.UltimaVerificacao) {
            local.UltimaVerificacao = bundled.UltimaVerificacao;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// A local value made only of whitespace counts as empty, and the bundled value is stored in
    /// its cleaned form.
    /// </summary>
    private static bool FillIfEmpty(string? local, string? bundled, Action<string?> assign) {
        if (!string.IsNullOrWhiteSpace(Limpar(local))) {
            return false;
        }

        var value = Limpar(bundled);
        if (string.IsNullOrWhiteSpace(value)) {
            return false;
        }

        assign(value);
        return true;
    }

    /// <summary>
    /// Atualiza a memória do PJe com a página atual.
    /// </summary>
    public IndiceProcessualData MergePjeSnapshotAndSave(
        IEnumerable<IndiceProcessualItem> novosItens,
        string? subsecaoAlvo = null) {
        // Takes the current PJe page as the full truth for its subsection: stored records in scope
        // lose their PJe markers, and the records on the page get them back.
        lock (SaveLock) {
            var atual = Load(paraGravar: true);
            var itens = atual.Items
                .Where(item => !string.IsNullOrWhiteSpace(item.NumeroEpol) || !string.IsNullOrWhiteSpace(item.NumeroProcesso))
                .Where(item => !TipoIgnorado(item.Tipo))
                .ToList();
            var novos = novosItens
                .Where(item => item is not null)
                .Where(item => !TipoIgnorado(item.Tipo))
                .Where(item => !string.IsNullOrWhiteSpace(item.NumeroEpol) || !string.IsNullOrWhiteSpace(item.NumeroProcesso))
                .ToList();

            // Scope is compared without accents or case. With a null or blank target, every stored
            // record is in scope.
            var escopo = NormalizeSearch(subsecaoAlvo);

            // Records in scope are reset to not in progress on PJe, with no PJe URL and the "PJe"
            // tag removed. A record absent from the page ends in that state, while one present
            // gets its markers back below.
            foreach (var item in itens.Where(item => ItemNoEscopoPje(item, escopo))) {
                item.EmAndamentoPje = false;
                item.PjeUrl = null;
                item.Origem = RemoverOrigem(item.Origem, "PJe");
            }

            foreach (var novo in novos) {
                // Tagging the incoming item before matching lets Mesclar carry the PJe flag and
                // the "PJe" tag onto the stored record.
                novo.EmAndamentoPje = true;
                novo.Origem = MesclarOrigem(novo.Origem, "PJe");
                var chaveEpol = NormalizarEpol(novo.NumeroEpol);
                var chaveProcesso = NormalizarProcesso(novo.NumeroProcesso);
                if (string.IsNullOrWhiteSpace(chaveEpol) && string.IsNullOrWhiteSpace(chaveProcesso)) {
                    continue;
                }

                var existente = itens.FirstOrDefault(item =>
                    (!string.IsNullOrWhiteSpace(chaveEpol) && NormalizarEpol(item.NumeroEpol) == chaveEpol) ||
                    (!string.IsNullOrWhiteSpace(chaveProcesso) && NormalizarProcesso(item.NumeroProcesso) == chaveProcesso));

                // Unlike MergeAndSave, the flags are not recomputed for a new record.
                // EmAndamentoPje is the true value set above, and EmAndamentoEpol stays as given.
                if (existente is null) {
                    novo.NumeroEpol = Limpar(novo.NumeroEpol);
                    novo.Tipo = Limpar(novo.Tipo);
                    novo.NumeroProcesso = Limpar(novo.NumeroProcesso);
                    novo.Vencimento = Limpar(novo.Vencimento);
                    novo.Subsecao = Limpar(novo.Subsecao);
                    novo.Vara = Limpar(novo.Vara);
                    novo.EpolUrl = Limpar(novo.EpolUrl);
                    novo.EpolCaseId = Limpar(novo.EpolCaseId);
                    novo.PjeUrl = Limpar(novo.PjeUrl);
                    novo.StatusEpol = Limpar(novo.StatusEpol);
                    novo.Origem = Limpar(novo.Origem);
                    novo.UltimaVerificacao = DateTime.Now;
                    itens.Add(novo);
                } else {
                    Mesclar(existente, novo, FonteMerge.Pje);
                }
            }

            atual.Items = itens
                .OrderBy(item => string.IsNullOrWhiteSpace(item.NumeroEpol) ? 1 : 0)
                .ThenBy(item => NormalizarEpol(item.NumeroEpol))
                .ThenBy(item => NormalizarProcesso(item.NumeroProcesso))
                .ToList();
            Save(atual);
            // Queues the filtered list, so null, ignored and keyless entries are not passed on.
            DataSyncService.Instance?.EnqueueIndicePush(novos);
            return atual;
        }
    }

    /// <summary>
    /// Copies an incoming record onto a stored one. For spreadsheet-only input (a Planilha source,
    /// or an incoming Origem that is exactly "Planilha") it only fills blank fields, and otherwise
    /// any non-blank incoming value wins.
    /// </summary>
    private static void Mesclar(IndiceProcessualItem destino, IndiceProcessualItem origem, FonteMerge fonte) {
        var somentePlanilha = fonte == FonteMerge.Planilha || OrigemEhSomentePlanilha(origem);
        destino.Tipo = somentePlanilha ? PreencherSeVazio(destino.Tipo, origem.Tipo) : Preferir(destino.Tipo, origem.Tipo);
        destino.NumeroEpol = somentePlanilha ? PreencherSeVazio(destino.NumeroEpol, origem.NumeroEpol) : Preferir(destino.NumeroEpol, origem.NumeroEpol);
        destino.NumeroProcesso = somentePlanilha ? PreencherSeVazio(destino.NumeroProcesso, origem.NumeroProcesso) : Preferir(destino.NumeroProcesso, origem.NumeroProcesso);
        // Under an ePol merge the due date is replaced outright, even by a blank value, which
        // clears it. Other sources follow the fill-or-prefer rule.
        destino.Vencimento = fonte == FonteMerge.Epol
            ? Limpar(origem.Vencimento)
            : somentePlanilha
                ? PreencherSeVazio(destino.Vencimento, origem.Vencimento)
                : Preferir(destino.Vencimento, origem.Vencimento);
        destino.Subsecao = somentePlanilha ? PreencherSeVazio(destino.Subsecao, origem.Subsecao) : Preferir(destino.Subsecao, origem.Subsecao);
        destino.Vara = somentePlanilha ? PreencherSeVazio(destino.Vara, origem.Vara) : Preferir(destino.Vara, origem.Vara);
        destino.EpolUrl = somentePlanilha ? PreencherSeVazio(destino.EpolUrl, origem.EpolUrl) : Preferir(destino.EpolUrl, origem.EpolUrl);
        destino.EpolCaseId = somentePlanilha ? PreencherSeVazio(destino.EpolCaseId, origem.EpolCaseId) : Preferir(destino.EpolCaseId, origem.EpolCaseId);
        destino.PjeUrl = somentePlanilha ? PreencherSeVazio(destino.PjeUrl, origem.PjeUrl) : Preferir(destino.PjeUrl, origem.PjeUrl);
        // Flags are combined with OR, so Mesclar never clears them. In this class only the ePol
        // reset in MergeAndSave and the scope clear in MergePjeSnapshotAndSave turn them off.
        destino.EmAndamentoEpol = DefinirEmAndamento(origem, fonte) || destino.EmAndamentoEpol;
        // Under an ePol merge the flag above is always true, so a blank incoming status becomes
        // "Em andamento" and replaces the "Fora da lista ePol" set before the loop.
        destino.StatusEpol = fonte == FonteMerge.Epol && string.IsNullOrWhiteSpace(Limpar(origem.StatusEpol)) && destino.EmAndamentoEpol
            ? "Em andamento"
            : somentePlanilha
                ? PreencherSeVazio(destino.StatusEpol, origem.StatusEpol)
                : Preferir(destino.StatusEpol, origem.StatusEpol);
        destino.EmAndamentoPje = DefinirEmAndamentoPje(origem, fonte) || destino.EmAndamentoPje;
        // The tags are united in both modes, so spreadsheet-only input still adds its own tag.
        destino.Origem = MesclarOrigem(destino.Origem, origem.Origem);
        destino.UltimaVerificacao = DateTime.Now;
    }

    /// <summary>
    /// Prefers the new value: with current "1ª Vara", a blank new value keeps "1ª Vara", while the
    /// new value " 2ª  Vara " gives "2ª Vara".
    /// </summary>
    private static string? Preferir(string? atual, string? novo) {
        var limpoNovo = Limpar(novo);
        return string.IsNullOrWhiteSpace(limpoNovo) ? Limpar(atual) : limpoNovo;
    }

    /// <summary>
    /// Keeps the current value: the new one is used only when the cleaned current value is blank.
    /// </summary>
    private static string? PreencherSeVazio(string? atual, string? novo) {
        var limpoAtual = Limpar(atual);
        return !string.IsNullOrWhiteSpace(limpoAtual) ? limpoAtual : Limpar(novo);
    }

    /// <summary>
    /// The checks run in order, so Planilha yields false even when the status reads in progress.
    /// Auto falls back to the item's flag and then to a status such as "em andamento (prazo)",
    /// which is found after accents are stripped and the text is uppercased.
    /// </summary>
    private static bool DefinirEmAndamento(IndiceProcessualItem item, FonteMerge fonte) {
        if (fonte == FonteMerge.Planilha) {
            return false;
        }

        if (fonte == FonteMerge.Epol) {
            return true;
        }

        if (item.EmAndamentoEpol) {
            return true;
        }

        return NormalizeSearch(item.StatusEpol).Contains("EM ANDAMENTO", StringComparison.Ordinal);
    }

    /// <summary>
    /// The PJe flag is set by a PJe source, by the item's own flag, or by a whole "PJe" tag in its
    /// Origem.
    /// </summary>
    private static bool DefinirEmAndamentoPje(IndiceProcessualItem item, FonteMerge fonte) {
        return fonte == FonteMerge.Pje || item.EmAndamentoPje || OrigemContem(item.Origem, "PJe");
    }

    /// <summary>
    /// Splits both values on '+', trims, drops duplicates case-insensitively (the first spelling is
    /// kept), sorts and rejoins. "Planilha + PJe" with "pje" gives "PJe+Planilha", and two blank
    /// inputs give null.
    /// </summary>
    private static string? MesclarOrigem(string? atual, string? nova) {
        var partes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var origem in new[] { atual, nova }) {
            foreach (var parte in (origem ?? string.Empty).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                partes.Add(parte);
            }
        }

        return partes.Count == 0 ? null : string.Join("+", partes.OrderBy(parte => parte));
    }

    /// <summary>
    /// Removes every case-insensitive match of the tag. "PJe+Planilha" becomes "Planilha", and
    /// "PJe" alone becomes null rather than an empty string.
    /// </summary>
    private static string? RemoverOrigem(string? atual, string origemParaRemover) {
        var partes = (atual ?? string.Empty)
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(parte => !parte.Equals(origemParaRemover, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(parte => parte)
            .ToList();
        return partes.Count == 0 ? null : string.Join("+", partes);
    }

    /// <summary>
    /// Matches whole tags only, so a tag "PJe2" does not count as "PJe".
    /// </summary>
    private static bool OrigemContem(string? origem, string fonte) {
        return (origem ?? string.Empty)
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(parte => parte.Equals(fonte, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ItemNoEscopoPje(IndiceProcessualItem item, string escopo) {
        // A blank scope puts the whole index in scope.
        if (string.IsNullOrWhiteSpace(escopo)) {
            return true;
        }

        var subsecaoItem = NormalizeSearch(item.Subsecao);
        // Correspondência exata de Subseção (após normalização): remover apenas
        // itens da Subseção alvo sem tocar em outra seção com nome parecido.
        return subsecaoItem.Equals(escopo, StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns non-breaking spaces into spaces, collapses each run of whitespace to one space and
    /// trims, so "  Vara   Federal\t" becomes "Vara Federal". Text that is blank after cleaning
    /// becomes null.
    /// </summary>
    private static string? Limpar(string? valor) {
        if (string.IsNullOrWhiteSpace(valor)) {
            return null;
        }

        var limpo = Regex.Replace(valor.Replace('\u00A0', ' '), @"\s+", " ").Trim();
        return string.IsNullOrWhiteSpace(limpo) ? null : limpo;
    }

    /// <summary>
    /// Finds a year 20xx followed by '.' or '/' and one to eight digits, then pads the number to
    /// seven digits: "IPL 2023/1234" gives "2023.0001234". If nothing matches, for example when
    /// nine or more digits follow, the cleaned text itself is the key.
    /// </summary>
    internal static string NormalizarEpol(string? valor) {
        var limpo = Limpar(valor) ?? string.Empty;
        var match = Regex.Match(limpo, @"\b(20\d{2})[./](\d{1,8})\b");
        return match.Success
            ? $"{match.Groups[1].Value}.{match.Groups[2].Value.PadLeft(7, '0')}"
            : limpo;
    }

    /// <summary>
    /// Extracts the first run in the 7-2.4.1.2.4 digit layout, so "Proc. 0001234-56.2023.4.03.6100
    /// (PJe)" gives "0001234-56.2023.4.03.6100". A bare run of digits does not match and is
    /// compared as cleaned text.
    /// </summary>
    internal static string NormalizarProcesso(string? valor) {
        var limpo = Limpar(valor) ?? string.Empty;
        var match = Regex.Match(limpo, @"\b\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}\b");
        return match.Success ? match.Value : limpo;
    }

    /// <summary>
    /// The comparison is done after cleaning and uppercasing, so " mp " is ignored as well.
    /// </summary>
    private static bool TipoIgnorado(string? tipo) {
        var tipoNormalizado = (Limpar(tipo) ?? string.Empty).ToUpperInvariant();
        return tipoNormalizado == "MP" || tipoNormalizado == "CP";
    }

    /// <summary>
    /// Only an Origem that is "Planilha" alone qualifies, so "Planilha+PJe" goes through the
    /// prefer-new path.
    /// </summary>
    private static bool OrigemEhSomentePlanilha(IndiceProcessualItem item) {
        return (Limpar(item.Origem) ?? string.Empty).Equals("Planilha", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decomposes the text and drops combining marks before uppercasing, so "São Paulo" becomes
    /// "SAO PAULO" and "ç" becomes "C".
    /// </summary>
    private static string NormalizeSearch(string? valor) {
        return new string((Limpar(valor) ?? string.Empty).Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            .ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Aplica o delta remoto de forma idempotente: insere registros ausentes e
    /// preenche apenas campos vazios de registros existentes, exatamente como
    /// uma mesclagem por lacuna (MergeBundledAndSave). Retorna os registros
    /// inseridos ou alterados.
    /// </summary>
    public IReadOnlyList<IndiceProcessualItem> ApplyRemoteDelta(IEnumerable<IndiceProcessualItem> remoteItems) {
        lock (SaveLock) {
            var atual = Load(paraGravar: true);
            var itens = atual.Items
                .Where(item => item is not null)
                .Where(item => !string.IsNullOrWhiteSpace(item.NumeroEpol) || !string.IsNullOrWhiteSpace(item.NumeroProcesso))
                .Where(item => !TipoIgnorado(item.Tipo))
                .ToList();

            var byEpol = new Dictionary<string, IndiceProcessualItem>(StringComparer.OrdinalIgnoreCase);
            var byProcess = new Dictionary<string, IndiceProcessualItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in itens) {
                IndexItem(item, byEpol, byProcess);
            }

            // A record inserted here is the remote object itself after cleaning, and a filled
            // record is the stored one. A stored record filled by two remote entries appears
            // twice.
            var changed = new List<IndiceProcessualItem>();
            foreach (var remoto in remoteItems.Where(i => i is not null)) {
                if (TipoIgnorado(remoto.Tipo)) {
                    continue;
                }
                var chaveEpol = NormalizarEpol(remoto.NumeroEpol);
                var chaveProcesso = NormalizarProcesso(remoto.NumeroProcesso);
                if (string.IsNullOrWhiteSpace(chaveEpol) && string.IsNullOrWhiteSpace(chaveProcesso)) {
                    continue;
                }

                IndiceProcessualItem? existente = null;
                if (!string.IsNullOrWhiteSpace(chaveEpol)) {
                    byEpol.TryGetValue(chaveEpol, out existente);
                }
                if (existente is null && !string.IsNullOrWhiteSpace(chaveProcesso)) {
                    byProcess.TryGetValue(chaveProcesso, out existente);
                }

                // Inserts and fills follow the same rules as MergeBundledAndSave, including
                // re-indexing, so duplicates within one delta collapse into a single record.
                if (existente is null) {
                    NormalizeBundledItem(remoto);
                    itens.Add(remoto);
                    IndexItem(remoto, byEpol, byProcess);
                    changed.Add(remoto);
                } else if (MergeBundledFields(existente, remoto)) {
                    IndexItem(existente, byEpol, byProcess);
                    changed.Add(existente);
                }
            }

            // Saves only when something changed. Unlike the other merges it does not call
            // DataSyncService, so applying a remote delta queues nothing.
            if (changed.Count > 0) {
                atual.Items = itens
                    .OrderBy(item => string.IsNullOrWhiteSpace(item.NumeroEpol) ? 1 : 0)
                    .ThenBy(item => NormalizarEpol(item.NumeroEpol))
                    .ThenBy(item => NormalizarProcesso(item.NumeroProcesso))
                    .ToList();
                Save(atual);
            }

            // An empty list means the file was not written.
            return changed;
        }
    }
}
