/*
 * Immutable result record; DadosBrutos and NumeroRepresentacao may be left out and then default to
 * null.
 */
using System.Collections.Generic;

namespace SolvaLio.Models;

public sealed record PjeProtocoloResult(
    bool Ok,
    string? Erro,
    string? NumeroProcesso,
    string? Jurisdicao,
    string? OrgaoJulgador,
    IReadOnlyDictionary<string, string>? DadosBrutos = null,
    string? NumeroRepresentacao = null)
{
    /// <summary>
    /// Computed alias that always returns OrgaoJulgador, so the two names always hold the same
    /// value.
    /// </summary>
    public string? Vara => OrgaoJulgador;
}
