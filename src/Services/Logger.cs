/*
 * Two helpers live here: a logger that appends timestamped lines to a per-run log file and
 * forwards each line to listeners, and a PDF splitter that breaks oversized files into numbered
 * parts. The splitter first guesses a page count per part from the average bytes per page. It then
 * writes each page range to a temporary file and keeps the file if it fits. A range that is too
 * large is halved recursively until every piece fits or a single page alone is over the limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Docnet.Core;
using Docnet.Core.Models;
using SolvaLio.Models;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace SolvaLio.Services;

public sealed class Logger
{
    private readonly string _path;
    public Logger()
    {
        AppPaths.EnsureAll();
        // The name has one-second resolution, so each run normally gets its own file, but two
        // Loggers built in the same second append to the same file.
        _path = Path.Combine(AppPaths.LogsDirectory, $"execucao-{DateTime.Now:yyyyMMdd-HHmmss}.log");
    }

    public event Action<string, LogKind>? MessageLogged;

    public void System(string message) => Write(message, LogKind.System);
    public void Info(string message) => Write(message, LogKind.Info);
    public void Success(string message) => Write(message, LogKind.Success);
    public void Warning(string message) => Write(message, LogKind.Warning);
    public void Error(string message) => Write(message, LogKind.Error);

    /// <summary>
    /// The file is written first, so if the append throws, neither the event nor the sync queue
    /// sees the message.
    /// </summary>
    private void Write(string message, LogKind kind)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        File.AppendAllText(_path, line + Environment.NewLine, Utf8WithoutBom);
        MessageLogged?.Invoke(line, kind);
        // The sync service gets the message without the timestamp prefix and is skipped when no
        // instance exists.
        DataSyncService.Instance?.EnqueueLog(message, kind);
    }

    /// <summary>
    /// Passing false means the encoder emits no byte-order mark.
    /// </summary>
    private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);
}

public static class PdfSplitterService
{
    // Limite de tamanho por arquivo aceito pelo PJe.
    public const long DefaultMaxFileSizeBytes = 45 * 1024 * 1024;

    /// <summary>
    /// Returns the input path alone when it already fits, otherwise the part paths in page order;
    /// the original file is left in place.
    /// </summary>
    public static List<string> SplitPdfIfNecessary(string inputPath, long maxFileSizeBytes = DefaultMaxFileSizeBytes)
    {
        if (string.IsNullOrWhiteSpace(inputPath)) throw new ArgumentException("Informe o caminho do PDF para divisão.", nameof(inputPath));
        if (maxFileSizeBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxFileSizeBytes));

        var source = new FileInfo(inputPath);
        if (!source.Exists) throw new FileNotFoundException("PDF não localizado para divisão.", inputPath);
        if (source.Length <= maxFileSizeBytes) return [inputPath];

        var outputPaths = new List<string>();
        var directory = source.DirectoryName ?? throw new InvalidOperationException("O PDF não possui diretório de destino.");
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(inputPath);

        // The reader is opened only to get the page count; the actual splitting happens later, per
        // range, by page index.
        using var reader = DocLib.Instance.GetDocReader(inputPath, new PageDimensions(1, 1));
        var pageCount = reader.GetPageCount();
        if (pageCount == 0) throw new InvalidOperationException("O PDF não possui páginas para dividir.");

        // Estima um grupo que provavelmente cabe na primeira tentativa, evitando
        // reler o documento repetidamente em arquivos com centenas de páginas.
        var pagesPerPart = Math.Clamp(
            (int)Math.Floor((double)pageCount * maxFileSizeBytes / source.Length * 0.80),
            1,
            pageCount);

        // Example: 300 pages, 90 MB source, 45 MB limit gives floor(300*45/90*0.8) = 120, so the
        // ranges are 0-120, 120-240 and 240-300.
        for (var firstPage = 0; firstPage < pageCount; firstPage += pagesPerPart)
        {
            var lastPageExclusive = Math.Min(firstPage + pagesPerPart, pageCount);
            CreatePartsForRange(inputPath, firstPage, lastPageExclusive, directory, fileNameWithoutExtension, maxFileSizeBytes, outputPaths);
        }

        // This rechecks every part on disk against the limit before the list is returned.
        if (outputPaths.Count == 0 || outputPaths.Any(path => new FileInfo(path).Length > maxFileSizeBytes))
            throw new InvalidOperationException("A divisão do PDF não gerou partes válidas dentro do limite do PJe.");
        return outputPaths;
    }

    private static void CreatePartsForRange(
        string inputPath,
        int firstPage,
        int lastPageExclusive,
        string directory,
        string fileNameWithoutExtension,
        long maxFileSizeBytes,
        List<string> outputPaths)
    {
        // The GUID keeps temporary names from clashing with existing files or with other ranges in
        // the same recursion.
        var temporaryPath = Path.Combine(
            directory,
            $"{fileNameWithoutExtension} - solvalio-{Guid.NewGuid():N}.tmp.pdf");

        try
        {
            // lastPage é inclusivo na API do Docnet.
            var bytes = DocLib.Instance.Split(inputPath, firstPage, lastPageExclusive - 1);
            File.WriteAllBytes(temporaryPath, bytes);

            if (new FileInfo(temporaryPath).Length <= maxFileSizeBytes)
            {
                // The first half is always handled before the second, so numbering from the
                // current count keeps part numbers in page order.
                var partNumber = outputPaths.Count + 1;
                var outputPath = Path.Combine(directory, $"{fileNameWithoutExtension} - parte {partNumber}.pdf");
                // Overwrite lets a rerun replace parts left by an earlier split of the same file.
                File.Move(temporaryPath, outputPath, overwrite: true);
                outputPaths.Add(outputPath);
                return;
            }

            File.Delete(temporaryPath);

            // A one-page range cannot be halved further, so the split fails instead of recursing
            // forever.
            if (lastPageExclusive - firstPage == 1)
                throw new InvalidOperationException(
                    $"A página {firstPage + 1} do PDF excede sozinha o limite de {FormatFileSize(maxFileSizeBytes)} do PJe.");

            // Example: range 120-240 splits at 180 into 120-180 and 180-240.
            var middlePage = firstPage + (lastPageExclusive - firstPage) / 2;
            CreatePartsForRange(inputPath, firstPage, middlePage, directory, fileNameWithoutExtension, maxFileSizeBytes, outputPaths);
            CreatePartsForRange(inputPath, middlePage, lastPageExclusive, directory, fileNameWithoutExtension, maxFileSizeBytes, outputPaths);
        }
        finally
        {
            // This cleans up the temporary file when a write or move throws; after a successful
            // move the file no longer exists.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Example: 47185920 bytes formats as "45 MB".
    /// </summary>
    private static string FormatFileSize(long bytes) => $"{bytes / 1024.0 / 1024.0:0.##} MB";
}
