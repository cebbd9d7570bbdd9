/*
 * Keeps the back-office card movement rows of a synced sale in line with the sale's own card
 * payments, and tells whether a sale is linked to a loss or internal consumption record. The card
 * check sums the sale's credit and debit payments, then reads the back-office card rows for the
 * same company, consumer ECF id, PDV and shift, and compares the two totals. On a mismatch it
 * queues deletes for the card and card history rows. It then lets processarPagamentos append the
 * rebuilt payment commands to the same list and runs them all in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Melnorel.RenlaZa.Business.Sistema;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;

namespace Melnorel.RenlaZa.Replicador.Business {
    public partial class RetaguardaCaixa {
        /// <summary>
        /// Does nothing without a sale or a nonzero consumer ECF id. Any exception is logged and
        /// swallowed, so a failed check never reaches the caller.
        /// </summary>
        private void verificaNecessidadeAtualizarPgtosCartao(Venda venda, int idECFConsumidor, bool replicandoVendaCanceladaNaoExistentePFWin, bool replicandoCancelamentoVendaExistentePFWin, List<ItemVenda> itensVendaValidos) {
            if(venda == null || idECFConsumidor == 0)
                return;

            Util.GerarLog(TiposLog.DIAGNOSTICOS, $"Replicando cartão com venda existente no PFWin: verificando necessidade de atualizar os cartões da venda {venda.Id}");
            try {
                List<Pagamento> pagamentosCartoes = new List<Pagamento>();
                foreach(var pg in venda.Pagamentos) {
                    // Only credit and debit classes count, and payments with no form of payment
                    // are skipped. A sale with no card payments is left untouched.
                    if(pg.FormaPagamento != null && (pg.FormaPagamento.Classe == ClassesFormaPagamento.CartaoCredito || pg.FormaPagamento.Classe == ClassesFormaPagamento.CartaoDebito))
                        pagamentosCartoes.Add(pg);
                }

                if(pagamentosCartoes.Count > 0) {
                    Util.GerarLog(TiposLog.DIAGNOSTICOS, $"Replicando cartão com venda existente no PFWin: a venda {venda.Id} possui {pagamentosCartoes.Count} pagamento(s) em cartão, realizando processamento de validação");

                    var totalPgsCartaoCFWIN = 0.0;
                    var totalPgsCartaoPFWin = 0.0;

                    totalPgsCartaoCFWIN = pagamentosCartoes.Sum(x => x.Valor);

                    #region Comandos

                    List<String> comandos = new List<string>();

                    // The filter is the same one the delete statements use below, so the compared
                    // total covers exactly the rows that would be replaced.
                    var select = "SELECT MC.DAT_MOVIMENTO, MC.TIPO, MC.MOVIMENTO_CARTAO_ID, MC.VAL_CARTAO FROM MOVIMENTO_CARTAO MC " +
                                $"WHERE MC.EMPRESA_ID={ Replicador.RegistroConexaoAtual.IdEmpresa } AND MC.ECF_CONSUMIDOR_ID={ idECFConsumidor } " +
                                $"AND MC.PDV_ID={venda.Caixa.PDV.Id} AND MC.TURNO_ID={venda.Caixa.Turno}";

                    DataSet dadosPgCartao = Replicador.ComunicacaoRetaguarda.ObterDados(select);

                    if(!Util.IsEmpty(dadosPgCartao) && !Util.IsEmpty(dadosPgCartao.Tables[0])) {
                        for(int i = 0; i < dadosPgCartao.Tables[0].Rows.Count; i++) {
                            // VAL_CARTAO is read as a decimal and summed as a double, so it can be
                            // compared with the point-of-sale total.
                            totalPgsCartaoPFWin += Convert.ToDouble(Replicador.Field<System.Decimal>(dadosPgCartao.Tables[0].Rows[i], "VAL_CARTAO"));
                        }
                    }

                    #endregion Comandos

                    #region Verifica total dos cartões da venda

                    // The totals are compared to the cent. For example, card payments of 50.00 and
                    // 30.00 give 80.00: back-office rows summing to 50.00 trigger a rebuild, while
                    // rows summing to 80.00 only log.
                    if(Math.Round(totalPgsCartaoCFWIN, 2) != Math.Round(totalPgsCartaoPFWin, 2)) {
                        Util.GerarLog(TiposLog.DIAGNOSTICOS, $"Replicando cartão com venda existente no PFWin: a venda {venda.Id} possui divergência de valores no total de cartões com a retaguarda. CFWIN: {totalPgsCartaoCFWIN.ToString("C")} | PFWin: {totalPgsCartaoPFWin.ToString("C")}");

                        #region Adiciona os deletes

                        var delete = "DELETE FROM MOVIMENTO_CARTAO MC " +
                                    $"WHERE MC.EMPRESA_ID={Replicador.RegistroConexaoAtual.IdEmpresa} AND MC.ECF_CONSUMIDOR_ID={idECFConsumidor} " +
                                    $"AND MC.PDV_ID={venda.Caixa.PDV.Id} AND MC.TURNO_ID={venda.Caixa.Turno}";

                        comandos.Add(delete);

                        delete = "DELETE FROM HISTORICO_MOVIMENTO_CARTAO HMC " +
                                    $"WHERE HMC.EMPRESA_ID={Replicador.RegistroConexaoAtual.IdEmpresa} AND HMC.ECF_CONSUMIDOR_ID={idECFConsumidor} " +
                                    $"AND HMC.PDV_ID={venda.Caixa.PDV.Id} AND HMC.TURNO_ID={venda.Caixa.Turno}";

                        comandos.Add(delete);

                        #endregion Adiciona os deletes

                        Dictionary<int, int> idsValeGerado, idsValeCompra, idsProdutoKF;

                        // The list is passed by ref, so the payment commands are appended after
                        // the two deletes and run together with them.
                        processarPagamentos(replicandoVendaCanceladaNaoExistentePFWin, replicandoCancelamentoVendaExistentePFWin, idECFConsumidor, venda, itensVendaValidos, null, null, null, ref comandos, out idsValeGerado, out idsValeCompra, out idsProdutoKF, true); // vai gerar os comandos dos pagamentos com os deletes criados

                        if(Util.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.DIAGNOSTICOS, "Replicando cartão com venda existente no PFWin: comandos a serem executados na retaguarda \n " + string.Join(";", comandos));

                        // The two deletes are always first in the list. If no payment command was
                        // appended, the count stays at 2 and nothing runs, so card rows are never
                        // removed without being rebuilt.
                        if(comandos.Count > 2) // existe mais que o deletes dos cartões
                            Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandos);
                        else
                            Util.GerarLog(TiposLog.DIAGNOSTICOS, "Replicando cartão com venda existente no PFWin: bloqueio de comando efetuado, existe somente os comandos de DELETE");
                    } else {
                        Util.GerarLog(TiposLog.DIAGNOSTICOS, $"Replicando cartão com venda existente no PFWin: total de cartões da venda {venda.Id} esta correto na retaguarda");
                    }
                    #endregion
                }
            } catch(Exception e) {
                Util.GerarLog(TiposLog.DIAGNOSTICOS, $"Replicando cartão com venda existente no PFWin: problemas para processar pagamentos em cartões da venda {venda.Id}. {e.Message}");
            }
        }

        /// <summary>
        /// Fetches at most one id of a loss or internal consumption record whose linked sale is
        /// this one. With no match, SingleOrDefault yields null, and the lifted comparison null
        /// &gt; 0 is false.
        /// </summary>
        private static bool verificarExistenciaRegistroOperacaoPerdaConsumoProprio(Venda venda) {
            return Sessao.QueryOver<PerdaConsumoProprio>()
                .Where(p => p.RegistroVendaRespectivo.Id == venda.Id)
                .Select(p => p.Id)
                .Take(1)
                .SingleOrDefault<int?>() > 0;
        }
    }
}
