/*
 * Immutable record pairing a process number with a grade, compared by value.
 */
namespace SolvaLio.Models;

public sealed record ConsultaRequest(string ProcessNumber, string Grade);
