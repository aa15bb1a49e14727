/*
 * Immutable record that carries one request: nullable identifiers, values and labels, then the
 * integer Folha bounds and EntradaPrazoDias, and the boolean switches.
 */
namespace SolvaLio.Models;

/// <summary>
/// Every string member may be null, while the ints and bools must always be given; nothing here
/// checks their ranges or how they relate.
/// </summary>
public sealed record EpolPjeRequest(
    string? ProcessNumber,
    string? EpolNumber,
    string? CaseLink,
    string? EpolCertidaoValue,
    string? EpolCertidaoLabel,
    string? EpolMovementValue,
    string? EpolMovementLabel,
    string? PjeDocType,
    int FolhaInicial,
    int FolhaFinalAntesCertidao,
    int FolhaFinalAposCertidao,
    bool IncluirCertidaoDownload,
    bool ArquivoUnico,
    bool ExecutarEntradaAutomatica,
    int EntradaPrazoDias);
