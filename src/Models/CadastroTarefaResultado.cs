namespace SolvaLio.Models;

/// <summary>Atualizada is null when the task update was not attempted.</summary>
public sealed record CadastroTarefaResultado(bool? Atualizada, string Mensagem, bool SucessoParcial = false);
