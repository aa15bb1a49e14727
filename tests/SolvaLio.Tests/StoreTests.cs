/*
 * Exercises the file-backed stores under AppPaths through save, merge, remove and load round
 * trips. These include the PJe mapping, the process index, overdue items, both checkpoints,
 * history and settings. Most tests first save an empty data set, because every store instance
 * reads the same shared file, and earlier tests would otherwise leak items in. Other tests check
 * guards on that shared file: a truncated file must survive a failed write, and parallel local and
 * remote merges must lose nothing.
 */
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class StoreTests
{
    /// <summary>
    /// Default jurisdiction of Item and the key used to pick out Americana entries.
    /// </summary>
    private const string Americana = "Subseção Judiciária de Americana";

    /// <summary>
    /// Builds a pending Americana case in the DPF folder unless told otherwise; passing tipo: null
    /// yields an item with a blank pending type.
    /// </summary>
    private static PjeMapeamentoItem Item(string processo, string pasta = "PCA/DPF AMERICANA", string jurisdicao = Americana, string? tipo = "PRAZO_DEFERIDO_HOJE")
        => new() { Processo = processo, Jurisdicao = jurisdicao, Pasta = pasta, TipoPendencia = tipo };

    [Fact]
    public void MapeamentoMergeKeepsOtherScopesReplacesTargetAndPurgesForwardedCases()
    {
        var store = new PjeMapeamentoStore();
        store.Save(new PjeMapeamentoData());
        store.MergeAndSave(new[]
        {
            Item("5000001-11.2024.4.03.6134"),
            Item("5000002-22.2024.4.03.6143", jurisdicao: "Subseção Judiciária de Limeira"),
        });

        // A new value wins on the same key, blanks keep the stored value.
        var merged = store.MergeAndSave(new[] { new PjeMapeamentoItem { Processo = "5000001-11.2024.4.03.6134", Jurisdicao = Americana, Pasta = "PCA/DPF AMERICANA", Vara = "1ª Vara" } });
        // Exactly one Americana item means the second merge matched the first by key instead of
        // adding a new one.
        var americana = Assert.Single(merged.Items, i => i.Jurisdicao == Americana);
        // Vara comes from the new item, while TipoPendencia survives from the stored one because
        // the new item left it unset.
        Assert.Equal(("1ª Vara", "PRAZO_DEFERIDO_HOJE"), (americana.Vara, americana.TipoPendencia));

        // Replacing the Limeira scope (by its city name) drops its old items and keeps Americana.
        merged = store.MergeAndSave(new[] { Item("5000003-33.2024.4.03.6143", jurisdicao: "Subseção Judiciária de Limeira") }, "Limeira", replaceScope: true);
        // Limeira's 5000002 is gone and 5000003 is in, while Americana's 5000001 is untouched by
        // the scoped replace.
        Assert.Equal(new[] { "5000001-11.2024.4.03.6134", "5000003-33.2024.4.03.6143" }, merged.Items.Select(i => i.Processo).OrderBy(p => p));

        // A forwarded case leaves every folder and does not come back.
        var forwarded = Item("5000001-11.2024.4.03.6134", pasta: "PCA/OUTRA");
        // The flag, not the folder, drives the purge: this item sits in a different folder yet
        // still removes the case everywhere.
        forwarded.RemessaExecutada = true;
        merged = store.MergeAndSave(new[] { forwarded });
        Assert.DoesNotContain(merged.Items, i => i.Processo == "5000001-11.2024.4.03.6134");
        // Reloading from disk gives the same count, so the purge was saved and not only returned.
        Assert.Equal(merged.Items.Count, store.Load().Items.Count);
    }

    [Fact]
    public void FolderSnapshotsReplaceOnlyFinishedFolders()
    {
        var store = new PjeMapeamentoStore();
        store.Save(new PjeMapeamentoData());
        store.MergeAndSave(new[]
        {
            Item("5000001-11.2024.4.03.6134", pasta: "PCA/A"),
            Item("5000002-22.2024.4.03.6134", pasta: "PCA/B"),
        });

        // PCA/A is finished and PCA/B is not, which decides which folders the snapshot may
        // replace.
        var pastas = new[]
        {
            new PjePastaIndexacaoStatus { Jurisdicao = Americana, Pasta = "PCA/A", Concluida = true },
            new PjePastaIndexacaoStatus { Jurisdicao = Americana, Pasta = "PCA/B", Concluida = false },
        };
        // novo enters the finished folder with a blank type, and ignorado targets the unfinished
        // one.
        var novo = Item("5000009-99.2024.4.03.6134", pasta: "PCA/A", tipo: null);
        var ignorado = Item("5000008-88.2024.4.03.6134", pasta: "PCA/B");
        var data = store.MergeFolderSnapshotsAndSave(new[] { novo, ignorado }, pastas);

        // PCA/A now holds only the snapshot; PCA/B (unfinished) keeps its cache and ignores new items.
        Assert.Equal(new[] { "5000002-22.2024.4.03.6134", "5000009-99.2024.4.03.6134" }, data.Items.Select(i => i.Processo).OrderBy(p => p));

        // No finished folder: nothing changes.
        Assert.Equal(2, store.MergeFolderSnapshotsAndSave(Array.Empty<PjeMapeamentoItem>(), pastas.Skip(1)).Items.Count);
    }

    [Fact]
    public void IndiceMergesByEitherNumberAndEpolImportMarksMissingCases()
    {
        var store = new IndiceProcessualStore();
        store.Save(new IndiceProcessualData());
        // Seeds two IPL cases from the ePol side.
        store.MergeAndSave(new[]
        {
            new IndiceProcessualItem { NumeroEpol = "2024.0000001", Tipo = "IPL" },
            new IndiceProcessualItem { NumeroEpol = "2024.0000002", Tipo = "IPL" },
        }, IndiceProcessualStore.FonteMerge.Epol);

        // The PJe side brings the process of the first case, matched by its ePol number.
        store.MergeAndSave(new[] { new IndiceProcessualItem { NumeroEpol = "IPL 2024/1 - DPF/PCA/SP", NumeroProcesso = "5000001-11.2024.4.03.6134" } }, IndiceProcessualStore.FonteMerge.Pje);
        // A second ePol import lists only 2024.0000001, so 2024.0000002 stays in the index but is
        // marked as no longer in progress.
        var data = store.MergeAndSave(new[] { new IndiceProcessualItem { NumeroEpol = "2024.0000001", Tipo = "IPL" } }, IndiceProcessualStore.FonteMerge.Epol);

        // Two items means the PJe item written as "IPL 2024/1 - DPF/PCA/SP" was matched to
        // 2024.0000001 instead of being added as a third.
        Assert.Equal(2, data.Items.Count);
        var primeiro = data.Items.Single(i => i.NumeroEpol == "2024.0000001");
        // The process number from the PJe side survives the later ePol import that did not carry
        // it.
        Assert.Equal("5000001-11.2024.4.03.6134", primeiro.NumeroProcesso);
        Assert.True(primeiro.EmAndamentoEpol);
        Assert.False(data.Items.Single(i => i.NumeroEpol == "2024.0000002").EmAndamentoEpol);
    }

    [Fact]
    public void VencidoRemovalMatchesByIdTypeAndFlagWhenDueDateChanged()
    {
        var store = new EpolVencidosStore();
        var item = new EpolVencidoItem { NumeroEpol = "2024.0000001", Tipo = "IPL", Vencimento = "01/02/2025" };
        var tarefa = new EpolVencidoItem { NumeroEpol = "2024.0000001", Tipo = "IPL", Vencimento = "01/02/2025", IsTarefaPendente = true };
        // The two stored items differ only in IsTarefaPendente.
        store.Save(new EpolVencidosData { Items = { item, tarefa } });

        // The key keeps only the digits of the ePol number, then type, due date and the "caso"
        // kind, with two empty trailing fields.
        Assert.Equal("20240000001|IPL|01/02/2025|caso||", EpolVencidosStore.BuildKey(item));
        var stale = new EpolVencidoItem { NumeroEpol = "2024.0000001", Tipo = "IPL", Vencimento = "09/09/2025" };
        var data = store.RemoveAndSave(stale, out var removed);

        // stale no longer matches on due date, yet one item is removed, so removal falls back to
        // number, type and flag, and the task item is left.
        Assert.Equal(1, removed);
        Assert.True(Assert.Single(data.Items).IsTarefaPendente);
        // An empty item matches nothing and removes zero.
        store.RemoveAndSave(new EpolVencidoItem(), out removed);
        Assert.Equal(0, removed);
    }

    [Fact]
    public void CheckpointStagesOnlyMoveForward()
    {
        var cotas = new CotaMinisterialCheckpointStore();
        // Records a late stage with a PDF path and an error text.
        cotas.Save("doc1", "5000001-11.2024.4.03.6134", "2024.0000001", 90, CotaMinisterialEtapas.UploadConcluido, "a.pdf", "falhou");
        // A later save with an earlier stage and a "Processo "-prefixed number must not move the
        // checkpoint back.
        var cota = cotas.Save("doc1", "Processo 5000001-11.2024.4.03.6134", "2024.0000001", 90, CotaMinisterialEtapas.Detectada);
        // Stage and PDF path are kept while Erro is cleared to an empty string.
        Assert.Equal((CotaMinisterialEtapas.UploadConcluido, "a.pdf", ""), (cota.Etapa, cota.PdfPath, cota.Erro));

        // Uses a file in a fresh folder, so this checkpoint starts empty.
        var arquivamentos = new ArquivamentoCheckpointStore(Path.Combine(TestEnvironment.NewFolder(), "arq.json"));
        arquivamentos.Save("doc2", "5000002-22.2024.4.03.6134", "2024.0000002", ArquivamentoEtapas.PdfSalvo);
        arquivamentos.Save("doc2", "5000002-22.2024.4.03.6134", "2024.0000002", ArquivamentoEtapas.Detectado);
        // The lookup by "DOC2" finds "doc2", so the id match ignores case.
        Assert.Equal(ArquivamentoEtapas.PdfSalvo, arquivamentos.Find("DOC2", "5000002-22.2024.4.03.6134")!.Etapa);
        // The test expects the single PdfSalvo entry to be listed as pending an ePol update.
        Assert.Single(arquivamentos.FindPendingEpolUpdates());
    }

    [Fact]
    public void SaveOverADamagedFileFailsAndLeavesItWhileAnEmptyFileIsReplaced()
    {
        var arquivamentos = Path.Combine(TestEnvironment.NewFolder(), "arq.json");
        // Each pair is a store file and an action that writes a record for process 5000001 into
        // it.
        var gravacoes = new (string Path, Action Gravar)[]
        {
            (arquivamentos, () => new ArquivamentoCheckpointStore(arquivamentos).Save("doc", "5000001-11.2024.4.03.6134", "2024.0000001", ArquivamentoEtapas.PdfSalvo)),
            (AppPaths.CotasMinisteriaisPath, () => new CotaMinisterialCheckpointStore().Save("doc", "5000001-11.2024.4.03.6134", "2024.0000001", 90, CotaMinisterialEtapas.PdfSalvo)),
            (AppPaths.IndiceProcessualPath, () => new IndiceProcessualStore().MergeAndSave(new[] { new IndiceProcessualItem { NumeroEpol = "2024.0000001", NumeroProcesso = "5000001-11.2024.4.03.6134", Tipo = "IPL" } })),
            (AppPaths.PjeMapeamentoPath, () => new PjeMapeamentoStore().MergeAndSave(new[] { Item("5000001-11.2024.4.03.6134") })),
            (AppPaths.HistoryPath, () => new HistoryStore().Append(new OperationHistoryRecord { ProcessNumber = "5000001-11.2024.4.03.6134" })),
        };
        // A file cut short while another process wrote it.
        const string danificado = "{\"Items\":[{\"Processo\":\"5000009-99.2024.4.03.6134\"";
        try
        {
            foreach (var (path, gravar) in gravacoes)
            {
                File.WriteAllText(path, danificado);
                // Writing over truncated JSON must throw rather than replace what it cannot read.
                Assert.ThrowsAny<Exception>(gravar);
                // The damaged file keeps its exact bytes after the failed write.
                Assert.Equal(danificado, File.ReadAllText(path));

                // An empty file is treated as no data, so the same write now succeeds and replaces
                // it.
                File.WriteAllText(path, "");
                gravar();
                Assert.Contains("5000001-11.2024.4.03.6134", File.ReadAllText(path));
            }
        }
        finally
        {
            // Deleted so later tests that do not reset these files start without these records.
            foreach (var (path, _) in gravacoes)
                File.Delete(path);
        }
    }

    [Fact]
    public void ConcurrentLocalAndRemoteMergesKeepEveryItem()
    {
        new IndiceProcessualStore().Save(new IndiceProcessualData());
        new PjeMapeamentoStore().Save(new PjeMapeamentoData());

        // 40 parallel workers: even indexes merge locally and odd ones apply a remote delta, both
        // through fresh store instances on the same files.
        Parallel.For(0, 40, i =>
        {
            // Each worker gets its own process number; for example, i = 7 gives
            // "5000007-11.2024.4.03.6134".
            var processo = $"5{i:D6}-11.2024.4.03.6134";
            var indice = new[] { new IndiceProcessualItem { NumeroProcesso = processo, Tipo = "IPL" } };
            if (i % 2 == 0)
            {
                new IndiceProcessualStore().MergeAndSave(indice);
                new PjeMapeamentoStore().MergeAndSave(new[] { Item(processo) });
            }
            else
            {
                new IndiceProcessualStore().ApplyRemoteDelta(indice);
                new PjeMapeamentoStore().ApplyRemoteDelta(new[] { Item(processo) });
            }
        });

        // All 40 items present means no concurrent write overwrote another's.
        Assert.Equal(40, new IndiceProcessualStore().Load().Items.Count);
        Assert.Equal(40, new PjeMapeamentoStore().Load().Items.Count);
    }

    [Fact]
    public void PrazoQueueListsRemittancesWithoutManifestacao()
    {
        // Starts from no history, so only the records below feed the queue.
        File.Delete(AppPaths.HistoryPath);
        var history = new HistoryStore();
        // Only 2024.0000001 should stay queued. 0002 received a manifestação, 0003 failed and 0004
        // was resolved end to end.
        history.Append(new OperationHistoryRecord { OperationType = "Remessa ePol", EpolNumber = "2024.0000001", ProcessNumber = "P1", Result = "Sucesso" });
        history.Append(new OperationHistoryRecord { OperationType = "Remessa ePol", EpolNumber = "2024.0000002", ProcessNumber = "P2", Result = "Sucesso" });
        history.Append(new OperationHistoryRecord { OperationType = "Disponibilizar manifestação", EpolNumber = "2024.0000002", Result = "Sucesso" });
        history.Append(new OperationHistoryRecord { OperationType = "Remessa ePol", EpolNumber = "2024.0000003", Result = "Falha" });
        history.Append(new OperationHistoryRecord { OperationType = "Remessa ePol", EpolNumber = "2024.0000004", Result = "Sucesso" });
        history.Append(new OperationHistoryRecord { OperationType = EpolPrazoManager.TipoResolucaoEndToEnd, EpolNumber = "2024.0000004", Result = "Sucesso" });

        var fila = new EpolPrazoManager(history).ObterFilaPrazosAtivos();

        // The queued entry carries the process number from its remittance record.
        Assert.Equal(("2024.0000001", "P1"), (Assert.Single(fila).EpolNumber, fila[0].ProcessNumber));
    }

    [Fact]
    public void SettingsRoundTripAndMissingFileGivesDefaults()
    {
        // With no settings file, Load yields defaults, here ProxyMode "OS".
        File.Delete(AppPaths.SettingsPath);
        var store = new SettingsStore();
        Assert.Equal("OS", store.Load().ProxyMode);

        var settings = new AppSettings { ProxyMode = "Sem proxy" };
        settings.Favorites.Add(new FavoritePreset { Name = "Furto", SubjectFull = "Penal | Furto" });
        // The saved proxy mode and favorite must both come back through a fresh Load.
        store.Save(settings);

        var loaded = store.Load();
        Assert.Equal("Sem proxy", loaded.ProxyMode);
        Assert.Equal("Penal | Furto", Assert.Single(loaded.Favorites).SubjectFull);
    }
}
