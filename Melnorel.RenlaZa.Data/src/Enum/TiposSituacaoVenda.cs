/*
 * Sale situation: Pendente 0 (the default) or Registrada 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSituacaoVenda
    {
        Pendente = 0,
        Registrada = 1
    }
}
