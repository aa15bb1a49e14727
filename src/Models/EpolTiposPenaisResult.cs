/*
 * Immutable result pairing an Ok flag and the list of items with optional Etapa and Erro, which
 * both default to null.
 */
using System.Collections.Generic;

namespace SolvaLio.Models;

public sealed record EpolTiposPenaisResult(
    bool Ok,
    string? DocumentoId,
    int Quantidade,
    IReadOnlyList<EpolTipoPenalItem> TiposPenais,
    string? Etapa = null,
    string? Erro = null);
