namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposFilaImpressao
    {
        Nenhuma = 0,
        ChamadaCozinha = 1,
        Cupom = 2,
        Documento = 3,
        Documentos = 4,
        ImpressoesDocumentosPDV = 5,
        Producao = 6
    }
}
