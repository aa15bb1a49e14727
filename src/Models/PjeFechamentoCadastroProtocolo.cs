using System.Collections.Generic;

namespace SolvaLio.Models;

/// <summary>Resultado do fechamento da tela de protocolo do PJe sem clicar «Cadastrar.».</summary>
public sealed record FecharTelaProtocoloPjeResult(bool Ok, string? Erro, bool Fechado);

/// <summary>Resultado desta aplicação ao clicar o botão «Cadastrar.» do cadastro do protocolo no PJe.</summary>
public sealed record ProtocolarCadastroPjeResult(bool Ok, string? Erro, bool BotaoClicado);

/// <summary>Resultado da obtenção da URL do comprovante de protocolo no PJe.</summary>
public sealed record PjeComprovanteProtocoloResult(
    bool Ok,
    string? Erro,
    bool BotaoEncontrado,
    bool BotaoAcionado,
    string? UrlComprovante = null,
    IReadOnlyList<string>? Log = null);
