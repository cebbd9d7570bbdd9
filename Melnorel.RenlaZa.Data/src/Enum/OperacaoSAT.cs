/*
 * Codes the SAT operation to run, with zero for none. The aliases below give 1 four names and 2
 * six names, and a switch can take only one case per value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Zero is the default and means no SAT operation is pending.
    /// </summary>
    public enum OperacaoSAT
    {
        Nenhuma = 0,
        EnviarDadosVenda = 1,
        CancelarVenda = 2,
        TesteFimAFim = 3,
        ConsultarStatusOperacao = 4,
        ConsultarNumeroSessao = 5,
        AssociarAssinatura = 6,
        AtualizarSoftwareSAT = 7,
        CancelarUltimaVenda = CancelarVenda,
        ConsultarStatusOperacional = ConsultarStatusOperacao,
        CANCELAR_CFE_SAT = CancelarVenda,
        Cancelamento = CancelarVenda,
        CancelamentoCFe = CancelarVenda,
        CancelarVendaSAT = CancelarVenda,
        EmissaoCFe = EnviarDadosVenda,
        EmissaoVendaCFe = EnviarDadosVenda,
        EmitirVendaNormal = EnviarDadosVenda
    }
}
