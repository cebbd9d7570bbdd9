/*
 * Sale entity kind with the single value ItemVenda at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposEntidadeVenda
    {
        ItemVenda = 0
    }
}
