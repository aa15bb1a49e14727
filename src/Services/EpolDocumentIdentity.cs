/*
 * Finds a case number shaped like 20YY.NNNNNNN (four digits starting with 20, a dot, then seven
 * digits) in file names or free text, and checks that a PDF's name carries the number expected for
 * the current flow. TryValidateFileName runs the helpers in order. It pulls the expected number
 * from its argument and the actual one from the file name. It then compares the two through
 * Matches, which reduces each side to its digits first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolvaLio.Services;

public static class EpolDocumentIdentity
{
    /// <summary>
    /// The lookarounds reject longer digit runs on either side, so 'x2025.0012345.pdf' matches but
    /// '12025.0012345' does not.
    /// </summary>
    private static readonly Regex EpolNumberRegex = new(
        @"(?<!\d)(20\d{2})\.(\d{7})(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string? ExtractFromFileName(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Only the file name part is searched, so digits in folder names are ignored, and the
        // first match wins.
        var match = EpolNumberRegex.Match(Path.GetFileName(path));
        return match.Success ? match.Value : null;
    }

    public static bool Matches(string? left, string? right)
    {
        var normalizedLeft = Normalize(left);
        var normalizedRight = Normalize(right);
        // An empty normalized left side never matches, so two inputs that both lack a number
        // compare as unequal.
        return normalizedLeft.Length > 0 && string.Equals(normalizedLeft, normalizedRight, StringComparison.Ordinal);
    }

    public static bool TryValidateFileName(string pdfPath, string expectedEpolNumber, out string message)
    {
        var expected = ExtractNumber(expectedEpolNumber);
        if (string.IsNullOrWhiteSpace(expected))
        {
            message = "O numero do caso ePol esperado nao foi informado para validar o Documento Base.";
            return false;
        }

        var actual = ExtractFromFileName(pdfPath);
        if (string.IsNullOrWhiteSpace(actual))
        {
            message = $"O nome do PDF '{Path.GetFileName(pdfPath)}' nao contem um numero ePol no formato 2026.1234567. " +
                      $"Renomeie ou selecione o Documento Base correto do caso {expected}.";
            return false;
        }

        if (!Matches(actual, expected))
        {
            message = $"Documento Base bloqueado: o PDF pertence ao caso ePol {actual}, mas o fluxo atual e do caso {expected}. " +
                      "Selecione o PDF correto antes de continuar.";
            return false;
        }

        message = "";
        return true;
    }

    private static string? ExtractNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var match = EpolNumberRegex.Match(value);
        return match.Success ? match.Value : null;
    }

    private static string Normalize(string? value)
    {
        var number = ExtractNumber(value);
        return number is null ? "" : new string(number.Where(char.IsDigit).ToArray());
    }
}
