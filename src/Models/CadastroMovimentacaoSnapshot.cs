namespace SolvaLio.Models;

/// <summary>The ePol movement chosen on the Cadastro tab, taken when the registration starts.</summary>
public sealed record CadastroMovimentacaoSnapshot(
    string MovementType,
    string MovementTypeLabel,
    string RemittanceTerm,
    string RemittanceTermLabel,
    int EntradaPrazoDias,
    bool SalvarTarefaPosRemessa);
