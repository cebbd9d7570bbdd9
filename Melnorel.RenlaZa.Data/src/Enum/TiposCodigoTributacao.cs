/*
 * Product CT codes (Produto.CT / Combustivel.CT, cast in Fiscal.ObterCSTItemNF): 1 taxed (CST 00),
 * 2 tax substitution (CST 60), 3 exempt (40), 4 not taxed (41), 5 base reduction (20), 6 taxed with
 * substitution (10), 7 exempt with substitution (30), 8 suspended (50), 9 deferred (51), 10
 * reduction with substitution (70). The spellings of another version's ObterCSTItemNF are the same
 * codes.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCodigoTributacao
    {
        Cancelado = 5,
        Combustiveis = 12,
        CreditoPresumido = 10,
        DiferimentoParcial = 7,
        DiferimentoTotal = 9,
        Isento = 3,
        NaoTributado = 4,
        NaoTributado41 = Suspenso,
        NaoTributado73 = DiferimentoTotal,
        Normal = 1,
        NT2011_002_CT_202 = Combustiveis,
        ST = 2,
        STAntecipado = 11,
        Substituicao = 6,
        SubstituicaoTributaria = ST,
        Suspenso = 8,
        Tributado12 = Cancelado,
        Tributado1900 = Normal,
        Tributado411 = ST,
        Tributado7325 = NaoTributado,
        Tributado735 = Isento,
        Tributado760 = Substituicao
    }
}
