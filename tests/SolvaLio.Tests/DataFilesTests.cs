/*
 * Covers data files: importing a data folder, the first-start migration marker, merging the
 * bundled procedural index, and splitting a PDF larger than a size limit. MakePdf builds a small
 * uncompressed PDF by hand, so the split test has pages of known size.
 */
using System.Text;
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class DataFilesTests
{
    [Fact]
    public void ImportFromFolderCopiesTheDataFilesOfANestedDadosFolder()
    {
        // The data files sit in a dados subfolder, and the import below is given its parent
        // folder.
        var origem = Path.Combine(TestEnvironment.NewFolder(), "dados");
        Directory.CreateDirectory(origem);
        File.WriteAllText(Path.Combine(origem, "history.json"), "[{\"OperationType\":\"Importado\"}]");
        File.WriteAllText(Path.Combine(origem, "notas.txt"), "ignorado");

        var imported = new DataMigrationService().ImportFromFolder(Directory.GetParent(origem)!.FullName);

        // Only history.json counts, because notas.txt is not a data file; a folder with nothing to
        // import gives 0.
        Assert.Equal(1, imported);
        Assert.Equal("Importado", Assert.Single(new HistoryStore().Load()).OperationType);
        Assert.Equal(0, new DataMigrationService().ImportFromFolder(TestEnvironment.NewFolder()));
    }

    [Fact]
    public void FirstStartOnANewProfileMarksTheMigrationOnceAndMergesTheBundledIndex()
    {
        // Removing the data folder makes the run behave like a new profile.
        if (Directory.Exists(AppPaths.DataRoot))
            Directory.Delete(AppPaths.DataRoot, recursive: true);
        var pastaAtual = Environment.CurrentDirectory;
        var pacote = TestEnvironment.NewFolder();
        try
        {
            // Nothing to migrate: the working folder is empty too. Then as App.Main runs it, the data folder first.
            Environment.CurrentDirectory = pacote;
            AppPaths.EnsureAll();
            var migracao = new DataMigrationService();
            migracao.RunFirstStartMigration();
            var marcador = File.ReadAllText(AppPaths.MigrationMarkerPath);
            // The second run must leave the marker as the first run wrote it.
            migracao.RunFirstStartMigration();
            Assert.EndsWith("|nenhuma instalação anterior encontrada", marcador);
            Assert.Equal(marcador, File.ReadAllText(AppPaths.MigrationMarkerPath));

            // The local index holds 2024.0000001, and the bundled file next to the app holds
            // 2024.0000002.
            new IndiceProcessualStore().MergeAndSave([new IndiceProcessualItem { Tipo = "IPL", NumeroEpol = "2024.0000001" }]);
            File.WriteAllText(Path.Combine(pacote, "indice_processual.json"), "{\"Items\":[{\"Tipo\":\"IPL\",\"NumeroEpol\":\"2024.0000002\"}]}");
            // Points the app base directory at the package folder, where the bundled file is
            // looked for.
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", pacote);
            Assert.Equal(1, migracao.ImportBundledData());
            // Importing again adds nothing, since the bundled item is already in the index.
            Assert.Equal(0, migracao.ImportBundledData());
        }
        finally
        {
            // Restored in finally because the working folder and base directory are process-wide
            // and would carry over into other tests.
            Environment.CurrentDirectory = pastaAtual;
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", null);
        }
        // Both items end up in the index; Order makes the check independent of save order.
        Assert.Equal(["2024.0000001", "2024.0000002"], new IndiceProcessualStore().Load().Items.Select(i => i.NumeroEpol).Order());
    }

    [Fact]
    public void PdfOverTheLimitIsSplitIntoPartsWithinIt()
    {
        var pdf = Path.Combine(TestEnvironment.NewFolder(), "IPL 2026.0012345.pdf");
        File.WriteAllBytes(pdf, MakePdf(pages: 6, padding: 4000));
        var size = new FileInfo(pdf).Length;

        // A limit equal to the file size leaves the original path as the only element.
        Assert.Equal(new[] { pdf }, PdfSplitterService.SplitPdfIfNecessary(pdf, size));

        // At half the size there are at least two parts, each within the limit, named from the
        // source file with " - parte 1" and so on.
        var parts = PdfSplitterService.SplitPdfIfNecessary(pdf, size / 2);
        Assert.True(parts.Count >= 2);
        Assert.All(parts, part => Assert.True(new FileInfo(part).Length <= size / 2));
        Assert.Equal(Path.Combine(Path.GetDirectoryName(pdf)!, "IPL 2026.0012345 - parte 1.pdf"), parts[0]);
    }

    /// <summary>A plain PDF whose pages each carry an uncompressed content stream of the given size.</summary>
    private static byte[] MakePdf(int pages, int padding)
    {
        // Object 1 is the catalog; object 2 is a placeholder for the page tree, filled in once the
        // page object numbers are known.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        var kids = new List<string>();
        for (var page = 0; page < pages; page++)
        {
            var content = $"BT /F1 12 Tf 72 720 Td (Pagina {page + 1}) Tj ET\n% {new string('x', padding)}\n";
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}endstream");
            // objects.Count equals the 1-based number of the content object just added: for the
            // first page it is 3, and the page itself becomes object 4.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents {objects.Count} 0 R >>");
            kids.Add($"{objects.Count} 0 R");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages} >>";

        var builder = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The text is ASCII, so its string length equals the byte offset that the
            // cross-reference table needs.
            offsets.Add(builder.Length);
            builder.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = builder.Length;
        // Entry 0 is the free head of the table, so the table has one entry more than there are
        // objects.
        builder.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) builder.Append($"{offset:D10} 00000 n \n");
        builder.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(builder.ToString());
    }
}
