/*
 * Keeps a local JSON cache of process-mapping items in one file and combines it with new scan
 * results, completed-folder snapshots and remote deltas or removals. Items are matched by
 * BuildKey, which joins the normalized process number, jurisdiction and folder; all dictionaries
 * compare keys case-insensitively. Every merge or removal loads the file, rebuilds the item list,
 * re-sorts it and saves it while holding one static lock. The local merges and local removals then
 * queue the change on DataSyncService; the remote-apply methods do not. A separate file holds the
 * last diagnostic item list with its scope.
 */
using System.IO;
using System.Text.Json;

using SolvaLio.Models;

namespace SolvaLio.Services
{
    /// <summary>
    /// Instances carry no fields of their own, so every instance in the process shares the static
    /// options and serializes on the same MergeLock.
    /// </summary>
    public sealed class PjeMapeamentoStore
    {
        /// <summary>
        /// Used for both reading and writing, so the property names written by Save are the ones
        /// Load expects back.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Held by every merge and removal from its Load to its Save, so the sync thread and the
        /// window never save over each other's changes.
        /// </summary>
        private static readonly object MergeLock = new();

        /// <summary>
        /// The exception filter is evaluated before the catch is entered. With paraGravar true and
        /// a non-empty file, a read or parse error escapes to the merge method, which then exits
        /// inside its lock without saving. An empty file makes Deserialize throw on empty input,
        /// and its length of 0 lets the filter catch that.
        /// </summary>
        public PjeMapeamentoData Load(bool paraGravar = false)
        {
            // A missing or empty file yields an empty cache; so does a corrupt or unreadable one
            // for a reader, while a merge (paraGravar) throws rather than save over the cache it
            // could not read.
            try
            {
                if (!File.Exists(AppPaths.PjeMapeamentoPath))
                    return new PjeMapeamentoData();

                var json = File.ReadAllText(AppPaths.PjeMapeamentoPath);
                // A file that holds only the JSON literal null deserializes to null and also
                // becomes an empty cache.
                return JsonSerializer.Deserialize<PjeMapeamentoData>(json, JsonOptions) ?? new PjeMapeamentoData();
            }
            catch when (!paraGravar || new FileInfo(AppPaths.PjeMapeamentoPath).Length == 0)
            {
                return new PjeMapeamentoData();
            }
        }

        /// <summary>
        /// Overwrites the whole file with indented JSON and takes no lock itself; the merge and
        /// removal methods call it while they already hold MergeLock.
        /// </summary>
        public void Save(PjeMapeamentoData data)
        {
            AppPaths.EnsureAll();
            var json = JsonSerializer.Serialize(data, JsonOptions);
            File.WriteAllText(AppPaths.PjeMapeamentoPath, json);
        }

        /// <summary>
        /// Combines a batch of new items into the cache. With replaceScope, the matching cached
        /// entries are dropped before the batch is applied: every entry when subsecaoAlvo is blank,
        /// otherwise only that subsection's entries. The returned data is the object that was just
        /// saved.
        /// </summary>
        public PjeMapeamentoData MergeAndSave(IEnumerable<PjeMapeamentoItem> novosItens, string? subsecaoAlvo = null, bool replaceScope = false)
        {
            lock (MergeLock)
            {
                var atual = Load(paraGravar: true);
                // The batch is materialized once because it is walked by the loop below and then
                // handed again to the sync push.
                var novos = novosItens.ToList();
                var mapa = new Dictionary<string, PjeMapeamentoItem>(StringComparer.OrdinalIgnoreCase);

                // Executed items are not carried forward, and a cached item whose process number
                // normalizes to blank gets no key, so both kinds are left out of the saved file.
                foreach (var item in atual.Items.Where(i => !i.RemessaExecutada))
                {
                    var key = BuildKey(item);
                    if (!string.IsNullOrWhiteSpace(key))
                        mapa[key] = item;
                }

                // For example, replaceScope with subsecaoAlvo null empties the map, so after the
                // loop below only this batch remains.
                if (replaceScope && string.IsNullOrWhiteSpace(subsecaoAlvo))
                {
                    mapa.Clear();
                }
                else if (replaceScope)
                {
                    // Matches on either Jurisdicao or SubsecaoExibicao, ignoring case. With
                    // subsecaoAlvo "Campinas", an entry whose Jurisdicao is "CAMPINAS" is removed
                    // even if its SubsecaoExibicao differs.
                    var keysDoEscopo = mapa
                        .Where(kv =>
                            string.Equals(kv.Value.Jurisdicao, subsecaoAlvo, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(kv.Value.SubsecaoExibicao, subsecaoAlvo, StringComparison.OrdinalIgnoreCase))
                        .Select(kv => kv.Key)
                        .ToList();

                    foreach (var key in keysDoEscopo)
                        mapa.Remove(key);
                }

                foreach (var item in novos)
                {
                    var key = BuildKey(item);
                    if (string.IsNullOrWhiteSpace(key))
                        continue;

                    // RemoveProcesso drops every entry with the same normalized process in any
                    // jurisdiction or folder. It only affects entries already in the map, so a
                    // later item in this same batch with that process is added back.
                    if (item.RemessaExecutada)
                    {
                        // Executada no EPOL: remove o processo do cache local para que
                        // qualquer entrada antiga (com key diferente) também saia.
                        RemoveProcesso(mapa, item.Processo);
                        continue;
                    }

                    // The timestamp is set on the incoming object itself, and MergeItem copies it,
                    // so the stored entry always carries the time of this merge.
                    item.UltimaVerificacao = DateTime.Now;
                    // On a key collision the new item's non-blank fields win field by field, and
                    // blank ones fall back to the cached value.
                    mapa[key] = mapa.TryGetValue(key, out var existente)
                        ? MergeItem(existente, item)
                        : item;
                }

                // Sorting by jurisdiction, folder and process keeps the file order stable no
                // matter which order the dictionary yields.
                atual.Items = mapa.Values
                    .OrderBy(item => item.Jurisdicao)
                    .ThenBy(item => item.Pasta)
                    .ThenBy(item => item.Processo)
                    .ToList();
                atual.LastUpdated = DateTime.Now;
                Save(atual);

                // Runs after Save, still inside the lock, and sends the whole batch, including
                // executed items and items skipped for a blank key. It is skipped when no sync
                // service instance exists.
                DataSyncService.Instance?.EnqueueMapeamentoPush(novos);

                return atual;
            }
        }

        /// <summary>
        /// Sincronização completa de pastas concluídas.
        /// Ao contrário do <see cref="MergeAndSave"/>, este método aceita a lista vazia.
        /// É necessário para detectar processos que saíram das pastas indexadas e
        /// removê-los do cache.
        /// Pastas ainda incompletas preservam estritamente o cache existente.
        /// </summary>
        public PjeMapeamentoData MergeFolderSnapshotsAndSave(
            IEnumerable<PjeMapeamentoItem> novosItens,
            IEnumerable<PjePastaIndexacaoStatus> pastas)
        {
            lock (MergeLock)
            {
                var atual = Load(paraGravar: true);

                // A folder counts only when Concluida is set and both its jurisdiction and folder
                // are non-blank. For example, ("SP", "PCA/1", done) gives "SP|PCA/1", while a done
                // folder with a blank name gives "" and is filtered out.
                var pastasConcluidas = pastas
                    .Where(pasta => pasta.Concluida)
                    .Select(pasta => BuildFolderKey(pasta.Jurisdicao, pasta.Pasta))
                    .Where(key => !string.IsNullOrWhiteSpace(key))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Nenhuma pasta concluída: preserva o cache existente como está.
                if (pastasConcluidas.Count == 0)
                    return atual;

                // Besides executed items, this drops items outside the PCA scope that carry only
                // indexing data. Items in scope, and items with any piece or deadline data, are
                // kept.
                var cacheAtual = atual.Items
                    .Where(item => !item.RemessaExecutada)
                    .Where(item => PastaNoEscopoPca(item.Jurisdicao, item.Pasta) || !EhRegistroIndexacaoLeve(item))
                    .ToList();

                // Indexes the remaining cache by normalized process across all folders, keeping
                // the first item found for each process, so a new item can pick up details
                // recorded under another folder.
                var processosCacheNoEscopo = cacheAtual
                    .Where(item => !string.IsNullOrWhiteSpace(NormalizeProcesso(item.Processo)))
                    .GroupBy(item => NormalizeProcesso(item.Processo), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

                var mapa = new Dictionary<string, PjeMapeamentoItem>(StringComparer.OrdinalIgnoreCase);
                // Cached entries in completed folders are left out on purpose, and the snapshot
                // replaces them. For example, if "SP|PCA/1" is done, holds A in cache, and the
                // snapshot lists only C, the result has C and no A. An empty snapshot clears that
                // folder.
                foreach (var item in cacheAtual)
                {
                    if (!pastasConcluidas.Contains(BuildFolderKey(item.Jurisdicao, item.Pasta)))
                    {
                        var key = BuildKey(item);
                        if (!string.IsNullOrWhiteSpace(key))
                            mapa[key] = item;
                    }
                }

                // Only items in completed folders are taken. Items from incomplete folders are
                // ignored here, so their cached entries above stay exactly as they were.
                foreach (var item in novosItens)
                {
                    if (!pastasConcluidas.Contains(BuildFolderKey(item.Jurisdicao, item.Pasta)))
                        continue;

                    var key = BuildKey(item);
                    if (string.IsNullOrWhiteSpace(key))
                        continue;

                    item.UltimaVerificacao = DateTime.Now;
                    var valor = item;
                    var processoNormalizado = NormalizeProcesso(item.Processo);
                    // The merge source may sit in a different folder. Because this item's
                    // jurisdiction and folder are non-blank, Prefer keeps them, so the merged
                    // entry lands under the new key. The older entry stays under its own key if
                    // its folder is incomplete.
                    if (!string.IsNullOrWhiteSpace(processoNormalizado) &&
                        processosCacheNoEscopo.TryGetValue(processoNormalizado, out var existente))
                    {
                        valor = MergeItem(existente, item);
                    }

                    mapa[key] = valor;
                }

                atual.Items = mapa.Values
                    .OrderBy(item => item.Jurisdicao)
                    .ThenBy(item => item.Pasta)
                    .ThenBy(item => item.Processo)
                    .ToList();
                atual.LastUpdated = DateTime.Now;
                Save(atual);

                // Pushes the snapshot items as given, including those skipped above for an
                // incomplete folder or a blank key. When no folder is done, the method returns
                // before this point, so nothing is saved or pushed.
                DataSyncService.Instance?.EnqueueMapeamentoPush(novosItens);
                return atual;
            }
        }

        /// <summary>
        /// Aplica um delta recebido da nuvem ao cache local.
        /// Preserva itens locais que não constam no delta (merge, não substituição).
        /// </summary>
        public IReadOnlyList<PjeMapeamentoItem> ApplyRemoteDelta(IEnumerable<PjeMapeamentoItem> remoteItems)
        {
            // Unlike MergeAndSave, the index keeps executed items, so a remote delta can update or
            // delete them as well.
            lock (MergeLock)
            {
                var atual = Load(paraGravar: true);
                var indice = new Dictionary<string, PjeMapeamentoItem>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in atual.Items)
                {
                    var key = BuildKey(item);
                    if (!string.IsNullOrWhiteSpace(key))
                        indice[key] = item;
                }

                var merged = new List<PjeMapeamentoItem>();

                // The returned list reports what changed: merged or added items, and the remote
                // deletion markers for removed entries.
                foreach (var remote in remoteItems)
                {
                    if (remote == null) continue;

                    var key = BuildKey(remote);
                    if (string.IsNullOrWhiteSpace(key)) continue;

                    // A deletion for a key that is not cached falls back to the process number. If
                    // nothing matches either way, the marker is dropped and not reported.
                    if (remote.ServerDeleted)
                    {
                        if (indice.Remove(key))
                        {
                            merged.Add(remote);
                        }
                        else
                        {
                            // Key diferente no cache local.
                            // Remove por número de processo para cobrir o desvio de key.
                            var procNorm = NormalizeProcesso(remote.Processo);
                            if (!string.IsNullOrWhiteSpace(procNorm))
                            {
                                // This comparison is ordinal and case-sensitive. The remote marker
                                // is added once for each entry removed, so two stale keys for one
                                // process put the marker in the result twice.
                                var paraRemover = indice
                                    .Where(kv => NormalizeProcesso(kv.Value.Processo) == procNorm)
                                    .Select(kv => kv.Key)
                                    .ToList();
                                foreach (var k in paraRemover)
                                {
                                    indice.Remove(k);
                                    merged.Add(remote);
                                }
                            }
                        }
                        continue;
                    }

                    // The remote item plays the role of the new item in MergeItem, so its
                    // non-blank fields and its UltimaVerificacao replace the local ones.
                    if (indice.TryGetValue(key, out var existing))
                    {
                        var mesclado = MergeItem(existing, remote);
                        indice[key] = mesclado;
                        merged.Add(mesclado);
                    }
                    else
                    {
                        indice[key] = remote;
                        merged.Add(remote);
                    }
                }

                // The file is written only when something changed. Nothing is queued on
                // DataSyncService from this method.
                if (merged.Count > 0)
                {
                    atual.Items = indice.Values
                        .OrderBy(i => i.Jurisdicao)
                        .ThenBy(i => i.Pasta)
                        .ThenBy(i => i.Processo)
                        .ToList();
                    atual.LastUpdated = DateTime.Now;
                    Save(atual);
                }

                return merged;
            }
        }

        /// <summary>
        /// Removes every cached entry whose key equals the given item's key, ignoring case. It
        /// reports the count removed and queues the removal for sync only when the count is above
        /// zero.
        /// </summary>
        public PjeMapeamentoData RemoveAndSave(PjeMapeamentoItem item, out int removedCount)
        {
            lock (MergeLock)
            {
                removedCount = 0;
                var key = BuildKey(item);
                // This uses the lenient Load. An unreadable file yields an empty cache, RemoveAll
                // finds nothing, and the count stays 0, so Save never runs over the unreadable
                // file.
                var atual = Load();
                if (string.IsNullOrWhiteSpace(key))
                    return atual;

                // Each cached entry's key is rebuilt here, so entries that differ only in letter
                // case or in surrounding spaces of jurisdiction or folder count as the same key.
                removedCount = atual.Items.RemoveAll(existing => string.Equals(BuildKey(existing), key, StringComparison.OrdinalIgnoreCase));
                if (removedCount > 0)
                {
                    atual.LastUpdated = DateTime.Now;
                    Save(atual);
                    // Sends the key along with the item's process and E-pol numbers, so the
                    // receiver can match by any of them, as ApplyRemoteRemoval does.
                    DataSyncService.Instance?.EnqueueMapeamentoRemoval(key, item.ProcessoNumero, item.NumeroEpolExibicao, "REMOVIDO");
                }

                return atual;
            }
        }

        /// <summary>
        /// Applies a removal that came from sync. An item matches if any one of the three checks
        /// below succeeds, and the result is saved only when at least one item was removed.
        /// </summary>
        public PjeMapeamentoData ApplyRemoteRemoval(string? itemKey, string? processo, string? numeroEpol, out int removedCount)
        {
            lock (MergeLock)
            {
                removedCount = 0;
                var atual = Load();

                var procDigits = string.IsNullOrWhiteSpace(processo) ? "" : NormalizeProcesso(processo);
                // Only letters and digits are kept, so "123/2024-SR" becomes "1232024SR" and
                // matches regardless of punctuation.
                var epolNorm = string.IsNullOrWhiteSpace(numeroEpol) ? "" : new string((numeroEpol ?? "").Where(char.IsLetterOrDigit).ToArray());

                // NumeroEpolExibicao is used only when AposX is null, not when it is empty. A
                // blank itemKey, processo or numeroEpol disables its own check.
                removedCount = atual.Items.RemoveAll(item =>
                {
                    // 1ª tentativa: match exato por ItemKey
                    if (!string.IsNullOrWhiteSpace(itemKey) &&
                        string.Equals(BuildKey(item), itemKey, StringComparison.OrdinalIgnoreCase))
                        return true;

                    // 2ª tentativa: fallback por número de processo (ItemKey diferente)
                    if (!string.IsNullOrWhiteSpace(procDigits) &&
                        (NormalizeProcesso(item.Processo) == procDigits ||
                         NormalizeProcesso(item.ProcessoCompleto) == procDigits))
                        return true;

                    // 3ª tentativa: número E-pol (AposX)
                    if (!string.IsNullOrWhiteSpace(epolNorm) &&
                        string.Equals(new string((item.AposX ?? item.NumeroEpolExibicao ?? "").Where(char.IsLetterOrDigit).ToArray()), epolNorm, StringComparison.OrdinalIgnoreCase))
                        return true;

                    return false;
                });

                if (removedCount > 0)
                {
                    atual.LastUpdated = DateTime.Now;
                    Save(atual);
                }

                return atual;
            }
        }

        /// <summary>
        /// Returns "" when the process number is blank, and every caller treats that as "skip this
        /// item". For example, Processo "Proc. 0001234-56.2024.4.03.6100", Jurisdicao " Campinas ",
        /// Pasta "PCA/1" gives "0001234-56.2024.4.03.6100|Campinas|PCA/1". Letter case is kept, and
        /// the dictionaries ignore it.
        /// </summary>
        public static string BuildKey(PjeMapeamentoItem item)
        {
            var processo = NormalizeProcesso(item.Processo);
            if (string.IsNullOrWhiteSpace(processo))
                return string.Empty;

            return string.Join("|",
                processo,
                item.Jurisdicao?.Trim() ?? "",
                item.Pasta?.Trim() ?? "");
        }

        /// <summary>
        /// Returns "" unless both parts are non-blank. Since "" is never in the completed set, an
        /// item with a blank jurisdiction or folder is always treated as belonging to an incomplete
        /// folder.
        /// </summary>
        private static string BuildFolderKey(string? jurisdicao, string? pasta)
        {
            var jur = jurisdicao?.Trim() ?? "";
            var pastaLimpa = pasta?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(jur) || string.IsNullOrWhiteSpace(pastaLimpa))
                return "";

            return jur + "|" + pastaLimpa;
        }

        /// <summary>
        /// Jurisdictions containing "SAO PAULO" after accents are stripped are in scope only for
        /// the folder "DPF/PCA/SP". Any other jurisdiction is in scope when its folder starts with
        /// "PCA/".
        /// </summary>
        private static bool PastaNoEscopoPca(string? jurisdicao, string? pasta)
        {
            var jur = NormalizeScope(jurisdicao);
            // Spaces around slashes are removed after uppercasing, so "dpf / pca / sp" becomes
            // "DPF/PCA/SP".
            var pastaNormalizada = System.Text.RegularExpressions.Regex.Replace(NormalizeScope(pasta), @"\s*/\s*", "/");
            if (!jur.Contains("SAO PAULO", StringComparison.Ordinal))
                return pastaNormalizada.StartsWith("PCA/", StringComparison.Ordinal);

            return pastaNormalizada.Equals("DPF/PCA/SP", StringComparison.Ordinal);
        }

        /// <summary>
        /// True when none of the five piece and pendency text fields is set and
        /// PrazoManifestacaoDias has no value, that is, the item holds nothing beyond what indexing
        /// fills in.
        /// </summary>
        private static bool EhRegistroIndexacaoLeve(PjeMapeamentoItem item)
            => string.IsNullOrWhiteSpace(item.TemPecaDilatacaoPrazo)
               && string.IsNullOrWhiteSpace(item.DataPeca)
               && string.IsNullOrWhiteSpace(item.TituloPeca)
               && string.IsNullOrWhiteSpace(item.VerificacaoManifestacaoVersao)
               && string.IsNullOrWhiteSpace(item.TipoPendencia)
               && !item.PrazoManifestacaoDias.HasValue;

        /// <summary>
        /// Decomposes characters and drops their combining marks before uppercasing, so " São Paulo
        /// " becomes "SAO PAULO". Inner whitespace is left unchanged.
        /// </summary>
        private static string NormalizeScope(string? value)
        {
            var text = (value ?? string.Empty).Trim().Normalize(System.Text.NormalizationForm.FormD);
            var chars = text.Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray();
            return new string(chars).ToUpperInvariant();
        }

        /// <summary>
        /// The matching keys are copied to a list first because the dictionary cannot be modified
        /// while it is being enumerated.
        /// </summary>
        private static void RemoveProcesso(Dictionary<string, PjeMapeamentoItem> mapa, string? processo)
        {
            var processoNormalizado = NormalizeProcesso(processo);
            if (string.IsNullOrWhiteSpace(processoNormalizado))
                return;

            foreach (var key in mapa
                         .Where(kv => string.Equals(NormalizeProcesso(kv.Value.Processo), processoNormalizado, StringComparison.OrdinalIgnoreCase))
                         .Select(kv => kv.Key)
                         .ToList())
            {
                mapa.Remove(key);
            }
        }

        /// <summary>
        /// Builds a new object and changes neither input. Most text fields take the new value when
        /// it is non-blank and otherwise the existing one. Nullable numbers use new ?? existing.
        /// </summary>
        private static PjeMapeamentoItem MergeItem(PjeMapeamentoItem existente, PjeMapeamentoItem novo)
        {
            // When the new item carries a piece flag or a check version, DataPeca and TituloPeca
            // come from it even if blank. For example, an existing DataPeca "X" becomes blank.
            // ContextoConclusivo follows the new item only when its DecisaoContextual is set.
            // RemessaExecutada and EmAndamentoEpol are ORed, so once true they stay true.
            var novaDataOuPecaEspecifica = !string.IsNullOrWhiteSpace(novo.TemPecaDilatacaoPrazo) ||
                                           !string.IsNullOrWhiteSpace(novo.VerificacaoManifestacaoVersao);
            return new PjeMapeamentoItem
            {
                Jurisdicao = Prefer(novo.Jurisdicao, existente.Jurisdicao),
                Pasta = Prefer(novo.Pasta, existente.Pasta),
                Item = Prefer(novo.Item, existente.Item),
                Processo = Prefer(novo.Processo, existente.Processo),
                Classe = Prefer(novo.Classe, existente.Classe),
                Vara = Prefer(novo.Vara, existente.Vara),
                AposX = Prefer(novo.AposX, existente.AposX),
                TemPecaDilatacaoPrazo = Prefer(novo.TemPecaDilatacaoPrazo, existente.TemPecaDilatacaoPrazo),
                DataPeca = novaDataOuPecaEspecifica ? novo.DataPeca : Prefer(novo.DataPeca, existente.DataPeca),
                TituloPeca = novaDataOuPecaEspecifica ? novo.TituloPeca : Prefer(novo.TituloPeca, existente.TituloPeca),
                PrazoManifestacaoDias = novo.PrazoManifestacaoDias ?? existente.PrazoManifestacaoDias,
                TipoPendencia = Prefer(novo.TipoPendencia, existente.TipoPendencia),
                DocumentoPjeId = Prefer(novo.DocumentoPjeId, existente.DocumentoPjeId),
                DocumentoPjeUrl = Prefer(novo.DocumentoPjeUrl, existente.DocumentoPjeUrl),
                PrazoCotaDias = novo.PrazoCotaDias ?? existente.PrazoCotaDias,
                ConfiancaCota = Prefer(novo.ConfiancaCota, existente.ConfiancaCota),
                MotivoClassificacaoCota = Prefer(novo.MotivoClassificacaoCota, existente.MotivoClassificacaoCota),
                EtapaCota = Prefer(novo.EtapaCota, existente.EtapaCota),
                ErroCota = Prefer(novo.ErroCota, existente.ErroCota),
                EtapaArquivamento = Prefer(novo.EtapaArquivamento, existente.EtapaArquivamento),
                ErroArquivamento = Prefer(novo.ErroArquivamento, existente.ErroArquivamento),
                EventoGatilho = Prefer(novo.EventoGatilho, existente.EventoGatilho),
                DocumentoAncoraId = Prefer(novo.DocumentoAncoraId, existente.DocumentoAncoraId),
                DocumentoAncoraTitulo = Prefer(novo.DocumentoAncoraTitulo, existente.DocumentoAncoraTitulo),
                DocumentoAncoraTipo = Prefer(novo.DocumentoAncoraTipo, existente.DocumentoAncoraTipo),
                EstadoEpolContexto = Prefer(novo.EstadoEpolContexto, existente.EstadoEpolContexto),
                CheckpointContexto = Prefer(novo.CheckpointContexto, existente.CheckpointContexto),
                HistoricoContexto = Prefer(novo.HistoricoContexto, existente.HistoricoContexto),
                DecisaoContextual = Prefer(novo.DecisaoContextual, existente.DecisaoContextual),
                JustificativaContextual = Prefer(novo.JustificativaContextual, existente.JustificativaContextual),
                ConsistenciaPjeEpol = Prefer(novo.ConsistenciaPjeEpol, existente.ConsistenciaPjeEpol),
                ContextoConclusivo = !string.IsNullOrWhiteSpace(novo.DecisaoContextual) ? novo.ContextoConclusivo : existente.ContextoConclusivo,
                VerificacaoManifestacaoVersao = Prefer(novo.VerificacaoManifestacaoVersao, existente.VerificacaoManifestacaoVersao),
                DataUltimoMovimento = Prefer(novo.DataUltimoMovimento, existente.DataUltimoMovimento),
                UltimoMovimento = Prefer(novo.UltimoMovimento, existente.UltimoMovimento),
                Url = Prefer(novo.Url, existente.Url),
                DestinatarioManifestacao = Prefer(novo.DestinatarioManifestacao, existente.DestinatarioManifestacao),
                RemessaExecutada = novo.RemessaExecutada || existente.RemessaExecutada,
                StatusEpol = Prefer(novo.StatusEpol, existente.StatusEpol),
                EmAndamentoEpol = novo.EmAndamentoEpol || existente.EmAndamentoEpol,
                EpolUrl = Prefer(novo.EpolUrl, existente.EpolUrl),
                UltimaVerificacao = novo.UltimaVerificacao
            };
        }

        /// <summary>
        /// The result can be null when both inputs are blank or null; the null-forgiving operator
        /// only silences the compiler.
        /// </summary>
        private static string Prefer(string? novo, string? existente)
            => !string.IsNullOrWhiteSpace(novo) ? novo : existente!;

        /// <summary>
        /// Returns the first match of the numbered pattern, or else the trimmed input. For example,
        /// "Processo 0001234-56.2024.4.03.6100 (PJe)" gives "0001234-56.2024.4.03.6100", and " abc
        /// " gives "abc".
        /// </summary>
        private static string NormalizeProcesso(string? processo)
        {
            if (string.IsNullOrWhiteSpace(processo))
                return "";

            var match = System.Text.RegularExpressions.Regex.Match(
                processo,
                @"\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}");

            return match.Success ? match.Value : processo.Trim();
        }

        /// <summary>
        /// Overwrites the diagnostic file with the items, the scope and the current time. It takes
        /// no lock, and any failure is swallowed, so the caller never learns whether the write
        /// succeeded.
        /// </summary>
        public void SalvarUltimoDiagnostico(IEnumerable<PjeMapeamentoItem> itens, string escopo)
        {
            try
            {
                AppPaths.EnsureAll();
                var data = new PjeDiagnosticoData
                {
                    Timestamp = DateTime.Now,
                    Escopo = escopo,
                    Itens = itens.ToList()
                };
                var json = JsonSerializer.Serialize(data, JsonOptions);
                File.WriteAllText(AppPaths.UltimoDiagnosticoPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Returns null, with escopo null, when the file is missing, unreadable, unparsable or
        /// holds no items. The scope is set only together with a non-empty list.
        /// </summary>
        public List<PjeMapeamentoItem>? CarregarUltimoDiagnostico(out string? escopo)
        {
            escopo = null;
            try
            {
                if (!File.Exists(AppPaths.UltimoDiagnosticoPath)) return null;
                var json = File.ReadAllText(AppPaths.UltimoDiagnosticoPath);
                var data = JsonSerializer.Deserialize<PjeDiagnosticoData>(json, JsonOptions);
                // The null-conditional chain makes a null data object or a null list compare as
                // not greater than zero, so both fall through to the null return.
                if (data?.Itens?.Count > 0)
                {
                    escopo = data.Escopo;
                    return data.Itens;
                }
            }
            catch { }
            return null;
        }
    }
}
