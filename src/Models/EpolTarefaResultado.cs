/*
 * Immutable result record with three required values; the optional details default to null, and
 * Salvo defaults to false.
 */
namespace SolvaLio.Models;

public sealed record EpolTarefaResultado(
    bool Ok,
    bool TarefaEncontrada,
    string NumeroCasoEpol,
    string? ProgressoSelecionado = null,
    bool Salvo = false,
    string? Mensagem = null,
    string? Etapa = null,
    string? Erro = null,
    IReadOnlyList<string>? Log = null);
