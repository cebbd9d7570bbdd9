/*
 * Environment kinds numbered 0 to 3, from Desenvolvimento to Producao.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposAmbiente
    {
        Desenvolvimento = 0,
        Homologacao = 1,
        HomologacaoRestrita = 2,
        Producao = 3
    }
}
