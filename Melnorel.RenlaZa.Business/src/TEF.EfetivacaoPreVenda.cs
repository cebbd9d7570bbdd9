/*
 * TEF members the POS WiFi terminal monitor (part 005) and the till (part 014) call for the card
 * pre-sales (PreVendaTEF) of a terminal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        /// <summary>
        /// Pré-vendas TEF do terminal ainda não finalizadas, da mais antiga para a mais nova, do tipo de
        /// TEF do terminal: as que não têm pagamento com cartão de outro tipo que o que o MonitorTerminal
        /// grava (POSWithTEFDiscado no POS PayGo, CliSiTef no Sitef WiFi), inclusive a gravada aberta
        /// antes da cobrança do cartão, ainda sem pagamento. Vêm com os itens e os pagamentos carregados:
        /// o MonitorTerminal lê o ValorTotal depois que a gravação limpa a sessão.
        /// </summary>
        public static List<PreVendaTEF> RecuperarPreVendasTEFPendentesTerminal(TiposTEF tipoTEF, int numeroTerminal)
        {
            TiposTEF tipoPagamento = tipoTEF == TiposTEF.POSWithTEFDiscado ? TiposTEF.POSWithTEFDiscado : TiposTEF.CliSiTef;
            return Sistema.Sessao.QueryOver<PreVendaTEF>()
                .Where(p => p.NumeroTerminal == numeroTerminal && !p.Finalizado)
                .Fetch(p => p.Itens).Eager
                .OrderBy(p => p.Id).Asc
                .TransformUsing(Transformers.DistinctRootEntity)
                .List().Where(p => p.PagamentosComCartao.All(d => d.TipoTEF == tipoPagamento)).ToList();
        }

        /// <summary>
        /// Efetivação da pré-venda TEF como venda no PDV, como a tela do PDV faz a venda: os itens
        /// vendidos (o cupom aberto no primeiro, os abastecimentos reservados ao terminal do POS
        /// pela pré-venda), os pagamentos com cartão já autorizados no POS e a finalização com o
        /// documento fiscal, cujo texto vai para a pré-venda quando ela é impressa no POS. Sem a
        /// venda finalizada, a pré-venda fica com erro de impressão da venda (e seus abastecimentos
        /// são liberados por quem chama).
        /// </summary>
        public static void ImprimirPreVendaTEF(int idPreVendaTEF, IComunicacaoUsuario comunicacaoUsuario)
        {
            PreVendaTEF preVendaTEF = DAO.RecuperarUnico<PreVendaTEF>(idPreVendaTEF);
            if (preVendaTEF == null)
                return;

            // Left in this state by a till that stops halfway (TratarPreVendasTEFImpressaoIncompleta).
            preVendaTEF.Situacao = StatusPreVendaTEF.ProcessandoEmissaoComprovanteFiscal;
            DAO.Salvar(preVendaTEF);

            bool efetivou = false;
            Data.Venda venda = PDV.VendaAtual = new Data.Venda { CPF_CNPJ_Consumidor = preVendaTEF.CPFCNPJCliente };
            PDV.PreVendaTEFAtual = preVendaTEF;
            try
            {
                ResultadoMetodo resultado = new ResultadoMetodo(true);
                foreach (ItemPreVendaTEF item in preVendaTEF.Itens.OrderBy(i => i.NumeroItem))
                {
                    resultado = PDV.VenderItem(new ItemVendaResumido(new ItemVenda { AbastecimentoAutomacao = item.AbastecimentoAutomacao, Bico = item.Bico, Combustivel = item.Combustivel, Produto = item.Produto, Servico = item.Servico, Quantidade = item.Quantidade, PrecoUnitario = item.PrecoUnitario, PrecoEspecial = item.PrecoEspecial, ValorDescontoAcrescimo = item.ValorDescontoAcrescimento, TipoDescontoAcrescimo = item.TipoDescontoAcrescimo, ValorTotal = item.ValorTotal }),
                        false, TiposVenda.Venda, TiposOrigemVenda.TEF, Sistema.UltimoCaixa);
                    if (!resultado.Sucesso)
                        break;
                }

                if (resultado.Sucesso)
                {
                    // The POS authorises one card transaction for what is due.
                    foreach (DetalhePagamentoCartao pagamentoCartao in preVendaTEF.PagamentosComCartao)
                        Pagamento.AdicionarPagamento(venda, FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cartao), null, Math.Round(venda.ValorTotalLiquido - venda.Pagamentos.Sum(p => p.Valor), 2), null, pagamentoCartao, null);

                    bool encerrarPDV = false, cupomCancelado = false, efetivouOperacao = false;
                    efetivou = (PDV.FinalizarOperacao(ref encerrarPDV, ref cupomCancelado, ref efetivouOperacao) || efetivouOperacao) && venda.Situacao == SituacoesVenda.Finalizada;
                }
                else
                    Util.GerarLog(TiposLog.TEF, "Pré-venda TEF " + idPreVendaTEF + " não efetivada: " + resultado.Mensagem);
            }
            finally
            {
                PDV.PreVendaTEFAtual = null;
            }

            preVendaTEF.NumeroPDVImpressao = Sistema.NumeroTerminal;
            preVendaTEF.NumeroDocImpresso = (int)venda.NumeroDocumentoFiscal;
            preVendaTEF.Situacao = efetivou ? StatusPreVendaTEF.VendaEfetivada : StatusPreVendaTEF.ErroImpressaoVenda;
            DAO.Salvar(preVendaTEF);
        }
    }
}
