/*
 * Special price kind: MenorValor 0 (the default) or Percentual 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPrecoEspecial
    {
        MenorValor = 0,
        Percentual = 1
    }
}
