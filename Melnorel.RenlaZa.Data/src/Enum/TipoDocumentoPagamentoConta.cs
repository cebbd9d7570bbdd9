/*
 * Bill payment document kinds: Boleto is 0, the default, and Concessionaria is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoDocumentoPagamentoConta
    {
        Boleto = 0,
        Concessionaria = 1
    }
}
