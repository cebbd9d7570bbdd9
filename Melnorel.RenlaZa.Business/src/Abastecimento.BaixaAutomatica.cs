/*
 * Settles pending pump dispensings by issuing an automatic receipt, but first splits any
 * dispensing whose meter rolled over into two parts: one up to the meter's maximum and one from
 * zero. ExecutarBaixaAutomaticaAbastecimentos drives the settlement. It calls the split method,
 * keeps only dispensings cleared for sale, builds sale items and releases reservations, and a
 * static flag stops runs from overlapping. The split method and CriarAbastecimentoAutomacao queue
 * database commands and run them in one transaction, while the smaller helpers queue or return SQL
 * for the caller to run. Other methods total litres over a meter window or an id range, counting
 * each dispensing once whether it is stored as a pending record, an automation record, or both.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;

namespace Melnorel.RenlaZa.Business
{

    public partial class Abastecimento
    {
        private static System.Net.WebClient webClient = null;
        private static string enderecoServidorPFCBI = null;
        /// <summary>
        /// Set for the length of a settlement run; while it is true, further calls to
        /// ExecutarBaixaAutomaticaAbastecimentos return failure at once instead of running
        /// alongside.
        /// </summary>
        public static bool BaixandoAutomaticamenteAbastecimento = false;
        /// <summary>
        /// Plain data holder with no behaviour of its own; IdUltimoAbastecimentoPorBico maps one
        /// int key to one int value per entry.
        /// </summary>
        public class ControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica
        {
            public int IdCombustivel
            {
                get;
                set;
            }

            public int IdTanque
            {
                get;
                set;
            }

            public int IdUltimaMedicaoFisica
            {
                get;
                set;
            }

            public Dictionary<int, int> IdUltimoAbastecimentoPorBico
            {
                get;
                set;
            }
        }

        
        private static List<ItemSaldoCupomRemanescente> saldosRemanescentesOriginaisBicos = null;
                        
        /// <summary>
        /// The result is the one returned by the receipt issue, or a default failed result when
        /// nothing is cleared for sale or the card check blocks the sale.
        /// </summary>
        public static ResultadoMetodo ExecutarBaixaAutomaticaAbastecimentos(List<AbastecimentoPendente> abastecimentosPendentes, string mensagemLeiDeOlhoNoImposto)
        {
            // Returns failure without touching anything when a run is already under way, when
            // there is nothing to settle, or when NFC-e is active and its contingency mode demands
            // consumer identification.
            if (BaixandoAutomaticamenteAbastecimento || Util.IsNullOrEmpty(abastecimentosPendentes))
                return new ResultadoMetodo() { Sucesso = false };
            else if (Sistema.NFCeAtiva && NFCe.ExigirIdentificacaoConsumidorEmissaoNFCeContingencia())
            {
                Util.GerarLog(TiposLog.Informacao, "Abortando baixa automática de abastecimento pendente, porque a emissão de NFC-e encontra-se em modo de contingência");
                return new ResultadoMetodo() { Sucesso = false };
            }

            // Raised only after the guards pass, so an early return never leaves the flag set; it
            // is lowered again in the finally below, also when an exception escapes.
            BaixandoAutomaticamenteAbastecimento = true;

            //Realiza a baixa automática...
            ResultadoMetodo resultadoMetodo = new ResultadoMetodo() { Sucesso = false };
            List<ItemVendaResumido> itensVendaRealizar = new List<ItemVendaResumido>();
            try
            {

            //Verifica se existem abastecimentos que precisarão ser divididos
            List<AbastecimentoPendente> lstAbastecimentosPendentesDivididos = new List<AbastecimentoPendente>();
            foreach (AbastecimentoPendente ap in abastecimentosPendentes)
            {
                // With mostraMensagem false no alert is shown; a split here already inserts the
                // two parts and deletes the original in the database before any receipt is
                // attempted.
                List<AbastecimentoPendente> lstAPDivisao = DividirAbastecimentoPendenteEncerranteInicialMaiorQueEncerranteFinal(ap, false); //Divide abastecimento pendente caso este possuir encerrante inicial maior que o encerrante final.
                if (Util.IsNullOrEmpty(lstAPDivisao))
                    lstAbastecimentosPendentesDivididos.Add(ap); //Mantém o abastecimento original quando não houver divisão.

                foreach (AbastecimentoPendente apDdd in lstAPDivisao)
                    lstAbastecimentosPendentesDivididos.Add(apDdd);
            }

            abastecimentosPendentes = lstAbastecimentosPendentesDivididos;


            // Only dispensings whose check result has VendaPermitida set become sale items; the
            // others are left as they are.
            List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> resultadosSolicitacoesAcesso = VerificarSituacaoAbastecimentosPendentes(abastecimentosPendentes);
            foreach (ResultadoSolicitacaoAcessoExclusivoAbastecimento resultadoSA in resultadosSolicitacoesAcesso)
            {
                if (resultadoSA.VendaPermitida)
                {
                    // Quantity is recomputed from the total value and unit price instead of
                    // copying the stored quantity, so the item quantity follows from what was
                    // charged.
                    double qtdSQL = PDV.CalcularQuantidadeUsandoTruncamentoValores(resultadoSA.Abastecimento.ValorTotal, resultadoSA.Abastecimento.PrecoUnitario);

                    ItemVendaResumido itemVenda = new ItemVendaResumido(new ItemVenda
                    {
                        AbastecimentoAutomacao = Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(resultadoSA.Abastecimento),
                        Quantidade = qtdSQL,
                        Combustivel = resultadoSA.Abastecimento.Combustivel,
                        Produto = resultadoSA.Abastecimento.Produto,
                        Bico = resultadoSA.Abastecimento.Bico,
                        PrecoUnitario = resultadoSA.Abastecimento.PrecoUnitario
                    });

                    itensVendaRealizar.Add(itemVenda);
                }
            }


            // Everything below runs only when at least one dispensing was cleared; otherwise the
            // default failed result is returned.
            if (!Util.IsNullOrEmpty(itensVendaRealizar))
            {
                bool podeCriarVenda = true;
                DetalhePagamentoCartao detPagamentoCartao = null;

                // A card payment is linked only when exactly one item is sold and its automation
                // record has an integrated payment code above zero; with several items the receipt
                // is issued with no card detail.
                if (itensVendaRealizar.Count == 1 && itensVendaRealizar[0].ItemVenda.AbastecimentoAutomacao != null && itensVendaRealizar[0].ItemVenda.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado > 0)
                {
                    detPagamentoCartao = Pagamento.CriarDetalhePgtoCartaoReferenteSistemaIntegrado(itensVendaRealizar[0].ItemVenda.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado, itensVendaRealizar[0].ItemVenda.AbastecimentoAutomacao.NSUTransacaoSistemaIntegrado);
                    // When no card matches that code, the whole sale is blocked rather than issued
                    // without the payment.
                    if (detPagamentoCartao == null)
                    {
                        Util.GerarLog(TiposLog.Informacao, string.Format("Abortando baixa automática do abastecimento pendente de {0:c} com ID={1}, porque não encontrou cartão válido vinculado ao Gerenciador TEF {2}", itensVendaRealizar[0].ItemVenda.AbastecimentoAutomacao.ValorTotal, itensVendaRealizar[0].ItemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente, itensVendaRealizar[0].ItemVenda.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado));
                        podeCriarVenda = false;
                    }
                }

                if (podeCriarVenda)
                {
                    resultadoMetodo = Venda.ImprimirCupomAutomatico(itensVendaRealizar, TiposVenda.Orcamento, TiposOrigemVenda.EmitidaRenlaZa, Sistema.UltimoCaixa, detPagamentoCartao, false, true, false, mensagemLeiDeOlhoNoImposto, false);
                    if (!resultadoMetodo.Sucesso && !Util.IsNullOrTrimEmpty(resultadoMetodo.Mensagem))
                        Util.GerarLog(TiposLog.Informacao, "Ocorreu um erro ao realizar a baixa automatica dos abastecimentos pendentes: " + resultadoMetodo.Mensagem);
                }

                // Runs whenever there were items to sell, whether the receipt was issued, failed,
                // or was blocked by the card check.
                LiberarReservasAbastecimentosPendentes();

            }


            }
            finally
            {
                BaixandoAutomaticamenteAbastecimento = false;
            }
            return resultadoMetodo;
        }

        /// <summary>
        /// Sums the litres dispensed on one nozzle while communication was lost. It reads the
        /// pending and automation records whose meter readings lie between the loss and return
        /// readings. Records listed in idsAbastecimentosAutomacaoADesconsiderar are left out, and a
        /// null list means none are.
        /// </summary>
        internal static double RecuperarTotalLitrosAbastecimentosRealizadosDuranteFalhaComunicacao(VerificacaoBicoOffline bicoRetornoComunicacao, List<int> idsAbastecimentosAutomacaoADesconsiderar = null)
        {
            if (idsAbastecimentosAutomacaoADesconsiderar == null)
                idsAbastecimentosAutomacaoADesconsiderar = new List<int>();

            // The window is widened by 0.010 on each side so readings stored with rounding still
            // match: a loss at 1000.000 and a return at 1050.000 give 999.990 to 1050.010.
            double encerranteInicial = bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao - 0.010d;
            double encerranteFinal = bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao + 0.010d;

            // A record must both start and end inside the window, so one straddling either edge is
            // not counted; only records dated later than five days before the return are read.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<AbastecimentoPendente>().
                Add(Restrictions.Eq("Bico.Id", bicoRetornoComunicacao.Bico.Id)).
                Add(Restrictions.Ge("this.EncerranteInicial", encerranteInicial)).
                Add(Restrictions.Le("this.EncerranteFinal", encerranteFinal)).
                Add(Restrictions.Gt("this.DataHora", bicoRetornoComunicacao.DataHoraRetornoComunicacao.AddDays(-5))). //Data/Hora de retorno do dispositivo em falha ... subtrair 5 dias
                SetResultTransformer(new DistinctRootEntityResultTransformer());

            List<AbastecimentoPendente> abastecimentosPendentes = criteria.List<AbastecimentoPendente>().ToList();

            // A pending record with no automation link is always counted; a linked one is dropped
            // when its automation Id is in the exclusion list.
            double totalLitrosPendentes = Math.Round(abastecimentosPendentes.Where(ap => ap.AbastecimentoAutomacao == null || !idsAbastecimentosAutomacaoADesconsiderar.Contains(ap.AbastecimentoAutomacao.Id)).Sum(ap => ap.Quantidade), 3);

            criteria = Sistema.Sessao.CreateCriteria<AbastecimentoAutomacao>().
                Add(Restrictions.Eq("Bico.Id", bicoRetornoComunicacao.Bico.Id)).
                Add(Restrictions.Ge("this.EncerranteInicial", encerranteInicial)).
                Add(Restrictions.Le("this.EncerranteFinal", encerranteFinal)).
                Add(Restrictions.Gt("this.DataHora", bicoRetornoComunicacao.DataHoraRetornoComunicacao.AddDays(-5))). //Data/Hora de retorno do dispositivo em falha ... subtrair 5 dias
                SetResultTransformer(new DistinctRootEntityResultTransformer());

            List<AbastecimentoAutomacao> abastecimentosAutomacao = criteria.List<AbastecimentoAutomacao>().ToList();

            // Automation records whose pending record was already read are skipped, so a
            // dispensing stored in both tables counts once. For example, 20 L pending plus its
            // linked 20 L automation plus an unlinked 5 L automation totals 25 L.
            double totalLitrosAbastecimentosAutomacao = Math.Round(abastecimentosAutomacao.Where(aa => !idsAbastecimentosAutomacaoADesconsiderar.Contains(aa.Id) && !abastecimentosPendentes.Any(ap => ap.Id == aa.IdAbastecimentoPendente)).Sum(aa => aa.Quantidade), 3);

            totalLitrosPendentes = Math.Round(totalLitrosPendentes + totalLitrosAbastecimentosAutomacao, 3);

            return totalLitrosPendentes;
        }

        /// <summary>
        /// Only queues an INSERT carrying just the id into the caller's list, which must be
        /// non-null; nothing runs until the caller executes the list.
        /// </summary>
        public static void PrepararComandoRecriacaoAbastecimentoPendente(int id, ref List<ComandoBD> comandosBD)
        {
            string comandoSQL = string.Format("INSERT INTO ABASTECIMENTO_PENDENTE (ABASTECIMENTO_PENDENTE_ID) VALUES ({0})", id);

            comandosBD.Add(new ComandoBD(comandoSQL, TipoComandoBD.Query));
        }

        /// <summary>
        /// Asks USP_OBTEM_ENCERR_ABASTEC_MANUAL for meter data of a sale item dispensed without
        /// automation, passing the item id, nozzle id and quantity with three decimals and a dot
        /// separator. On success the new record is attached to the item and returned; otherwise the
        /// result is null.
        /// </summary>
        internal static EncerranteAbastecimentoSemAutomacao PreencherEncerrantesAbastecimentoManual(ItemVenda itemVenda)
        {
            string comandoSQL = string.Format("select encerranteId, encerranteFinal from USP_OBTEM_ENCERR_ABASTEC_MANUAL({0},{1},{2})", itemVenda.Id, itemVenda.Bico.Id, Util.ToString(itemVenda.Quantidade, "0.000", '.'));

            ISQLQuery consultaSkynet = Sistema.Sessao.CreateSQLQuery(comandoSQL);
            var dadosResultado = consultaSkynet.UniqueResult();

            // A log entry is written only when the result is not a row of at least two columns; a
            // well-formed row whose first value is zero returns null silently.
            if (dadosResultado != null && dadosResultado is object[] && (dadosResultado as object[]).Length >= 2)
            {
                // The as casts yield 0 for a null or differently typed column, which then fails
                // the check below. The first column, held in encerranteInicial, becomes the record
                // Id rather than a meter value.
                int encerranteInicial = ((object[])dadosResultado)[0] as int? ?? 0;
                double encerranteFinal = ((object[])dadosResultado)[1] as double? ?? 0;

                if (encerranteInicial > 0)
                {
                    EncerranteAbastecimentoSemAutomacao eas = new EncerranteAbastecimentoSemAutomacao();
                    eas.Id = encerranteInicial;
                    eas.ItemVenda = itemVenda;
                    eas.EncerranteFinal = encerranteFinal;

                    itemVenda.EncerranteAbastecimentoSemAutomacao = eas;

                    return eas;
                }
            }
            else
            {
                Util.GerarLog(TiposLog.Informacao, "Retorno incorreto da procedure USP_OBTEM_ENCERR_ABASTEC_MANUAL!");
            }
            return null;
        }

        /// <summary>
        /// Returns, without running it, an UPDATE that moves the nozzle's last stored meter back by
        /// qtdLitros and stamps the current time: a meter of 5000.000 less 12.345 litres leaves
        /// 4987.655.
        /// </summary>
        internal static string ObterComandoRetornoEncerranteUltimoAbastecimento(int idBico, double qtdLitros)
        {
            string comandoSQL = string.Format("UPDATE ult_encerrante_bico ueb SET ueb.encerrante = (ueb.encerrante - {0}), ueb.data_hora_ultimo_encerrante = current_timestamp WHERE ueb.bico_id = {1}", Util.ToString(qtdLitros, "0.000", '.'), idBico);

            return comandoSQL;
        }

        /// <summary>
        /// Creates a pending dispensing and its automation record, using a fresh generator id and
        /// the current time for both timestamps, and stores them in one transaction. Reserved
        /// records carry this terminal's number; the others wait for settlement.
        /// </summary>
        public static AbastecimentoAutomacao CriarAbastecimentoAutomacao(Data.Bico bico, Data.Combustivel combustivel, double quantidade, double precoUnitario, double valorTotal, double encerranteInicial, double encerranteFinal, bool reservarAbastecimentoParaVenda, FinalidadesAbastecimento finalidade, bool atualizarUltimoEncerranteBico)
        {
            AbastecimentoPendente abastecimentoPendente = new AbastecimentoPendente();
            abastecimentoPendente.Id = DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1);
            abastecimentoPendente.Bico = bico;
            abastecimentoPendente.Combustivel = combustivel;
            abastecimentoPendente.DataHora = DateTime.Now;
            abastecimentoPendente.DataHoraAutomacao = abastecimentoPendente.DataHora;
            abastecimentoPendente.EncerranteInicial = encerranteInicial;
            abastecimentoPendente.EncerranteFinal = encerranteFinal;
            abastecimentoPendente.PrecoUnitario = precoUnitario;
            abastecimentoPendente.Quantidade = quantidade;
            abastecimentoPendente.ValorTotal = valorTotal;
            abastecimentoPendente.Finalidade = finalidade;
            abastecimentoPendente.NaoAtualizarUltimoEncerrante = !atualizarUltimoEncerranteBico;
            if (reservarAbastecimentoParaVenda)
            {
                abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.ReservadoParaVenda;
                abastecimentoPendente.NumeroPDV = Sistema.NumeroTerminalConvertido;
            }
            else
            {
                abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.AguardandoBaixa;
            }

            // The automation record is built from the pending one, which is then linked back to
            // it; the pending insert is queued ahead of the automation insert.
            AbastecimentoAutomacao abastecimentoAutomacao = new AbastecimentoAutomacao(abastecimentoPendente);
            abastecimentoPendente.AbastecimentoAutomacao = abastecimentoAutomacao;




            List<ComandoBD> comandosBD = new List<ComandoBD>();
            comandosBD.Add(new ComandoBD { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.InserirPropsIgnore });
            comandosBD.Add(new ComandoBD { Objeto = abastecimentoAutomacao, TipoComando = TipoComandoBD.InserirPropsIgnore });

            // When the nozzle's meter is not to be updated, only its last received id and time
            // advance, and the WHERE clause lets that id only grow, never move back.
            if (abastecimentoPendente.NaoAtualizarUltimoEncerrante)
            {
                comandosBD.Add(new ComandoBD { Objeto = string.Format("UPDATE ULT_ENCERRANTE_BICO SET ULT_ABAST_RECEBIDO_ID = {0}, DATA_HORA_ULTIMO_ENCERRANTE = '{1:yyyy-MM-dd HH:mm:ss}' WHERE BICO_ID = {2} AND ULT_ABAST_RECEBIDO_ID < {0}", abastecimentoPendente.Id, abastecimentoPendente.DataHoraAutomacao, bico.Id), TipoComando = TipoComandoBD.Query });
            }

            DAO.ExecutarComandosTransacionados(comandosBD);

            return abastecimentoAutomacao;
        }

        /// <summary>
        /// Totals litres on a nozzle for pending ids in the inclusive range. It adds automation
        /// quantities matched by their pending id to pending records that have no automation
        /// record, so a dispensing present in both tables counts once; the sum is rounded to three
        /// decimals.
        /// </summary>
        public static double ObterQuantidadeTotalLitrosAbastecimentosIntervaloIDs(ISession sessao, int bicoId, int idMinimoConsiderado, int idMaximoConsiderado)
        {
            double quantidadeTotalAbastecimentoAutomacao = sessao.QueryOver<AbastecimentoAutomacao>()
                .Where(a => a.Bico.Id == bicoId && a.IdAbastecimentoPendente >= idMinimoConsiderado && a.IdAbastecimentoPendente <= idMaximoConsiderado)
                .Select(Projections.Sum<AbastecimentoAutomacao>(a => a.Quantidade)
            ).SingleOrDefault<double>();

            double quantidadeTotalAbastecimentoPendenteSemAutomacao = sessao.QueryOver<AbastecimentoPendente>()
                .Where(a => a.Bico.Id == bicoId && a.Id >= idMinimoConsiderado && a.Id <= idMaximoConsiderado && a.AbastecimentoAutomacao == null)
                .Select(Projections.Sum<AbastecimentoPendente>(a => a.Quantidade)
            ).SingleOrDefault<double>();

            return Math.Round(quantidadeTotalAbastecimentoAutomacao + quantidadeTotalAbastecimentoPendenteSemAutomacao, 3);

        }

        /// <summary>
        /// A fuel reference with Id 0 or below counts as no fuel, the same as null.
        /// </summary>
        public static bool AbastecimentoPendenteContemCombustivel(AbastecimentoPendente ap)
        {
            if (ap.Combustivel != null && ap.Combustivel.Id > 0)
                return true;

            return false;
        }

        /// <summary>
        /// A product reference with Id 0 or below counts as no product, the same as null.
        /// </summary>
        public static bool AbastecimentoPendenteContemProduto(AbastecimentoPendente ap)
        {
            if (ap.Produto != null && ap.Produto.Id > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Readies a dispensing for sale as either a product or a fuel, never both. A product is
        /// reloaded from the session and its cash price is set to the dispensing's unit price, then
        /// the fuel is cleared.
        /// </summary>
        public static void PrepararAbastecimentoPendenteParaBaixa(AbastecimentoPendente ap)
        {
            if (AbastecimentoPendenteContemProduto(ap))
            {
                ap.Produto = DAO.RecuperarUnico<Data.Produto>(Sistema.Sessao, ap.Produto.Id);
                ap.Produto.PrecoVendaVista = ap.PrecoUnitario;
                ap.Combustivel = null;
            }
            else
            {
                ap.Produto = null;
            }
        }

        /// <summary>
        /// Splits a dispensing whose meter rolled over into a part from its initial reading to the
        /// meter maximum and a part from zero to its final reading. Both parts are inserted and the
        /// original is deleted in one transaction. Returns the two parts, or an empty list when no
        /// split is done, which callers use to tell the cases apart.
        /// </summary>
        public static List<AbastecimentoPendente> DividirAbastecimentoPendenteEncerranteInicialMaiorQueEncerranteFinal(AbastecimentoPendente abastecimentoPendente, bool mostraMensagem)
        {
            List<ComandoBD> comandosBD = new List<ComandoBD>();
            List<AbastecimentoPendente> novosAbastecimentosPendentes = new List<AbastecimentoPendente>();
            int qtdeCasasDecimaisEncerrante = 3;
            double valorMaximoOriginalEncerrante = 0;
            double encerranteFinal = 0;

            bool podeDividirAbastecimento = VerificarEncerrantesViradaContador(abastecimentoPendente, out encerranteFinal);
            // Splitting needs the rollover check to pass, the PDV screen not to be TelaIsolada,
            // and the permission profile value to be s in either letter case.
            if (podeDividirAbastecimento && Sistema.SituacaoTelaPDV != SituacoesTelaPDV.TelaIsolada && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERM_DIVIDIR_ABAST_MEIO_DESCONTINUIDADE_ENCERRANTE).ToLower() == "s")
            {
                valorMaximoOriginalEncerrante = obterValorMaximoDoEncerrante(abastecimentoPendente, encerranteFinal, out qtdeCasasDecimaisEncerrante);

                // Two generator values are requested; the returned value minus one becomes the
                // first part's id, and the second part takes the next number.
                int id = DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 2) - 1;

                for (int i = 1; i <= 2; i++)
                {
                    AbastecimentoPendente ap = new AbastecimentoPendente();
                    ap.Id = id++;
                    // Employee and client are copied only when they are real records with Id above
                    // zero. Both parts are reserved for sale on this terminal and never update the
                    // nozzle's last meter.
                    if (abastecimentoPendente.Funcionario != null && abastecimentoPendente.Funcionario.Id > 0)
                        ap.Funcionario = abastecimentoPendente.Funcionario;
                    if (abastecimentoPendente.ClienteConveniado != null && abastecimentoPendente.ClienteConveniado.Id > 0)
                        ap.ClienteConveniado = abastecimentoPendente.ClienteConveniado;
                    ap.Bico = abastecimentoPendente.Bico;
                    ap.Combustivel = abastecimentoPendente.Combustivel;
                    ap.Produto = abastecimentoPendente.Produto;
                    ap.DataHora = abastecimentoPendente.DataHora;
                    ap.DataHoraAutomacao = abastecimentoPendente.DataHoraAutomacao;
                    ap.NumeroPDV = Sistema.NumeroTerminal;
                    ap.Situacao = SituacoesAbastecimentoPendente.ReservadoParaVenda;
                    ap.NaoAtualizarUltimoEncerrante = true;
                    ap.PrecoUnitario = abastecimentoPendente.PrecoUnitario;

                    if (i == 1)
                    {
                        // Litres up to rollover are the maximum plus one unit of the last decimal,
                        // less the initial reading. With 3 decimals, a maximum of 999999.999 and
                        // an initial reading of 999990.000, that is 1000000.000 - 999990.000 =
                        // 10.000 L.
                        double diferenca = Math.Round(valorMaximoOriginalEncerrante + Math.Pow(10, -qtdeCasasDecimaisEncerrante) - abastecimentoPendente.EncerranteInicial, qtdeCasasDecimaisEncerrante);

                        // The value is rounded to cents and the quantity is then derived back from
                        // value and price; 10.000 L at 5.50 gives 55.00.
                        ap.ValorTotal = Math.Round(diferenca * abastecimentoPendente.PrecoUnitario, 2);
                        ap.Quantidade = PDV.CalcularQuantidadeUsandoTruncamentoValores(ap.ValorTotal, ap.PrecoUnitario);
                        ap.EncerranteInicial = abastecimentoPendente.EncerranteInicial;
                        ap.EncerranteFinal = valorMaximoOriginalEncerrante;
                    }
                    else
                    {
                        // The second part runs from zero, so its litres equal the original final
                        // reading: a final reading of 5.000 at 6.00 gives 30.00.
                        ap.ValorTotal = Math.Round(abastecimentoPendente.EncerranteFinal * abastecimentoPendente.PrecoUnitario, 2);
                        ap.Quantidade = PDV.CalcularQuantidadeUsandoTruncamentoValores(ap.ValorTotal, ap.PrecoUnitario);
                        ap.EncerranteInicial = 0;
                        ap.EncerranteFinal = abastecimentoPendente.EncerranteFinal;
                    }

                    comandosBD.Add(new ComandoBD { Objeto = ap, TipoComando = TipoComandoBD.Inserir });

                    novosAbastecimentosPendentes.Add(ap);
                    // References with Id 0 on the original are cleared before it is queued for
                    // deletion; repeating this on the second pass changes nothing.
                    if (abastecimentoPendente.AbastecimentoAutomacao != null && abastecimentoPendente.AbastecimentoAutomacao.Id == 0)
                        abastecimentoPendente.AbastecimentoAutomacao = null;
                    if (abastecimentoPendente.Funcionario != null && abastecimentoPendente.Funcionario.Id == 0)
                        abastecimentoPendente.Funcionario = null;
                    if (abastecimentoPendente.ClienteConveniado != null && abastecimentoPendente.ClienteConveniado.Id == 0)
                        abastecimentoPendente.ClienteConveniado = null;
                }
                // Deletion is queued after both inserts, and the alert is shown before the
                // commands run.
                comandosBD.Add(new ComandoBD { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.DeletarSemEventsMinimo });
                if (mostraMensagem)
                    montarMensagemDivisaoEncerrante(abastecimentoPendente, novosAbastecimentosPendentes);

                DAO.ExecutarComandosTransacionados(comandosBD);
            }

            return novosAbastecimentosPendentes;
        }

        /// <summary>
        /// Builds and shows one alert listing each original dispensing with its meter readings and
        /// litres, then the litres and value of each of its parts. The parts list must hold exactly
        /// two entries per original, in the same order, because original i reads entries i*2 and
        /// i*2+1; original 1 uses entries 2 and 3.
        /// </summary>
        private static void montarMensagemDivisaoEncerrantes(List<AbastecimentoPendente> abastecimentoPendentes, List<AbastecimentoPendente> novosAbastecimentosPendentes)
        {
            string mensagem = "O abastecimento abaixo foi realizado em meio a uma descontinuidade de encerrante.";
            string mensagemNT = "Seguindo conforme orientação apresentada pela Sefaz para a 'rejeição 380: Valor do Encerrante Final não é superior ao Encerrante Inicial', os abastecimentos serão divididos. (Fonte: NT 2015/002).";
            string mensagemDetalhamento = "Detalhamento da divisão dos abastecimentos:";

            string dadosAPASAbastecer = string.Empty;
            string dadosAPD = string.Empty;

            for (int i = 0; i < abastecimentoPendentes.Count(); i++)
            {
                // Zero-width space characters are appended after several fields; they add no
                // visible text.
                dadosAPASAbastecer += string.Format("Bico {0}" + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + " - {1}" + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + " - R$ {2}" + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + " - {3}" + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + " \r\n", abastecimentoPendentes[i].Bico.Id, abastecimentoPendentes[i].Descricao, abastecimentoPendentes[i].ValorTotal.ToString("0.00"), abastecimentoPendentes[i].DataHoraAutomacao);
                dadosAPASAbastecer += string.Format("         Encerrante Inicial: {0}" + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + " \r\n", abastecimentoPendentes[i].EncerranteInicial);
                dadosAPASAbastecer += string.Format("         Encerrante Final: {0}" + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + '\u200B' + " \r\n", abastecimentoPendentes[i].EncerranteFinal);
                dadosAPASAbastecer += string.Format("         Litros: {0} \r\n\r\n", abastecimentoPendentes[i].QuantidadeComUnidadeMedida);
            }
            for (int i = 0; i < abastecimentoPendentes.Count(); i++)
            {
                dadosAPD += string.Format("Bico {0} - {1} - R$ {2} - {3} \r\n", abastecimentoPendentes[i].Bico.Id, abastecimentoPendentes[i].Descricao, abastecimentoPendentes[i].ValorTotal.ToString("0.00"), abastecimentoPendentes[i].DataHoraAutomacao);
                for (int j = 0; j < 2; j++)
                {
                    dadosAPD += string.Format("         Abastecimento {0}: {1}  = R$ {2} \r\n", (j + 1), novosAbastecimentosPendentes[(i * 2) + j].QuantidadeComUnidadeMedida, novosAbastecimentosPendentes[(i * 2) + j].ValorTotal.ToString("0.00"));
                }
            }

            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\n\r\n" + dadosAPASAbastecer + mensagemNT + "\r\n\r\n" + mensagemDetalhamento + "\r\n" + dadosAPD, TiposMensagem.Alerta);
        }
        /// <summary>
        /// Wraps one original dispensing in a list so the multi-dispensing message builder can be
        /// reused.
        /// </summary>
        private static void montarMensagemDivisaoEncerrante(AbastecimentoPendente abastecimentoPendente, List<AbastecimentoPendente> novosAbastecimentosPendentes)
        {
            List<AbastecimentoPendente> abastecimentoPendentes = new List<AbastecimentoPendente>();
            abastecimentoPendentes.Add(abastecimentoPendente);
            montarMensagemDivisaoEncerrantes(abastecimentoPendentes, novosAbastecimentosPendentes);
        }

        /// <summary>
        /// Derives the meter's highest value before rollover and, through the out parameter, how
        /// many decimals the meter uses.
        /// </summary>
        private static double obterValorMaximoDoEncerrante(AbastecimentoPendente abastecimentoPendente, double encerranteFinalSemViradaContadorNumerico, out int qtdeCasasDecimaisEncerrante)
        {
            double valorMaximo = 0;

            // Three decimals are assumed when either reading, written with three decimals, ends in
            // a non-zero digit; otherwise two. Readings 123.450 and 7.100 both end in 0, so 2 is
            // chosen.
            if (abastecimentoPendente.EncerranteInicial.ToString("0.000").Last() != '0' || abastecimentoPendente.EncerranteFinal.ToString("0.000").Last() != '0')
                qtdeCasasDecimaisEncerrante = 3;
            else
                qtdeCasasDecimaisEncerrante = 2;

            // The maximum is the given value less the stored final reading, minus one unit of the
            // last decimal: 1000005.000 - 5.000 = 1000000.000, less 0.001, gives 999999.999.
            valorMaximo = Math.Round(encerranteFinalSemViradaContadorNumerico - abastecimentoPendente.EncerranteFinal, qtdeCasasDecimaisEncerrante);

            valorMaximo -= Math.Pow(10, -qtdeCasasDecimaisEncerrante);

            return valorMaximo;
        }


    }



    /// <summary>
    /// One nozzle's balance between litres counted by meter readings and by fiscal receipts.
    /// </summary>
    public class ItemSaldoCupomRemanescente
    {
        public Melnorel.RenlaZa.Data.ItemVendaResumido ItemVendaResumido { get; set; }
        public int NumeroBico { get; set; }
        public double QtdVendasEncerrante { get; set; }
        public double QtdVendasECF { get; set; }
        public double QtdSaldo { get; set; }
    }



    /// <summary>
    /// Outcome of asking for exclusive access to one pending dispensing; a false VendaPermitida
    /// keeps it out of the sale.
    /// </summary>
    public class ResultadoSolicitacaoAcessoExclusivoAbastecimento
    {
        public AbastecimentoPendente Abastecimento { get; set; }
        public bool VendaPermitida { get; set; }
        public string MensagemAcessoNegado { get; set; }
    }
}
