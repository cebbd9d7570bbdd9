/*
 * Small shared definitions for the card and PDV layer: enums naming charter-freight fields,
 * database command kinds, TEF currencies, origins of pending TEF operations and Z-reduction
 * partial totalizers, plus a per-state activation-date contract and a delegate that produces text.
 */
namespace Melnorel.RenlaZa.Data
{
    public enum CamposCartaFrete
    {
        CodCliente,
        Numero,
        Peso,
        Valor
    }
    /// <summary>
    /// Both members are plain strings, so how DataAtivacao is formatted and parsed is left to each
    /// implementer.
    /// </summary>
    public interface IParametroDataAtivacaoPorUF
    {
        string UF { get; set; }
        string DataAtivacao { get; set; }
    }
    public enum TipoComandoBD
    {
        Inserir,
        Atualizar,
        Excluir,
        InserirOuAtualizar,
        ExecutarSQL
    }
    /// <summary>
    /// Real is 0 and DolarAmericano is 1; Outra jumps to 99, leaving 2 to 98 unassigned.
    /// </summary>
    public enum TiposMoedaTEFDiscado
    {
        Real,
        DolarAmericano,
        Outra = 99
    }

    public enum TiposOperacaoOrigemPendenciaTEF
    {
        Venda,
        Receita,
        Quitacao,
        TrocaFormasPgto,
        Outra
    }

    /// <summary>
    /// Values run without gaps from 1 to 26, so 0 matches no member.
    /// </summary>
    public enum TiposTotalizadorParcialReducaoZ
    {
        TributadoICMS = 1,
        TributadoISSQN = 2,
        SubstituicaoTributariaICMS = 3,
        SubstituicaoTributariaISSQN = 4,
        IsentoICMS = 5,
        IsentoISSQN = 6,
        NaoIncidenteICMS = 7,
        NaoIncidenteISSQN = 8,
        TotalOperacoesNaoFiscais = 9,
        TotalDescontosICMS = 10,
        TotalDescontosISSQN = 11,
        TotalDescontosOperacoesNaoFiscais = 12,
        TotalAcrescimosICMS = 13,
        TotalAcrescimosISSQN = 14,
        TotalAcrescimosOperacoesNaoFiscais = 15,
        TotalCancelamentosICMS = 16,
        TotalCancelamentosISSQN = 17,
        TotalCancelamentosOperacoesNaoFiscais = 18,
        TotalIOF = 19,
        // Totalizadores que só os drivers de ECF (017) distinguem ao ler a redução Z
        DT1703Nao_Tributado = 20,
        DT1706Diferenca_IDEnt_ISS = 21,
        DT1707Servicos = 22,
        DT1710ArredondamentoDeISS = 23,
        ValoresAcrescimoItemInternoICMS = 24,
        ValoresCancelamentoItemInternoICMS = 25,
        ValoresDescontoItemInternoICMS = 26
    }

    /// <summary>
    /// Takes no arguments and returns text.
    /// </summary>
    public delegate string delegateProdutosTicket();
}
