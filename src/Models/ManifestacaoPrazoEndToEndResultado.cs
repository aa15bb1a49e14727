/*
 * Outcome of one end-to-end deadline manifestation run for a process, including skip status.
 */
namespace SolvaLio.Models;

public sealed record ManifestacaoPrazoEndToEndResultado(bool Sucesso, bool Pulado, string Mensagem, string ProcessNumber, string CaixaDestinoPje, bool EpolConcluido = false);
