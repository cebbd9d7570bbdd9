/*
 * Modality ids from 1 to 6, each even value being the Troco counterpart of the value before it.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum IdentificacoesModalidades
    {
        ChequeDia = 1,
        ChequeTroco = 2,
        ContasReceber = 3,
        ContasReceberTroco = 4,
        PagarCheque = 5,
        PagarChequeTroco = 6
    }
}
