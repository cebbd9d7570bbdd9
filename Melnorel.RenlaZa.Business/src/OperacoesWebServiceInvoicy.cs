namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Operações da NFS-e enviadas ao web service da InvoiCy.
    /// </summary>
    public enum OperacoesWebServiceInvoicy
    {
        GeracaoNota,
        ConsultaSituacaoNota,
        CancelamentoNota
    }
}
