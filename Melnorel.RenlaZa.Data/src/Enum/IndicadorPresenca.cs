/*
 * Buyer presence indicator for fiscal documents: 0 is not applicable, 1 to 5 are kinds of
 * presence, and 9 is other non-presential operations; 6 to 8 are unassigned.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum IndicadorPresenca
    {
        NaoSeAplica = 0,
        OperacaoPresencial = 1,
        OperacaoNaoPresencialInternet = 2,
        OperacaoNaoPresencialTeleAtendimento = 3,
        OperacaoEntregaDomicilioNFCe = 4,
        OperacaoPresencialForaEstabelecimento = 5,
        OperacaoNaoPresencial = 9,
        Presencial = OperacaoPresencial,
        VENDA_PRESENCIAL = OperacaoPresencial,
        Presente = OperacaoPresencial
    }
}
