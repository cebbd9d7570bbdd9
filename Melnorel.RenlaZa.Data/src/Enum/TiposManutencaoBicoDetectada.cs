/*
 * NENHUMA_DETECTADA shares 0 with Nenhum, and Trabalhada is 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposManutencaoBicoDetectada
    {
        Nenhum = 0,
        NENHUMA_DETECTADA = Nenhum,
        Trabalhada = 2
    }
}
