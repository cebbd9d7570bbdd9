/*
 * Declares the numeric codes shared across the point-of-sale modules. They cover transaction kinds
 * for several card-terminal protocols, how a task error is handled, item tax treatment and NFC-e
 * number usage, plus trigger names, voucher kinds, units of measure, sale kinds and a smart-POS
 * manager kind. The types hold no state and no methods. What matters is the integer behind each
 * member, because that is what gets compared, cast and kept. Changing an explicit number changes
 * what every cast from a received integer yields, and inserting a member above implicitly numbered
 * ones shifts all later values.
 */
using System;
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    #region Enum's de Modelos Diferentes

    /// <summary>
    /// Define os tipos de transação TEF que poderão ser utilizados para envio de
    /// comandos para uma máquina SiTef
    /// </summary>
    public enum TiposTransacaoCliSiTef
    {
        /// <summary>
        /// Operação de pagamento por correspondente bancário.
        /// </summary>
        CorrespondenteBancario = 5501,

        /// <summary>
        /// Valor resevado para operações não mapeadas no momento da construção deste enum
        /// </summary>
        Outras = 5502,

        /// <summary>
        /// Operação de cancelamento de transações financeiras
        /// </summary>
        Cancelamento = 40,
        TransacaoCartao = 5503,
        SaqueViaEstabelecimento = Cancelamento
    }

    /// <summary>
    /// Define os tipos de transação DTEF que poderão ser utilizados para envio de
    /// comandos para uma máquina DTEF
    /// </summary>
    public enum TiposTransacaoDTEF
    {
        /// <summary>
        /// Operação de cancelamento de transações financeiras
        /// </summary>
        Cancelamento = 1,

        /// <summary>
        /// Valor resevado para operações não mapeadas no momento da construção deste enum
        /// </summary>
        Outras = 2
    }

    /// <summary>
    /// SEICON - Define os tipos de transação Seicon
    /// </summary>
    public enum TiposTransacaoSeicon
    {
        /// <summary>
        /// Consulta de saldo no custo simplificado.
        /// </summary>
        ConsultaSaldo = 0,

        /// <summary>
        /// Solicitação de pagamento pós-pago.
        /// </summary>
        Pagamento = 1,

        /// <summary>
        /// Cancelamento de pagamento pós-pago.
        /// </summary>
        CancelamentoPagamento = 2,
        Cancelamento = CancelamentoPagamento,
        Consulta = ConsultaSaldo,
        Venda = Pagamento
    }

    /// <summary>
    /// Define os tipos de transação TEF Discado que poderão ser utilizados para envio de
    /// comandos para uma máquina TEF Discado
    /// </summary>
    public enum TiposTransacaoTEFDiscado
    {
        /// <summary>
        /// Values run without gaps from 0 to 7, so a received integer in that range casts straight
        /// to a member: 3 gives CompraCartao, 4 gives Cancelamento. An integer outside the range
        /// still casts but matches no member.
        /// </summary>
        VerificacaoAtivo = 0,
        Administrativa = 1,
        Cheque = 2,
        CompraCartao = 3,
        Cancelamento = 4,
        Confirmacao = 5,
        NaoConfirmacao = 6,
        Outro = 7,
        Venda = CompraCartao
    }

    /// <summary>
    /// No explicit values, so the members are 0, 1 and 2, and a field of this type left unassigned
    /// reads as AguardandoDecisaoUsuario.
    /// </summary>
    public enum TiposTratamentoErroExecucaoTarefa
    {
        AguardandoDecisaoUsuario,
        RepetirExecucao,
        DesistirExecucao,
        Abortar = DesistirExecucao,
        Repetir = RepetirExecucao
    }

    /// <summary>
    /// Lista com os tipos de tributação manuais que podem ser utilizados para um item de venda.
    ///
    /// NOTA: Os nomes das propriedades devem ser os mesmos da coluna TIPOTRIBUTACAOMANUAL na tabela ITEMVENDA.
    /// </summary>
    public enum TiposTributacaoItemVenda
    {
        /// <summary>
        /// Indica que o tipo de tributação é desconhecido.
        /// Geralmente é aplicado quando um valor não mapeado
        /// foi obtido de um item de venda vindo do retaguarda.
        /// </summary>
        Desconhecido = 0,

        /// <summary>
        /// CST - 00 Tributada normalmente.
        /// </summary>
        TributadoICMS = 1,

        /// <summary>
        /// CST - 40 Isenta.
        /// </summary>
        IsentoICMS = 2,

        /// <summary>
        /// CST - 41 Não incidência.
        /// </summary>
        NaoIncidenteICMS = 3,

        /// <summary>
        /// CST - 60 ICMS fixo.
        /// </summary>
        SubstituidoICMS = 4,

        /// <summary>
        /// CST - 90 ISS - ICMSTOT não será calculado.
        /// </summary>
        TributadoISS = 5,

        /// <summary>
        /// CST - 91 ISS - ICMSTOT não será calculado.
        /// </summary>
        IsentoISS = 6,

        /// <summary>
        /// CST - 92 ISS - ICMSTOT não será calculado.
        /// </summary>
        NaoIncidenteISS = 7,

        /// <summary>
        /// CST - 93 ISS - ICMSTOT não será calculado.
        /// </summary>
        SubstituidoISS = 8,

        /// <summary>
        /// Value 9. From here to Outros the members carry no CST note, and together with those
        /// above they form the unbroken range 0 to 11.
        /// </summary>
        BaseCalculoReduzidaICMS = 9,

        Monofasica = 10,

        /// <summary>
        /// Highest member, at 11. It is Desconhecido (0), not Outros, that
        /// default(TiposTributacaoItemVenda) yields.
        /// </summary>
        Outros = 11,
        CombustivelSubstituicao,
        DF,
        ExcentoServico,
        FF = SubstituidoICMS,
        FS = SubstituidoISS,
        ICMS = TributadoICMS,
        ICMSCOD00 = TributadoICMS,
        ICMSCOD10 = 19,
        ICMSCOD20,
        ICMSCOD60 = SubstituidoICMS,
        ICMSSTcestaBasicaQuantidade = 22,
        ICMSSTprodServPadrao,
        ICMS_ISENTO = IsentoICMS,
        ICMS_NAO_TRIBUTADO = NaoIncidenteICMS,
        ICMS_T1 = 26,
        ICMS_T2,
        ICMS_T3,
        ICMS_TAB_A,
        ICMS_TAB_A_COM_SUB_TRIB,
        ICMS_TAB_FCI,
        ICMS_TAB_FCI_COM_SUB_TRIB,
        II = IsentoICMS,
        IOF = 34,
        IS = IsentoISS,
        ISS = TributadoISS,
        ISSQN = TributadoISS,
        ISSQNIntegral = 38,
        ISSQNIntragralIPI,
        ISSQN_R,
        ISSQN_V,
        ISSQN_VR,
        ITVICMSNaoTributado,
        ITVISSQN,
        ITVIcmsExterno,
        ITVIcmsInternoTodoDispositivo,
        ITVIcmsIsento,
        ITVIcmsSubstituicaoTributaria,
        ITVNaoTributado,
        IndexadorSLM,
        Isencao = IsentoICMS,
        IsencaoServico = 52,
        IsencoesNaoIncid,
        Isento = IsentoICMS,
        IsentoNaoTributado = 55,
        LancamentoManual,
        NN = NaoIncidenteICMS,
        NP = 58,
        NS = NaoIncidenteISS,
        NaoTributado = NaoIncidenteICMS,
        NaoTributadoServico = 61,
        Naoincidente = NaoIncidenteICMS,
        Normal = TributadoICMS,
        Produto = 64,
        RR,
        ReducaoICMSporCargaTrib,
        RetencaoISSQN,
        Semtributacao,
        Substituicao = SubstituidoICMS,
        SubstituicaoReducaoBaseCalculo = 70,
        SubstituicaoTributaria = SubstituidoICMS,
        SubstituicaoTributaria_COMBUSTIVEL = 72,
        SubstituicaoTributaria_COMBUSTIVEL_COM_SUB_TRIB,
        SubstituicaoTributaria_OUTROS_PRODUTOS_COM_CEST,
        T,
        T00 = TributadoICMS,
        T40 = IsentoICMS,
        T41 = NaoIncidenteICMS,
        T50 = 79,
        T51,
        TITV_ICMS = TributadoICMS,
        TITV_ISSQN = TributadoISS,
        TITV_IsentoNaoIncidenteDiferenciado = 83,
        TITV_ST = SubstituidoICMS,
        TRIBUTADO_INTEGRALMENTE = 85,
        Tributado = TributadoICMS,
        TributadoReducaoBaseCalculo = 87,
        TributadoServico,
        // usados pela replicação (020)
        Tributavel = 89,
        Imune = 90,
        Retencao = 91,
        RetencaoDedutora = 92,
        RetencaoSubstituicao = 93,
        F = 94,
        I = 95,
        ICMC = 96,
        Na = 97,
        Nao = 98,
        S = 99,
        St = 100
    }

    /// <summary>
    /// All values are explicit and contiguous from 0 to 6, so an unset field reads as
    /// NotaComumAutorizadaOuEmitidaEmContingencia. Renumbering a member changes what existing
    /// integers decode to.
    /// </summary>
    public enum TiposUtilizacaoNumeroNFCe
    {
        NotaComumAutorizadaOuEmitidaEmContingencia = 0,
        NumeroDescartadoPorTratamentoEmissaoContingencia = 1,
        NotaImediatamenteRejeitada = 2,
        NotaRejeitadaSubstituida = 3,
        SaltoNumeracaoDetectado = 4,
        EmissaoInterrompidaPorQuedaSistema = 5,
        SemRetornoAguardandoConfirmacao = 6,
        CanceladoNaoAutorizado = 7,
        JulgadoPelaValidade = 8,
        LiberadoParaTratamentoDescartavelSequencia = 9,
        LiberadoParaTratamentoDoisOuDescartavelIndependente = 10,
        LiberadoParaTratamentoUm = 11,
        NumeroAlocadoNaSefaz = 12,
        NumeroDescartadoAbortadoAntesUtilizacao = 13,
        NumeroNaoUtilizado_ContenhoNumeroNoTagCertaCabeDFeAceitarRejeitar = 14,
        NumeroNaoUtilizado_JaUtilizadoPelaRetaguarda = 15,
        NumeroUtilizado = 16,
        ProcessingWithRejectionNumberNotInformed = 17,
        PuladoEModeloTres = 18,
        SaltoNumeracao = 19,
        Used = 20
    }

    /// <summary>
    /// Tipo de Triggers utilizados entre os módulos
    /// </summary>
    public enum TriggerCFWinPFWin
    {
        /// <summary>
        /// Trigger relacionado com as Aliquotas de IBPT
        /// </summary>
        [Description("CFWIN_ALIQUOTAS_IBPT_AIUD0")]
        AliquotaIBPT,

        /// <summary>
        /// Trigger relacionado com Perfil de IBPT
        /// </summary>
        [Description("CFWIN_PERFIL_IBPT_AIUD0")]
        PerfilIBPT,
        AliquotaImpostoTotalInserted,
        AliquotaImpostoTotalUpdated
    }

    /// <summary>
    /// Tipos utilizado pelo classe ValePromocao
    /// </summary>
    public enum TiposValePromocao
    {
        /// <summary>
        /// Values 0, 1 and 2. Washing is a single kind here but is split by vehicle size in
        /// TiposValePromocaoImpressos, whose numbers differ. A direct cast between the two
        /// therefore mismatches: ValeLavagem (2) cast across becomes ValeBrinde (0x02), and
        /// ValePontosFidelidade (0) matches no printed member.
        /// </summary>
        ValePontosFidelidade = 0,

        ValeBrinde = 1,

        ValeLavagem = 2,
        DescontoPorLitrosVendidos = ValeBrinde,
        Vale = ValePontosFidelidade,
        ValePontos = ValePontosFidelidade,
        Combustivel = ValeBrinde
    }

    /// <summary>
    /// Tipos utilizado pelo classe ValePromocao
    /// Esses valores são usados para identificar cada vale no arquivo "valepromocao.cfg"
    /// </summary>
    public enum TiposValePromocaoImpressos
    {
        /// <summary>
        /// Each member is a distinct power of two (1, 2, 4, 8), so values can be OR-combined and
        /// tested with a mask. For example, 0x01 | 0x04 = 5 marks loyalty points plus light-vehicle
        /// washing, and (5 &amp; 0x02) == 0 shows that no gift voucher is included.
        /// </summary>
        ValePontosFidelidade = 0x01,

        ValeBrinde = 0x02,

        ValeLavagemVeiculosLeves = 0x04,

        /// <summary>
        /// The enum has no Flags attribute, so a combined value such as 5 prints as "5" from
        /// ToString rather than as member names. The value 0, meaning nothing selected, has no
        /// named member.
        /// </summary>
        ValeLavagemVeiculosPesados = 0x08,
        ValeCreditoCliente = 16,
        ValeFidelidade = 32,
        ValePontos = 64
    }

    /// <summary>
    /// Unidades de medida utilizadas nos produtos
    /// </summary>
    public enum UnidadeMedida
    {
        /// <summary>
        /// Caso nenhuma unidade seja informada, será utilizado essa opção
        /// </summary>
        Nenhum,

        /// <summary>
        /// Implicit numbering makes Nenhum 0 and the following members 1 to 7 in order, from Caixa
        /// at 1 to Unidade at 7. Inserting a member shifts every later value.
        /// </summary>
        Caixa,

        Duzia,

        Kg,

        Lts,

        M3,

        Metros,

        Unidade
    }
    #endregion Enum's de Modelos Diferentes

    #region Enum's de classes de Regras de Negócio

    /// <summary>
    /// Tipos de Vendas allowed (Não Utilizar para o processamento do Caixa Alto)
    /// </summary>
    public enum TiposVendaRetaguarda
    {
        /// <summary>
        /// Implicit values are Nenhum 0, Avista 1, Aprazo 2 and Promocional 3, so an unset field of
        /// this type reads as Nenhum.
        /// </summary>
        Nenhum,

        Avista,

        Aprazo,

        Promocional,
        Prazo = Aprazo,
        VendaLoja = 5,
        Vista = Avista
    }

    /// <summary>
    /// Tipos de venda utilizando para preencher o campo TIPOVENDA da VENDA
    /// </summary>
    public enum TiposVenda
    {
        /// <summary>
        /// Venda normal do caixa.
        /// </summary>
        VendaComum,

        /// <summary>
        /// Cupom emitido para informar ao cliente o cáculo do saldo remanescente de abastecimentos para baixa na próxima abastecida.
        /// </summary>
        CupomRemanescenteCombustiveis,

        /// <summary>
        /// Cupom emitido ao final de processos de incialização e reduções Z, para informar ao cliente o cáculo da baixa automática
        /// de combustíveis pendinentes, sendo necessário a emissão postrior para cada pendência baixada pelo processo.
        /// </summary>
        BaixaAutomaticaAbastecimentoPendente,

        /// <summary>
        /// Cupom emitido ao final de processos de incialização e redução Z, para informar ao cliente o cáculo da baixa automática
        /// de combustíveis pendinentes, informando apenas a quantidade de combustível de pendência baixada gerando o valor 0 (zero).
        /// </summary>
        BaixaAbastecimentosPendentesReducaoZ = 4,

        /// <summary>
        /// Cupom emitido para informar ao cliente o cáculo do saldo remanescente de abastecimentos, utilizado em PAFs-ECFs
        /// sem método de autorização de baixa de abastecimentos pendentes.
        /// </summary>
        CupomRemanescenteCombustiveisPAFECF,

        /// <summary>
        /// Venda de RPS para uso pelo sistema LC que não gera ECF e utiliza apenas o spool do CupomFiscal para
        /// fazer a emissão de 2 vias do cupom de venda em prazo
        /// </summary>
        VendaRPS,

        /// <summary>
        /// Cupom de venda ou de contingência com itens de prateleira. Este cupom apresenta um resito com um valor em dinheiro
        /// (R$ xx,xx) relacionado ao produtos que porventura ficaram sem seus saldos devidamente tratados no processo de redução Z
        /// </summary>
        CupomSaldoRemanescenteProdutosPrateleira,

        /// <summary>
        /// Counting on from the explicit 4 above, this member is 8. The sequence is VendaComum 0,
        /// then 1 and 2, then 3 skipped, then 4, 5, 6, 7 and 8.
        /// </summary>
        CupomReferenteNotaFiscalVendaCombustivelSemAutomacao,

        /// <summary>
        /// Cupom para baixa itens relacionados a perda ou consumo proprio de mercadorias que alteram o estoque.
        /// </summary>
        RegistroPerdaOuConsumoProprio,

        /// <summary>
        /// Value 10, the last member. The trailing comma is allowed, and a member added after it
        /// would continue at 11.
        /// </summary>
        BaixaPreContaPaga,
        AbastecimentoPendente,
        AbastecimentoSemAutomacao,
        AcobertamentoNotaFiscalPendente,
        Afericao,
        AfericaoComRetorno,
        AfericaoSemRetorno,
        Baixa,
        BaixaAutomaticaPendenciaAbastecimento = BaixaAutomaticaAbastecimentoPendente,
        BaixaManualPendenciaAbastecimento = 19,
        CompraCliente,
        CompraConsignacao,
        CompraFormaPagamento,
        Compras,
        Comum = VendaComum,
        ConsumoProprio = RegistroPerdaOuConsumoProprio,
        Contingencia = 26,
        Cupom,
        CupomFiscal,
        Desconto,
        Devolucao,
        DevolucaoVasilhame,
        ECF = VendaComum,
        Faturamento = 33,
        Interna,
        Manual,
        NFConsumidorEletronica,
        NFPaulista,
        NFPaulistaDesconto,
        NFSe = VendaRPS,
        NaoFiscal = 40,
        NaoFiscalEntregaFutura,
        Normal = VendaComum,
        NotaFiscalPrazo = 43,
        OperacaoNFCE,
        OperacaoPerdaConsumoProprio = RegistroPerdaOuConsumoProprio,
        Oramento = Orcamento,
        Orcamento = 47,
        OrcamentoPosto,
        Perda = RegistroPerdaOuConsumoProprio,
        PerdaConsumoProprio = RegistroPerdaOuConsumoProprio,
        PerdaOuConsumoProprio = RegistroPerdaOuConsumoProprio,
        Preparo = 52,
        RPS = VendaRPS,
        RPSNotaFiscalServicosEletronica = VendaRPS,
        RecebimentoNaoFiscal = 55,
        RegistroDevolucao,
        RemanescenteEncerranteComputado,
        RemanescenteEncerranteSemImpacto,
        Revenda,
        SaldoRemanescentePAFECF = CupomRemanescenteCombustiveisPAFECF,
        SemConsumidorIdentificadoComSubstIcms = 61,
        SemPreco,
        SmartOIL,
        Treinamento,
        Troca,
        TrocaDeFormaDePagamento,
        Venda = VendaComum,
        VendaAvulsa = 68,
        VendaCupom,
        VendaNFiscal,
        VendaPdv = VendaComum,
        VendaSAT = 72,
        VendaServicoRPS = VendaRPS,
        VendaConsumidor = 74,
        VendaDeFuncionario = 75,
        // usados pela replicação (020)
        CTrocaProdutoEntregueERP = 76,
        CTrocaProdutoPendEntregueERP = 77,
        SemDocumentoFiscal = 78,
        // usados pela replicação (020)
        PDVVinculado = 79,
        AutomaticaFechamentoTurno = 80,
        CompraReposicaoEstoque = 81,
        Desconhecida = 82,
        Provimento = 83
    }

    #endregion Enum's de classes de Regras de Negócio

    #region Enum's de classes de Comunicação Externa

    /// <summary>
    /// No member is 0, so a default or zero-initialized field of this type matches neither Outros
    /// nor QRBeltaro, and Enum.IsDefined returns false for it. Values must be assigned explicitly.
    /// </summary>
    public enum tipoGerenciadorTefSmartPos
    {
        Outros = 1,

        QRBeltaro = 19
    }

    #endregion Enum's de classes de Comunicação Externa
}
