using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Gaveta;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        /// <summary>
        /// Finalizar operação de perda de consumo próprio
        /// </summary>
        /// <param name="venda">venda realizada</param>
        /// <param name="comandosBD">comandos BD</param>
        internal static void FinalizarOperacaoPerdaConsumoProprio(Venda venda, ref List<ComandoBD> comandosBD)
        {
            // Creates the loss record when none is in progress, so a finished sale always produces
            // one insert command linked to it.
            PerdaConsumoProprioAtual = PerdaConsumoProprioAtual ?? new PerdaConsumoProprio();
            PerdaConsumoProprioAtual.Situacao = SituacoesVenda.Finalizada;
            PerdaConsumoProprioAtual.RegistroVendaRespectivo = venda;
            comandosBD.Add(new ComandoBD(PerdaConsumoProprioAtual, TipoComandoBD.Inserir));
        }

        /// <summary>
        /// With a single transaction the set is finalized as not confirmed and discarded; with more
        /// than one, the payments already made for the current operation are cancelled instead.
        /// </summary>
        private static void tratarFalhaPagamentoSiTef()
        {
            // Cancelar somente se MAIS DE UMA transação foi realizada
            if (ConjuntoTransacoesCliSiTef.Transacoes.Count > 1)
            {
                // The sale takes precedence over receipt, settlement and payment-method exchange;
                // only the first non-null operation in this order has its payments cancelled.
                if (VendaAtual.Iniciada)
                    Venda.CancelarPagamentos(VendaAtual);
                else if (ReceitaAtual != null)
                    CancelarPagamentos(ReceitaAtual);
                else if (QuitacaoAtual != null)
                    CancelarPagamentos(QuitacaoAtual);
                else if (TrocaFormasPgtoAtual != null)
                    CancelarPagamentos(TrocaFormasPgtoAtual);
            }
            else
            {
                TEF.FinalizarConjuntoTransacoesSiTef(ConjuntoTransacoesCliSiTef, false);
                ConjuntoTransacoesCliSiTef = null;
            }
        }

        private static void tratarFalhaPagamentoDTEF()
        {
            // Cancelar somente se MAIS DE UMA transação foi realizada
            if (ConjuntoTransacoesDTEF.Transacoes.Count > 1)
            {
                if (VendaAtual.Iniciada)
                    Venda.CancelarPagamentos(VendaAtual);
                else if (ReceitaAtual != null)
                    CancelarPagamentos(ReceitaAtual);
                else if (QuitacaoAtual != null)
                    CancelarPagamentos(QuitacaoAtual);
                else if (TrocaFormasPgtoAtual != null)
                    CancelarPagamentos(TrocaFormasPgtoAtual);
            }
            else
            {
                TEF.FinalizarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF, false);
                ConjuntoTransacoesDTEF = null;
            }
        }

        private static bool efetivarPagamentoECF(FormaPagamento formaPgto, double valor)
        {
            // Own-use stock losses register no payment on the fiscal printer and always count as
            // successful.
            if (VendaAtual.TipoVenda == TiposVenda.PerdaConsumoProprio)
                return true;

            // Registrar meio de pagamento
            InformacaoPagamento infoPgto = new InformacaoPagamento()
            {
                IdentificacaoFormaPagamento = formaPgto.DescricaoECF,
                Valor = valor
            };

            // Exchange vouchers carry extra text on the fiscal printer, so the printed payment is
            // marked as not valid as a receipt.
            if (formaPgto.Classe == ClassesFormaPagamento.ValesTroca)
                infoPgto.InformacaoAdicional = "NAO VALE COMO RECIBO";
            // The printer result is kept in retornoECF so callers can inspect the failure after
            // false is returned.
            retornoECF = ControleECF.Realizar(infoPgto, true);
            return retornoECF.SucessoComando;
        }

        private static bool tratarAberturaGaveta(double valorTroco, List<Pagamento> pagamentosOperacao)
        {
            bool usouGaveta = false;
            // Se utiliza gaveta
            if (Sistema.UtilizaGaveta)
            {
                // Verificar se já existe gaveta aberta
                usouGaveta = verificarGavetaAberta();
                // Se não possui
                if (!usouGaveta)
                {
                    // Consultar perfil 72
                    bool abrirGaveta = true;
                    // The drawer stays shut only when there is no change to give, the generic
                    // profile answers "n" and no payment is cash or cheque; a cash or cheque
                    // payment forces it open.
                    if (valorTroco <= 0 && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AbrirGavetaVendaSemMDIouCHQ) == "n")
                    {
                        bool possuiMDIouCHQ = false;
                        foreach (Pagamento pgto in pagamentosOperacao)
                            if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Dinheiro || pgto.FormaPagamento.Classe == ClassesFormaPagamento.Cheque)
                            {
                                possuiMDIouCHQ = true;
                                break;
                            }
                        if (!possuiMDIouCHQ)
                            abrirGaveta = false;
                    }
                    if (abrirGaveta)
                        usouGaveta = gaveta.Acionar().Sucesso;
                }
            }
            return usouGaveta;
        }

        /// <summary>
        /// Finalizar a operação em execução com impressão automática do CCF.
        /// </summary>
        /// <returns>Se a operação foi finalizada com sucesso</returns>
        public static bool FinalizarVendaCupomAutomatico()
        {
            // Clears the session by default.
            return FinalizarVendaCupomAutomatico(true);
        }

        /// <summary>
        /// Finalizar a operação em execução com impressão automática do CCF.
        /// </summary>
        /// <param name="limparSessao">indica se a operação deve ser finalizada e impresso o cupom</param>
        /// <returns>Se a operação foi finalizada com sucesso</returns>
        public static bool FinalizarVendaCupomAutomatico(bool limparSessao)
        {
            bool falha = false;
            // The same variable is passed for all three ref flags, so each write by
            // FinalizarOperacao overwrites the others; none of them is read afterwards, only the
            // return value.
            Boolean retorno = FinalizarOperacao(ref falha, ref falha, ref falha, limparSessao);
            // Se o caixa ficou travado
            if (Sistema.TecladoMouseTravados)
                // Liberar caixa
                Sistema.TravarTecladoMouse(false);
            return retorno;
        }

        /// <summary>
        /// Finalizar a operação em execução.
        /// </summary>
        /// <param name="subtotalizouCupom">Se subtotalizou o cupom antes da tela de emissão de documentos fiscais</param>
        /// <param name="ocorreuFalha">Se ocorreu falha na finalização</param>
        /// <param name="retornarCaixaLivreMesmoEmCasoDeErro">Se em caso de erro deve retornar que o caixa está travado, ou se o chamador tratará isto</param>
        /// <returns>Se a operação foi finalizada com sucesso</returns>
        public static bool FinalizarOperacao(ref bool subtotalizouCupom, ref bool ocorreuFalha, ref bool retornarCaixaLivreMesmoEmCasoDeErro)
        {
            // This overload always clears the session.
            return FinalizarOperacao(ref subtotalizouCupom, ref ocorreuFalha, ref retornarCaixaLivreMesmoEmCasoDeErro, true);
        }
    }
}
