/*
 * Kind of a print queue (FilaImpressao.TipoFila, replicated from the back office): the queue of the
 * till documents (Documentos, also Documento and ImpressoesDocumentosPDV) and the production queue
 * (ChamadaCozinha, also Producao).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposFilaImpressao
    {
        Nenhuma = 0,
        ChamadaCozinha = 1,
        Cupom = 2,
        Documento = Documentos,
        Documentos = 4,
        ImpressoesDocumentosPDV = Documentos,
        Producao = ChamadaCozinha
    }
}
