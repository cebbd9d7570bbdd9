/*
 * Gives each parameter an explicit, non-consecutive id: 2 to 14 except 4, 6 and 12, then 28, 67,
 * 71 and 82, so no member is 0 or 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosPessoa
    {
        AutorizadoUsarCredito = 5,
        BloquearCreditoOutrasFormasCasoDiasVencidosMaiores = 2,
        ConveniadorCheckoutSempreObrigatorio = 3,
        DataLimiteCreditoCheques = 71,
        DataLimiteCreditoNotasPrazo = 67,
        DescBrindePercItemPromocaoLitro = 28,
        ExigirUsoCartaoIdentificacaoNaVenda = 7,
        Fenranex_NFACMD = 8,
        ImprimirValesIdConsumidorFidelidade = 9,
        ImprimirValesPromocoesEBrindes = 10,
        NaoGerarMovimentacoesPDV = 11,
        PermiteChequePessoaDiferente = 82,
        PermitirVale = 13,
        TipoParticipante = 14
    }
}
