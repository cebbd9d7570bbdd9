/*
 * Discount and surcharge kinds with many aliases: eight names, among them NA, Zero and Indefinido,
 * share 0 with Nenhum; AcrescimoItem, AcrescimoPorValor and PERCENTUAL_ACRESCIMO share 1;
 * DescontoPorValor, PERCENTUAL_DESCONTO and Proporcional share 4.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDescontoAcrescimo
    {
        Nenhum = 0,
        Acrescimo = 1,
        AcrescimoItem = Acrescimo,
        AcrescimoPorValor = Acrescimo,
        Desconto = 4,
        DescontoPorValor = Desconto,
        Fixo = 6,
        Indefinido = Nenhum,
        NA = Nenhum,
        NaoIdentificado = Nenhum,
        NenhumDescontoAcrescimo = Nenhum,
        /// <summary>
        /// Percentual, Porcentagem and PorcentagemDesconto are distinct values (11, 15 and 16), not
        /// aliases of each other.
        /// </summary>
        Percentual = 11,
        PERCENTUAL_ACRESCIMO = Acrescimo,
        PERCENTUAL_DESCONTO = Desconto,
        PercentualML = 14,
        Porcentagem = 15,
        PorcentagemDesconto = 16,
        Proporcional = Desconto,
        SEM_DECONTO_ACRESCIMO = Nenhum,
        SemDescontoAcrescimo = Nenhum,
        SemDescontoAcrescimoCondicional = Nenhum,
        Valor = 21,
        ValorML = 22,
        ValorMonetario = 23,
        Zero = Nenhum
    }
}
