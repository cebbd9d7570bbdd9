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
        Valor,
        Cliente,
        NumeroCartaFrete,
        PesoChegada,
        CodigoCliente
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
    /// <summary>
    /// The spellings of a deletion, of an SQL text and of save-or-update share those numbers; the insert and
    /// update spellings keep their own, since the files of each version pass them for new and for saved
    /// objects alike (Incluir saves the open shift again), so they reach SaveOrUpdate. SalvarNovoObjeto is
    /// save-or-update: the POS saves its pre-sale with it again once paid (Operacao.SalvarPreVendaTEF).
    /// </summary>
    public enum TipoComandoBD
    {
        Inserir,
        Atualizar,
        Excluir,
        InserirOuAtualizar,
        ExecutarSQL,
        Adicionar = 5,
        Alteracao = 6,
        Alterar = 7,
        Atualizacao = 8,
        AtualizarObjeto = 9,
        CMD_BD_Delete = Excluir,
        CMD_BD_Execute = ExecutarSQL,
        CMD_BD_Save = 12,
        ComandoNaoParametrizado = ExecutarSQL,
        Criar = 14,
        Delecao = Excluir,
        DeletarSemEventsMinimo = Excluir,
        Delete = Excluir,
        Exclusao = Excluir,
        ExclusaoDefinitiva = Excluir,
        Gravacao = 20,
        INCLUIR_OU_ATUALIZAR = InserirOuAtualizar,
        Incluir = 22,
        IncluirObjeto = 23,
        IncluirOuAlterar = InserirOuAtualizar,
        Insercao = 25,
        InserirPropsIgnore = 26,
        Insert = 27,
        Query = ExecutarSQL,
        SAVEORUPDATE = InserirOuAtualizar,
        SQL = ExecutarSQL,
        Salvar = 31,
        SalvarOuAtualizar = InserirOuAtualizar,
        Update = 33,
        UpdateEInsertSeNaoAfetouRegistro = InserirOuAtualizar,
        ctbdAlterar = 35,
        ctbdExcluir = Excluir,
        ctbdInserir = 37,
        ctbdRegistrarNaFilaReplicacao = 38,
        SalvarNovoObjeto = SalvarOuAtualizar,
        Inclusao = Salvar,
        AlterarObjeto = Atualizar,
        SalvarOuAlterar = InserirOuAtualizar,
        InclusaoOuAtualizacao = InserirOuAtualizar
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
        Outra,
        Nenhuma,
        Outro,
        POSIntegrado,
        PagamentoQuitacao,
        PagamentoReceita,
        PagamentoTrocaFormasPgto,
        PagamentoVenda,
        QuitacaoCrediarioCliente,
        RecebimentoCliente,
        TrocaFormasPagamento,
        TrocaFormasPagto,
        VendaCartao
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
        ValoresDescontoItemInternoICMS = 26,
        Acrescimo_ICMS = 27,
        Acrescimo_ISS = 28,
        Acrescimo_ND = 29,
        CANCELAMENTO = 30,
        Cancelamento_ICMS = 31,
        Cancelamento_ISS = 32,
        Cancelamento_ND = 33,
        DESCONTO = 34,
        DF = 35,
        Desconto_ICMS = 36,
        Desconto_ISS = 37,
        Desconto_ND = 38,
        F = 39,
        FF = 40,
        FS = 41,
        I = 42,
        ICMS = 43,
        ICMSAliquota = 44,
        ICMSSubstituicaoTributaria = 45,
        II = 46,
        IOF = 47,
        IS = 48,
        ISS = 49,
        ISSQN = 50,
        ISSSubstituicaoTributaria = 51,
        N = 52,
        NN = 53,
        NP = 54,
        NS = 55,
        Nao_Fiscal_Nominal = 56,
        RR = 57,
        S = 58,
        // usados pela replicação (020)
        Cancelamentos = 59,
        Desconto = 60,
        Isenção = 61,
        Substituição = 62,
        NãoIncidência = 63,
        Acréscimo = 64,
        AliquotaIcms = 65,
        CancelamentoICms = 66,
        TotalServicoIss = 67,
        CancelamentoAcrescimoICms = 68,
        CancelamentoAcrescimoISS = 69,
        IsençãoIss = 70,
        NãoIncidênciaIss = 71,
        TotalizadorIss = 72
    }

    /// <summary>
    /// Takes no arguments and returns text.
    /// </summary>
    public delegate string delegateProdutosTicket();
}
