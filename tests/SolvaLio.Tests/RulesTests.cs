/*
 * Checks the ePol movement rules and the document file-name check against fixed expectations. It
 * covers which movement types each case state allows and which states block exit or accept only
 * entry. It also covers which state, type and term combinations pass, how entry types and expected
 * states are derived from a state, and whether a file name carries the expected case number.
 */
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;
using Rules = SolvaLio.Services.EpolMovimentacaoRulesService;

namespace SolvaLio.Tests;

public sealed class RulesTests
{
    [Fact]
    public void MovimentacaoRulesFollowTheCaseState()
    {
        var rules = new Rules();

        Assert.Contains(Rules.TipoRelatado, rules.ObterTiposMovimentacaoPermitidos(Rules.EstadoEmCartorio));
        Assert.Contains(Rules.TipoCotaCumprida, rules.ObterTiposMovimentacaoPermitidos(Rules.EstadoCotaCumprir));
        Assert.DoesNotContain(Rules.TipoRelatado, rules.ObterTiposMovimentacaoPermitidos(Rules.EstadoCotaCumprir));
        Assert.Empty(rules.ObterTiposMovimentacaoPermitidos(Rules.EstadoRemessaRelatado));
        // The state checks here get free text in mixed and upper case instead of the constants.
        Assert.False(rules.EstadoPermiteSaida("Remessa - Relatado"));
        Assert.True(rules.EstadoSomenteEntrada("REMESSA - APRECIAÇÃO"));
        Assert.True(rules.CombinacaoPermitida(Rules.EstadoNovoPrazo, Rules.TipoApreciacao, Rules.TermoRelatadoPreso));
        Assert.False(rules.CombinacaoPermitida(Rules.EstadoNovoPrazo, Rules.TipoCotaCumprida, Rules.TermoRelatadoPreso));

        Assert.Equal(Rules.TipoEntradaCotaCumprir, Rules.ObterTipoEntradaPorEstado(Rules.EstadoRemessaRelatado));
        Assert.Equal(Rules.TipoEntradaNovoPrazo, Rules.ObterTipoEntradaPorEstado(Rules.EstadoRemessaPedidoNovoPrazo));
        Assert.Equal(Rules.EstadoCotaCumprir, rules.ObterEstadoEsperadoAposEntrada(Rules.EstadoCotaCumprir));
        // Page text with a "Situação:" label and the spelling "Cartorio" still counts as the
        // expected state.
        Assert.True(rules.EstadoCorrespondeAoEsperado("Situação: Em Cartorio - Novo Prazo", Rules.EstadoNovoPrazo));
        // Pins the form values the movement type and the remittance term map to.
        Assert.Equal(("1", "1821"), (Rules.ObterValorTipoMovimentacao(Rules.TipoRelatado), Rules.ObterValorTermoRemessa(Rules.TermoSolicitacaoPrazoPreso)));
        Assert.Equal("relatado/cota", rules.ResolverTemplate(Rules.TermoRelatadoCotaCumprida)!.TextoBuscaTemplate);
    }

    [Fact]
    public void DocumentBaseFileNameMustCarryTheExpectedCaseNumber()
    {
        Assert.True(EpolDocumentIdentity.TryValidateFileName(@"C:\docs\IPL 2026.0012345 - relatorio.pdf", "2026.0012345", out _));
        // An expected number with an "IPL " prefix still compares, and the out text names the
        // number actually found in the file.
        Assert.False(EpolDocumentIdentity.TryValidateFileName("IPL 2026.0099999.pdf", "IPL 2026.0012345", out var other));
        Assert.Contains("2026.0099999", other);
        Assert.False(EpolDocumentIdentity.TryValidateFileName("relatorio.pdf", "2026.0012345", out _));
        // An empty expected number never validates, even when the file name has a number.
        Assert.False(EpolDocumentIdentity.TryValidateFileName("2026.0012345.pdf", "", out _));
    }
}
