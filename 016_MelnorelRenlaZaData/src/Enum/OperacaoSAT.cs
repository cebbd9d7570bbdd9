namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Zero is the default and means no SAT operation is pending.
    /// </summary>
    public enum OperacaoSAT
    {
        Nenhuma = 0,
        EnviarDadosVenda = 1,
        CancelarUltimaVenda = 2,
        TesteFimAFim = 3,
        ConsultarStatusOperacional = 4,
        ConsultarNumeroSessao = 5,
        AssociarAssinatura = 6,
        AtualizarSoftwareSAT = 7,
        CANCELAR_CFE_SAT = CancelarUltimaVenda,
        Cancelamento = CancelarUltimaVenda,
        CancelamentoCFe = CancelarUltimaVenda,
        CancelarVendaSAT = CancelarUltimaVenda,
        EmissaoCFe = EnviarDadosVenda,
        EmissaoVendaCFe = EnviarDadosVenda,
        EmitirVendaNormal = EnviarDadosVenda
    }
}
