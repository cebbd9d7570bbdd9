/*
 * Receipt options with a single member, NaoImprimir, at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposComprovanteTransacaoTef
    {
        NaoImprimir = 0
    }
}
