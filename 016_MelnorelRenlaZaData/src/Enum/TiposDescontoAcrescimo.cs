namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDescontoAcrescimo
    {
        Nenhum = 0,
        Acrescimo = 1,
        AcrescimoItem = 2,
        AcrescimoPorValor = 3,
        Desconto = 4,
        DescontoPorValor = 5,
        Fixo = 6,
        Indefinido = 7,
        NA = 8,
        NaoIdentificado = 9,
        NenhumDescontoAcrescimo = 10,
        Percentual = 11,
        PERCENTUAL_ACRESCIMO = 12,
        PERCENTUAL_DESCONTO = 13,
        PercentualML = 14,
        Porcentagem = 15,
        PorcentagemDesconto = 16,
        Proporcional = 17,
        SEM_DECONTO_ACRESCIMO = 18,
        SemDescontoAcrescimo = 19,
        SemDescontoAcrescimoCondicional = 20,
        Valor = 21,
        ValorML = 22,
        ValorMonetario = 23,
        Zero = 24
    }
}
