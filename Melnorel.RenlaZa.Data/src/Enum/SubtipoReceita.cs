/*
 * Revenue subtypes numbered 0 to 6; Nenhuma is 0, so an unset value reads as Nenhuma.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SubtipoReceita
    {
        Nenhuma = 0,
        CONTAS_PAGAR_RECEBER_PAGTO = 1,
        CorrespondenteBancario = 2,
        RECARGA_CELULAR = 3,
        RECEITAOUTRAS = 4,
        TaxaServicoConsumoItemCardapio = 5,
        Casa = 6
    }
}
