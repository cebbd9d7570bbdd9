/*
 * Remote promotion service result: ErroGenerico is 0 and ProcessadoOK is 3.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposRetornoPromocaoServicoRemoto
    {
        ErroGenerico = 0,
        ErroPromocaoEncerrada = 1,
        ErroValorCupomMenor = 2,
        ProcessadoOK = 3
    }
}
