/*
 * NFC-e environments: Homologacao is 0, the default, and Producao is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposAmbienteNFCe
    {
        Homologacao = 0,
        Producao = 1
    }
}
