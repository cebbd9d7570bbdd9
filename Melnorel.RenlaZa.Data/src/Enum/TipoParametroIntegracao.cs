/*
 * Integration parameter kinds numbered 1 to 4; none of them is 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoParametroIntegracao
    {
        App99TokenEstacaoID = 1,
        App99TokenPista = 2,
        CategoriaCombustivelApp99 = 3,
        CombustivelPosto = 4
    }
}
