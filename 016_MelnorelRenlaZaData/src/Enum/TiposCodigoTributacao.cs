namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCodigoTributacao
    {
        Cancelado = 0,
        Combustiveis = 1,
        CreditoPresumido = 2,
        DiferimentoParcial = 3,
        DiferimentoTotal = 4,
        Isento = 5,
        NaoTributado = 6,
        NaoTributado41 = 7,
        NaoTributado73 = 8,
        Normal = 9,
        NT2011_002_CT_202 = 10,
        ST = 11,
        STAntecipado = 12,
        Substituicao = 13,
        SubstituicaoTributaria = 14,
        Suspenso = 15,
        Tributado12 = 16,
        Tributado1900 = 17,
        Tributado411 = 18,
        Tributado7325 = 19,
        Tributado735 = 20,
        Tributado760 = 21
    }
}
