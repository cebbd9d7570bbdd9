/*
 * Compared with FilaImpressao.TipoFilaNumerico: the production queue of TiposFilaImpressao.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoFilaImpressao
    {
        ProducaoOuStaff = (int)TiposFilaImpressao.ChamadaCozinha
    }
}
