/*
 * Reports whether registration succeeded, whether the movement ran, and the failing step.
 */
namespace SolvaLio.Models;

public sealed record CadastroMovimentacaoResultado(bool Ok, bool MovimentacaoExecutada, string Mensagem, string? EtapaErro = null);
