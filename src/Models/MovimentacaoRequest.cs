/*
 * Immutable positional records that carry request parameters and case data between callers; as
 * records they compare by value, and callers can leave out the trailing parameters that have
 * defaults.
 */
using System.Collections.Generic;

namespace SolvaLio.Models;

/// <summary>
/// PdfParts defaults to null rather than an empty list, so code reading it must handle null
/// separately from an empty list.
/// </summary>
public sealed record MovimentacaoRequest(
    string PdfPath,
    string EpolNumber,
    string ProcessNumber,
    string Grade,
    string RemittanceTerm,
    string DocumentDescriptionSuffix = "",
    IReadOnlyList<string>? PdfParts = null);

public sealed record EpolMovimentacaoRequest(
    string CaseLink,
    string MovementType,
    string MovementTypeLabel,
    string RemittanceTerm,
    string RemittanceTermLabel);

public sealed record EpolEntradaMovimentacaoRequest(
    string CaseLink,
    string ProcessNumber,
    int PrazoDias,
    string EstadoCaso = "");

public sealed record EpolCaseInfo(
    string Estado,
    string Processo,
    string NumeroEpol,
    string TipificacaoPenal = "");

public sealed record EpolTipoPenalItem(
    string Lei,
    string Tipificacao,
    string PenaMaxima,
    string TextoCompleto);
