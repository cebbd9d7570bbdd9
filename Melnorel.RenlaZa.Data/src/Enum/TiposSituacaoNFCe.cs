/*
 * NFC-e situation kind: Indefinida 0, Definitiva 1, Normal 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSituacaoNFCe
    {
        Indefinida = 0,
        Definitiva = 1,
        Normal = 2
    }
}
