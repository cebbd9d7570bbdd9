/*
 * The product's CTO code, which is the origin digit of the CST (Fiscal.ObterCSTItemNF writes 1 for
 * the member at 1 and 2 for the member at 2, 0 for anything else).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCodigoTributacaoOrigem
    {
        Estrangeira = Estrangeira2,
        Estrangeira1 = 1,
        Estrangeira2 = 2,
        Nacional = Estrangeira1
    }
}
