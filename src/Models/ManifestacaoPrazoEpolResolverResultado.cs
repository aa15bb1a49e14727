/*
 * Result of resolving the ePol action for a deadline manifestation, with its preserve-and-move
 * flag.
 */
namespace SolvaLio.Models;

public sealed record ManifestacaoPrazoEpolResolverResultado(bool Sucesso, bool PreservarEpolEMoverPje, string Mensagem, string AcaoEpol);
