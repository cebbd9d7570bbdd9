/*
 * Document print queue use: Utilizar 0, or the variant at 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposUtilizacaoFilasImpressaoDocumentos
    {
        Utilizar = 0,
        Utilizar_Nao_Utilizar_Impressora_Fisica = 1
    }
}
