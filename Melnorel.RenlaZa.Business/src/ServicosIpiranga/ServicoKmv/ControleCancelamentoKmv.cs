/*
 * Cancels loyalty point accruals (acúmulo) and redemptions (resgate) with the rewards service and
 * records each outcome on the persisted records. Every path first marks the record "Q" and commits
 * it. It then builds a CancelamentoKmv request, sends it through the shared communication object
 * and, on success, writes the per-NSU results back as "C" or "R". A failed send leaves the record
 * at "Q", which is exactly what the three Pendentes methods query for, so they act as the
 * automatic reprocessing after an interactive attempt. When tentarNovamente is true the operator
 * is asked Yes/No after each failure, and Yes resends the same payload.
 */
#region .NET
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Cancelamento;
#endregion

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv
{
    /// <summary>
    ///     Controle de cancelamento de processamento de itens de venda para o Kmv
    /// </summary>
    internal class ControleCancelamentoKmv : Utils.ControleKmv, IDisposable
    {
        /// <summary>
        ///     Instancia da comunicação
        /// </summary>
        private ComunicacaoKmvIpiranga _comunicacaoKmvIpiranga;

        // Para detectar chamadas redundantes
        private bool disposedValue = false;
        private bool cancelaRetentativaCancelamento = false;
        #region Construtores

        /// <summary>
        ///     Construtor
        /// </summary>
        /// <param name="comunicacaoKmvIpiranga">Instância do objeto de comunicação</param>
        public ControleCancelamentoKmv(ComunicacaoKmvIpiranga comunicacaoKmvIpiranga) : base(null)
        {
            // The communication instance is kept for the object's lifetime and every cancellation
            // path sends through it; nothing in this class creates or disposes it.
            _comunicacaoKmvIpiranga = comunicacaoKmvIpiranga;
        } // ControleCancelamentoKmv(comunicacaoKmvIpiranga)

        #endregion Construtores

        #region Métodos públicos        

        #region Métodos Cancelamento Resgate

        /// <summary>
        ///     Processa requisição para cancelar o processamento de resgate do KMV
        /// </summary>
        /// <param name="vendaID">Id da venda</param>
        /// <param name="pdvId">PdvId do resgate</param>
        /// <param name="empresaId">Empresa do resgate</param>
        public void ExecutarCancelamentoResgateVenda(int vendaID, int pdvId, int empresaId, bool tentarNovamente = false)
        {
            // Loads every redemption header of the sale on this point of sale that is not yet "C",
            // so headers at "Q" or "R" are sent again; empresaId takes no part in the filter.
            List<IppKmvResgate> ippKmvResgate = Sistema.Sessao.QueryOver<IppKmvResgate>()
                .Where(p => p.CodPedido == vendaID && p.PdvId == pdvId && p.StatusProcessamento != "C")
                .List()
                .ToList();

            if (ippKmvResgate == null)
                return;

            foreach (IppKmvResgate resgate in ippKmvResgate)
            {
                // Each header is handled in its own try, so a failure (including a failed commit)
                // is logged and the remaining headers of the sale are still processed; the caller
                // gets no signal of it.
                try
                {
                    // Headers without items are skipped and keep their current status, including
                    // an earlier "Q".
                    if (resgate.Itens.Count > 0)
                    {
                        ProcessarRequisicaoCancelamentoResgateVenda(resgate, tentarNovamente);
                    }
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.kmv, $"Falha ao executar cancelamento de resgate da venda ({resgate.CodPedido}): " + Util.GetExceptionDetails(ex));
                }
            }

        } // ExecutarCancelamentoResgateVenda(venda)

        /// <summary>
        ///     Processa requisição para cancelar o resgate do KMV de uma venda
        /// </summary>
        /// <param name="ippKmvResgate">Venda do Cliente</param>
        private void ProcessarRequisicaoCancelamentoResgateVenda(IppKmvResgate ippKmvResgate, bool tentarNovamente)
        {
            // Collects header updates for a single commit after the send loop; it may already hold
            // the "Q" marking when the loop starts.
            List<ComandoBD> comandosBanco = new List<ComandoBD>();
            // The "Q" marking is committed before any network call, so if the send fails or the
            // process stops the header stays queued for ExecutarCancelamentoResgateVendaPendentes.
            // The check avoids a second write when the header is already "Q", as it is during a
            // pending run.
            if (ippKmvResgate.StatusProcessamento != "Q")
            {
                ippKmvResgate.StatusProcessamento = "Q";
                comandosBanco.Add(new ComandoBD { Objeto = ippKmvResgate, TipoComando = TipoComandoBD.Atualizar });
                DAO.ExecutarComandosTransacionados(comandosBanco);
            }

            // When building the request fails, the method returns here with the header still at
            // "Q", leaving it to the pending run.
            CancelamentoKmv segmentoKmv = ObterDadosCancelamentoResgateVenda(ippKmvResgate);
            if (segmentoKmv == null)
                return;

            HttpResponseMessage response = new HttpResponseMessage();
            // Drives the retry loop; it becomes true only when the operator answers Yes after a
            // failed send.
            bool tentarNovamenteCancelamento = false;

            do
            {
                // Reset on every pass so that a success, or a failure without a prompt, ends the
                // loop.
                tentarNovamenteCancelamento = false;

                // The same segmentoKmv is resent on every attempt, so DataTerminal keeps the time
                // of the first build. The async call is waited on synchronously, blocking the
                // calling thread until the service answers.
                response = _comunicacaoKmvIpiranga.CancelarKmv(segmentoKmv).GetAwaiter().GetResult();
                // A null response and a non-success HTTP status are treated the same way.
                if (response == null || !response.IsSuccessStatusCode)
                {
                    Util.GerarLog(TiposLog.kmv, string.Format("Falha ao cancelar resgate da venda: {0}", ippKmvResgate.CodPedido));
                    // With tentarNovamente false, as in pending runs, no prompt is shown and the
                    // loop ends after one attempt with the header left at "Q".
                    if (tentarNovamente)
                    {
                        tentarNovamenteCancelamento = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"Não foi possível realizar o cancelamento do acúmulo de KMV e/ou do resgate do KMV. \n \n Deseja tentar novamente? \n \n" +
                            $"Caso escolha 'Não', o acúmulo ou resgate será cancelado automaticamente pelo sistema.",Data.Enum.TiposMensagem.Alerta);
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.kmv, string.Format("Cancelamento de resgate da venda ({0}) realizado com sucesso!", ippKmvResgate.CodPedido));
                    // The header becomes "C" on any successful HTTP status, even if individual
                    // NSUs are later rejected; per-NSU results are kept on the items only.
                    ippKmvResgate.StatusProcessamento = "C";
                    comandosBanco.Add(new ComandoBD { Objeto = ippKmvResgate, TipoComando = TipoComandoBD.Atualizar });

                    // The body is read by blocking on .Result and mapped into
                    // RetornoCancelamentoKmv, whose CodigosNsuCancelamento entries drive the item
                    // updates.
                    string conteudoRetorno = response.Content.ReadAsStringAsync().Result;
                    RetornoCancelamentoKmv dadosRetorno = Util.ToObjectFromJson<RetornoCancelamentoKmv>(conteudoRetorno);
                    // If the body cannot be mapped, the items keep their previous status while the
                    // header is still queued as "C".
                    if (dadosRetorno != null)
                        AtualizarCancelamentoResgateKmv(ippKmvResgate, dadosRetorno);
                }
            }
            while (tentarNovamenteCancelamento);

            // Commits the queued header updates once after the loop; item updates were already
            // committed one by one inside AtualizarCancelamentoItemResgateKmv.
            DAO.ExecutarComandosTransacionados(comandosBanco);

            response.Dispose();
        } // ProcessarRequisicaoCancelamentoResgateVenda(ippKmvResgate)

        /// <summary>
        ///     Faz a atualização dos dados do cancelamento do resgate do Kmv de uma venda
        /// </summary>
        /// <param name="ippKmvResgate">Venda do Cliente</param>
        /// <param name="dadosRetorno">Dados do retorno da venda</param>
        private void AtualizarCancelamentoResgateKmv(IppKmvResgate ippKmvResgate, RetornoCancelamentoKmv dadosRetorno)
        {
            // Every item of the header is offered to the reply; items with no matching entry in it
            // are left untouched.
            foreach (var item in ippKmvResgate.Itens)
            {
                AtualizarCancelamentoItemResgateKmv(item, dadosRetorno);
            }
        } // AtualizarCancelamentoResgateKmv(ippKmvResgate)

        /// <summary>
        ///     Faz a atualização dos dados do cancelamento do resgate do Kmv do item de venda
        /// </summary>
        /// <param name="itemResgateKmv">Item do Resgate do Kmv</param>
        /// <param name="dadosRetorno">Dados do retorno do resgate</param>
        private void AtualizarCancelamentoItemResgateKmv(IppKmvResgateItens itemResgateKmv, RetornoCancelamentoKmv dadosRetorno)
        {
            List<ComandoBD> comandosBanco = new List<ComandoBD>();

            // Items are paired with the reply by NSU: an item with NsuOrigem 1234 is updated only
            // from the entry whose CodigoNsuCancelamento is 1234, otherwise the method returns
            // without writing.
            CodigosNsuCancelamento segmentoRetornoNsu = dadosRetorno.CodigosNsuCancelamento.Find(p => p.CodigoNsuCancelamento == itemResgateKmv.NsuOrigem);
            if (segmentoRetornoNsu == null)
                return;

            // A null or empty error code means the service accepted this NSU, giving "C"; any code
            // gives "R" and stores that code together with the message.
            if (Util.IsNullOrEmpty(segmentoRetornoNsu.CodigoErro))
            {
                itemResgateKmv.StatusResgate = "C";
                itemResgateKmv.MsgKmv = segmentoRetornoNsu.MsgKmv;
                Util.GerarLog(TiposLog.kmv, $"Cancelado resgate do item Nsu: ({itemResgateKmv.NsuOrigem.ToString()})");
            }
            else
            {
                itemResgateKmv.StatusResgate = "R";
                itemResgateKmv.CodigoErro = segmentoRetornoNsu.CodigoErro;
                itemResgateKmv.MsgKmv = segmentoRetornoNsu.MsgKmv;
                Util.GerarLog(TiposLog.kmv, $"Erro de cancelamento de resgate do item Nsu: ({itemResgateKmv.NsuOrigem.ToString()}). Erro: " + segmentoRetornoNsu.CodigoErro);
            }

            // Each item is committed in its own transaction, so a failure on one item does not
            // roll back items already saved.
            comandosBanco.Add(new ComandoBD { Objeto = itemResgateKmv, TipoComando = TipoComandoBD.Atualizar });
            DAO.ExecutarComandosTransacionados(comandosBanco);
        } // AtualizarCancelamentoItemResgateKmv(itemResgateKmv, dadosRetorno)

        /// <summary>
        ///     Obtêm os dados de cancelamento do KMV do resgate da venda
        /// </summary>
        /// <param name="ippKmvResgate">Venda do Cliente</param>
        /// <returns>Dados para cancelamento do KMV</returns>
        private CancelamentoKmv ObterDadosCancelamentoResgateVenda(IppKmvResgate ippKmvResgate)
        {
            List<CodigosNsu> codigosNsu = new List<CodigosNsu>();
            foreach (IppKmvResgateItens itemResgateKmv in ippKmvResgate.Itens)
            {
                // Only items still at "P" go into the request; items already "C", "R" or "Q" from
                // an item-level cancellation are left out. If none qualify, the request is still
                // built, with an empty NSU list.
                if (itemResgateKmv.StatusResgate == "P")
                {
                    codigosNsu.Add(new CodigosNsu
                    {
                        NsuOrigem = itemResgateKmv.NsuOrigem
                    });
                }
            }

            // Reading the company parameter, the attendant CPF and the server time can throw; the
            // catch turns that into null so the caller stops before contacting the service.
            try
            {
                // DataTerminal is the database server clock formatted with a literal 'Z'; no
                // conversion to UTC happens here. VipCPF is null when the sale has no attendant.
                CancelamentoKmv dadosCancelamentoKmv = new CancelamentoKmv
                {
                    CodigoInternoIpirangaAbadi = Util.ToInt32(Sistema.LerParametroEmpresa(286)),
                    CodigoPedido = ippKmvResgate.CodPedido.ToString(),
                    VipCPF = ObterCPFAtendenteVenda(ippKmvResgate.CodPedido),
                    CodigosNsu = codigosNsu,
                    DataTerminal = Sistema.ObterDataHoraAtualServidorFirebird().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
                };

                return dadosCancelamentoKmv;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.kmv, "Falha ao obter dados para cancelamento do resgate: " + Util.GetExceptionDetails(ex));
                return null;
            }
        } // ObterDadosCancelamentoResgateVenda(ippKmvResgate)

        #endregion Métodos Cancelamento Resgate

        #region Métodos Cancelamento Acumulo

        /// <summary>
        ///     Processa requisição para cancelar acumulo do KMV de uma venda
        /// </summary>
        /// <param name="vendaID">Id da venda</param>
        /// <param name="pdvId">PdvId da venda</param>
        /// <param name="empresaId">Empresa da venda</param>
        public bool ExecutarCancelamentoAcumuloVenda(int vendaID, int pdvId, int empresaId, bool tentarNovamente = false)
        {
            // Returned to the caller: true means the operator declined to retry a failed accrual
            // cancellation.
            bool retentarCancelamentoAcumulo = false;
            // Selects non-cancelled accruals of the sale that actually earned points. The explicit
            // null test keeps rows without an error code, because comparing NULL with a text in
            // SQL is never true. Rows that failed with daily_transactions_exceeded are never
            // resent from here.
            List<IppKmvAcumulo> ippKmvAcumulos = Sistema.Sessao.QueryOver<IppKmvAcumulo>()
                .Where(p => p.CodPedido == vendaID && p.PdvId == pdvId && p.StatusProcessamento != "C" && p.ValorAcumulado > 0 && (p.CodErro != "daily_transactions_exceeded" || p.CodErro == null))
                .List()
                .ToList();

            if (ippKmvAcumulos == null)
                return retentarCancelamentoAcumulo;

            foreach (IppKmvAcumulo cancelamentoAcumulo in ippKmvAcumulos)
            {
                try
                {
                    // Each iteration overwrites the result, so it reflects only the last accrual
                    // processed; an accrual that throws keeps the previous value. For example, a
                    // declined first accrual (true) followed by a successful second (false)
                    // returns false.
                    retentarCancelamentoAcumulo = ProcessarRequisicaoCancelamentoAcumuloVenda(cancelamentoAcumulo, tentarNovamente);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.kmv, $"Falha ao executar cancelamento de acumulo da venda ({cancelamentoAcumulo.CodPedido}): " + Util.GetExceptionDetails(ex));
                }
            }

            return retentarCancelamentoAcumulo;
            
        } // ExecutarCancelamentoAcumuloVenda(venda)

        /// <summary>
        ///     Processa requisição para cancelar os acumulo do KMV de uma venda
        /// </summary>
        /// <param name="ippKmvAcumulo">Venda do Cliente</param>
        private bool ProcessarRequisicaoCancelamentoAcumuloVenda(IppKmvAcumulo ippKmvAcumulo, bool tentarNovamente)
        {
            List<ComandoBD> comandosBanco = new List<ComandoBD>();
            // Same "Q" marking as for redemptions; accruals left at "Q" are picked up again by
            // ExecutarCancelamentoAcumuloVendaPendentes.
            if (ippKmvAcumulo.StatusProcessamento != "Q")
            {
                ippKmvAcumulo.StatusProcessamento = "Q";
                comandosBanco.Add(new ComandoBD { Objeto = ippKmvAcumulo, TipoComando = TipoComandoBD.Atualizar });
                DAO.ExecutarComandosTransacionados(comandosBanco);
            }

            CancelamentoKmv segmentoKmv = ObterDadosCancelamentoAcumuloVenda(ippKmvAcumulo);
            if (segmentoKmv == null)
                return false;

            HttpResponseMessage response = new HttpResponseMessage();
            bool tentarNovamenteCancelamento = false;
            // Local flag, set only when the operator answers No; it becomes the return value, so a
            // declined retry can be told apart from a success or an unprompted failure.
            bool cancelaRetentativaCancelamento = false;

            do
            {
                tentarNovamenteCancelamento = false;

                response = _comunicacaoKmvIpiranga.CancelarKmv(segmentoKmv).GetAwaiter().GetResult();
                if (response == null || !response.IsSuccessStatusCode)
                {
                    Util.GerarLog(TiposLog.kmv, string.Format("Falha ao cancelar acumulo da venda: {0}", ippKmvAcumulo.CodPedido));
                    if (tentarNovamente)
                    {
                        tentarNovamenteCancelamento = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"Não foi possível realizar o cancelamento do acúmulo de KMV e/ou do resgate do KMV. \n \n Deseja tentar novamente? \n \n" +
                            $"Caso escolha 'Não', o acúmulo ou resgate será cancelado automaticamente pelo sistema.", Data.Enum.TiposMensagem.Alerta);
                        if (!tentarNovamenteCancelamento)
                            cancelaRetentativaCancelamento = true; // o operador decidiu não cancelar o acumulo para tentar novamente nessa venda
                    }
                }
                else
                {
                    // Unlike the redemption path, no status is queued here;
                    // AtualizarCancelamentoAcumuloKmv sets "C" or "R" from the reply and commits
                    // it itself.
                    Util.GerarLog(TiposLog.kmv, string.Format("Cancelamento de acumulo da venda ({0}) realizado com sucesso!", ippKmvAcumulo.CodPedido));

                    string conteudoRetorno = response.Content.ReadAsStringAsync().Result;
                    RetornoCancelamentoKmv dadosRetorno = Util.ToObjectFromJson<RetornoCancelamentoKmv>(conteudoRetorno);
                    AtualizarCancelamentoAcumuloKmv(ippKmvAcumulo, dadosRetorno);
                }
            }
            while (tentarNovamenteCancelamento);

            // Commits only what this call queued, which is at most the earlier "Q" marking; the
            // reply's outcome was already committed.
            DAO.ExecutarComandosTransacionados(comandosBanco);
            return cancelaRetentativaCancelamento;
        } // ProcessarRequisicaoCancelamentoAcumuloVenda(ippKmvAcumulo)

        /// <summary>
        ///     Faz a atualização dos dados do cancelamento do Kmv de uma venda
        /// </summary>
        /// <param name="ippKmvAcumulo">Venda do Cliente</param>
        /// <param name="dadosRetorno">Dados do retorno da venda</param>
        private void AtualizarCancelamentoAcumuloKmv(IppKmvAcumulo ippKmvAcumulo, RetornoCancelamentoKmv dadosRetorno)
        {
            List<ComandoBD> comandosBanco = new List<ComandoBD>();

            // An accrual request always carries exactly one NSU, so the first entry of the reply
            // is taken as its result without matching by NSU.
            CodigosNsuCancelamento segmentoRetornoNsu = dadosRetorno.CodigosNsuCancelamento[0];

            // An empty error code gives "C". Otherwise "R" is stored with the code, and the
            // sale-level query selects that accrual again later, because only "C" and
            // daily_transactions_exceeded are excluded there.
            if (Util.IsNullOrEmpty(segmentoRetornoNsu.CodigoErro))
            {
                ippKmvAcumulo.StatusProcessamento = "C";
                ippKmvAcumulo.Msgkmv = segmentoRetornoNsu.MsgKmv;
                Util.GerarLog(TiposLog.kmv, $"Cancelado acúmulo Nsu: ({ippKmvAcumulo.NsuOrigem.ToString()})");
            }
            else
            {
                ippKmvAcumulo.StatusProcessamento = "R";
                ippKmvAcumulo.CodErro = segmentoRetornoNsu.CodigoErro;
                ippKmvAcumulo.Msgkmv = segmentoRetornoNsu.MsgKmv;
                Util.GerarLog(TiposLog.kmv, $"Erro de cancelamento de acúmulo Nsu: ({ippKmvAcumulo.NsuOrigem.ToString()}). Erro: " + segmentoRetornoNsu.CodigoErro);
            }

            comandosBanco.Add(new ComandoBD { Objeto = ippKmvAcumulo, TipoComando = TipoComandoBD.Atualizar });
            DAO.ExecutarComandosTransacionados(comandosBanco);
        } // AtualizarCancelamentoAcumuloKmv(ippKmvAcumulo, dadosRetorno)

        /// <summary>
        ///     Obtêm os dados de cancelamento do KMV de uma venda
        /// </summary>
        /// <param name="ippKmvAcumulo">Venda do Cliente</param>
        /// <returns>Dados para cancelamento do KMV</returns>
        private CancelamentoKmv ObterDadosCancelamentoAcumuloVenda(IppKmvAcumulo ippKmvAcumulo)
        {
            // An accrual carries a single NsuOrigem, so the request always holds one NSU.
            List<CodigosNsu> codigosNsu = new List<CodigosNsu>
            {
                new CodigosNsu
                {
                    NsuOrigem = ippKmvAcumulo.NsuOrigem
                }
            };

            // Any exception while filling the request is logged and null is returned, so the
            // caller stops with the accrual still at "Q".
            try
            {
                CancelamentoKmv dadosCancelamentoKmv = new CancelamentoKmv
                {
                    CodigoInternoIpirangaAbadi = Util.ToInt32(Sistema.LerParametroEmpresa(286)),
                    CodigoPedido = ippKmvAcumulo.CodPedido.ToString(),
                    VipCPF = ObterCPFAtendenteVenda(ippKmvAcumulo.CodPedido),
                    CodigosNsu = codigosNsu,
                    DataTerminal = Sistema.ObterDataHoraAtualServidorFirebird().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
                };

                return dadosCancelamentoKmv;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.kmv, "Falha ao obter dados para cancelamento do acumulo: " + Util.GetExceptionDetails(ex));
                return null;
            }

            
        } // ObterDadosCancelamentoAcumuloVenda(ippKmvAcumulo)

        #endregion Métodos Cancelamento Acumulo

        #region Métodos Cancelamento Rateio
        /// <summary>
        ///     Processa requisição para cancelar os acumulos do KMV por ID de um item de venda
        /// </summary>
        /// <param name="acumuloID">ID do acumulo</param>
        public void ExecutarCancelamentoAcumuloPorID(int acumuloID)
        {
            // Looks up one accrual by primary key without the status or value filters used
            // elsewhere, so the caller decides which accruals qualify.
            var ippKmvAcumulo = Sistema.Sessao.QueryOver<IppKmvAcumulo>()
                .Where(p => p.Id == acumuloID)
                .SingleOrDefault();

            if (ippKmvAcumulo == null)
                return;

            try
            {
                // Runs without the operator prompt and ignores the return value, because no
                // operator decision can occur with tentarNovamente false.
                ProcessarRequisicaoCancelamentoAcumuloVenda(ippKmvAcumulo, false);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.kmv, $"Falha ao executar cancelamento de acumulo do ID ({ippKmvAcumulo.Id}): " + Util.GetExceptionDetails(ex));
            }
        } // ExecutarCancelamentoAcumuloPorID(acumuloid)

        #endregion Métodos Cancelamento Acumulo

        /// <summary>
        ///     Processa requisição para cancelar o processamento de resgate do KMV por item
        /// </summary>
        /// <param name="itemVendaId">Id do item de venda</param>
        public void ExecutarCancelamentoResgateItem(int itemVendaId)
        {
            // Picks the sale item's redemption only while it is at "P"; SingleOrDefault expects at
            // most one such row, and it runs outside the try, so its failure reaches the caller.
            var ippKmvItemResgate = Sistema.Sessao.QueryOver<IppKmvResgateItens>()
                .Where(p => p.ItemVendaId == itemVendaId && p.StatusResgate == "P")
                .SingleOrDefault();

            if (ippKmvItemResgate == null)
                return;

            try
            {
                // The order code comes from the parent redemption through the mapped IppKmvResgate
                // reference.
                var codPedido = ippKmvItemResgate.IppKmvResgate.CodPedido;
                // Passes true, so a failed send prompts the operator.
                ProcessarRequisicaoCancelamentoResgateItem(codPedido, ippKmvItemResgate, true);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.kmv, $"Falha ao executar cancelamento de resgate do item Nsu ({ippKmvItemResgate.NsuOrigem}): " + Util.GetExceptionDetails(ex));
            }
        } // ExecutarCancelamentoResgateItem(itemVendaId)

        /// <summary>
        ///     Processa requisição para cancelar resgate do KMV um item da venda
        /// </summary>
        /// <param name="codigoPedido">Código do pedido</param>
        /// <param name="itemResgate">Item de Venda do Cliente</param>
        private void ProcessarRequisicaoCancelamentoResgateItem(Int32 codigoPedido, IppKmvResgateItens itemResgate, bool tentarNovamente)
        {
            List<ComandoBD> comandosBanco = new List<ComandoBD>();
            // Marks only this item "Q", so ExecutarCancelamentoResgateItensPendentes can resend
            // it; the parent header's status is not touched.
            if (itemResgate.StatusResgate != "Q")
            {
                itemResgate.StatusResgate = "Q";
                comandosBanco.Add(new ComandoBD { Objeto = itemResgate, TipoComando = TipoComandoBD.Atualizar });
                DAO.ExecutarComandosTransacionados(comandosBanco);
            }

            var dadosRetornoCancelamento = ObterDadosCancelamentoResgateItem(codigoPedido, itemResgate);
            if (dadosRetornoCancelamento == null)
                return;

            HttpResponseMessage response = new HttpResponseMessage();
            bool tentarCancelamentoNovamente = false;

            do {
                response = _comunicacaoKmvIpiranga.CancelarKmv(dadosRetornoCancelamento).GetAwaiter().GetResult(); ;

                if (response == null || !response.IsSuccessStatusCode)
                {
                    Util.GerarLog(TiposLog.kmv, $"Falha ao cancelar resgate do item Nsu: ({itemResgate.NsuOrigem})");

                    // On a non-success status the body is read and logged to keep the service's
                    // error detail; a null response has nothing to read.
                    if (response != null)
                    {
                        string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        Util.GerarLog(TiposLog.kmv, $"Detalhes da falha ao cancelar resgate do item Nsu ({itemResgate.NsuOrigem}): " + content.ToString());
                    }

                    // When tentarNovamente is true, the answer overwrites the flag on every failed
                    // pass, so No ends the loop.
                    if (tentarNovamente)
                    {
                        tentarCancelamentoNovamente = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"Não foi possível realizar o cancelamento do resgate do KMV. \n \n Deseja tentar novamente? \n \n" +
                            $"Caso escolha 'Não', o resgate será cancelado automaticamente pelo sistema.", Data.Enum.TiposMensagem.Alerta);
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.kmv, $"Cancelamento de resgate do item realizado com sucesso! Nsu Origem: {itemResgate.NsuOrigem}");
                    // The item becomes "C" on HTTP success; AtualizarCancelamentoItemResgateKmv
                    // may then change it to "R" from the error code returned for its NSU and
                    // commits that version itself.
                    itemResgate.StatusResgate = "C";
                    comandosBanco.Add(new ComandoBD { Objeto = itemResgate, TipoComando = TipoComandoBD.Atualizar });
                    // Clearing the flag ends the loop after a success that followed an
                    // operator-approved retry.
                    tentarCancelamentoNovamente = false;

                    string conteudoRetorno = response.Content.ReadAsStringAsync().Result;
                    RetornoCancelamentoKmv dadosRetorno = Util.ToObjectFromJson<RetornoCancelamentoKmv>(conteudoRetorno);
                    if (dadosRetorno != null)
                        AtualizarCancelamentoItemResgateKmv(itemResgate, dadosRetorno);
                }

            } while (tentarCancelamentoNovamente);

            // Commits the updates queued in this call once the loop ends.
            DAO.ExecutarComandosTransacionados(comandosBanco);
        } // ProcessarRequisicaoCancelamentoResgateItem(codigoPedido, itemResgate)

        /// <summary>
        ///     Obter dados para cancelamento do resgate do item do KMV
        /// </summary>
        /// <param name="codigoPedido">Código do pedido</param>
        /// <param name="itemResgate">Item de Venda do Cliente</param>
        /// <returns>Dados do cancelamento do resgate do item do KMV</returns>
        private CancelamentoKmv ObterDadosCancelamentoResgateItem(Int32 codigoPedido, IppKmvResgateItens itemResgate)
        {
            List<CodigosNsu> codigosNsu = new List<CodigosNsu>
            {
                new CodigosNsu
                {
                    // One item means one NSU in the request.
                    NsuOrigem = itemResgate.NsuOrigem
                }
            };

            // A failure while building the request is logged and returns null, leaving the item at
            // "Q" for the pending run.
            try
            {
                CancelamentoKmv dadosCancelamentoKmv = new CancelamentoKmv
                {
                    CodigoInternoIpirangaAbadi = Util.ToInt32(Sistema.LerParametroEmpresa(286)),
                    CodigoPedido = codigoPedido.ToString(),
                    VipCPF = ObterCPFAtendenteVenda(codigoPedido),
                    CodigosNsu = codigosNsu,
                    DataTerminal = Sistema.ObterDataHoraAtualServidorFirebird().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
                };

                return dadosCancelamentoKmv;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.kmv, $"Falha ao obter dados para cancelamento de resgate do item Nsu ({itemResgate.NsuOrigem}): " + Util.GetExceptionDetails(ex));
                return null;
            }
        } // ObterDadosCancelamentoResgateItem(codigoPedido, itemResgate)

        /// <summary>
        ///     Processa requisição para cancelar os resgates do KMV pendentes que ficaram salvos no banco por problema de comunicação do sistema
        /// </summary>
        public void ExecutarCancelamentoResgateVendaPendentes()
        {
            // Headers at "Q" are those whose cancellation was started but never confirmed by a
            // successful send.
            var ippKmvResgate = Sistema.Sessao.QueryOver<IppKmvResgate>()
                .Where(p => p.StatusProcessamento == "Q")
                .List()
                .ToList();

            if (ippKmvResgate == null || ippKmvResgate.Count == 0)
                return;

            foreach (IppKmvResgate resgates in ippKmvResgate)
            {
                try
                {
                    // Goes through the sale-level entry point, so every non-cancelled header of
                    // the same sale and point of sale is sent, not only this one. A sale with two
                    // queued headers yields two calls, and the second finds nothing left if the
                    // first succeeded.
                    ExecutarCancelamentoResgateVenda(resgates.CodPedido, resgates.PdvId, resgates.EmpresaId, false);
                    // Waits three seconds between records to space the requests sent to the
                    // service.
                    System.Threading.Thread.Sleep(3000);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.kmv, $"Falha ao executar cancelamento automático de resgate da venda ({resgates.CodPedido}): " + Util.GetExceptionDetails(ex));
                    continue;
                }                
            }
        } // ExecutarCancelamentoResgateVendaPendentes()

        /// <summary>
        ///     Processa requisição para cancelar os acumulos do KMV pendentes que ficaram salvas no banco por problema de comunicação do sistema
        /// </summary>
        public void ExecutarCancelamentoAcumuloVendaPendentes()
        {
            // Same filters as the sale-level accrual query, but across all sales and limited to
            // "Q".
            var ippKmvAcumulos = Sistema.Sessao.QueryOver<IppKmvAcumulo>()
                .Where(p => p.StatusProcessamento == "Q" && p.ValorAcumulado > 0 && (p.CodErro != "daily_transactions_exceeded" || p.CodErro == null))
                .List()
                .ToList();

            if (ippKmvAcumulos == null || ippKmvAcumulos.Count == 0)
                return;

            foreach (IppKmvAcumulo cancelamentoAcumulo in ippKmvAcumulos)
            {
                try
                {
                    // Uses the by-ID path, which never prompts the operator.
                    ExecutarCancelamentoAcumuloPorID(cancelamentoAcumulo.Id);
                    System.Threading.Thread.Sleep(3000);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.kmv, $"Falha ao executar cancelamento automático de acumulo da venda {cancelamentoAcumulo.CodPedido}: " + Util.GetExceptionDetails(ex));
                    continue;
                }
            }
        } // ExecutarCancelamentoAcumuloVendaPendentes()

        /// <summary>
        ///     Processa requisição para cancelar o resgate do KMV por item pendentes que ficaram salvos no banco por problema de comunicação do sistema
        /// </summary>
        public void ExecutarCancelamentoResgateItensPendentes()
        {
            // Items at "Q" come from item-level cancellations that were never confirmed.
            var ippKmvItemResgate = Sistema.Sessao.QueryOver<IppKmvResgateItens>()
                .Where(p => p.StatusResgate == "Q")
                .List()
                .ToList() ;

            if (ippKmvItemResgate == null || ippKmvItemResgate.Count == 0)
                return;

            foreach (IppKmvResgateItens itensResgate in ippKmvItemResgate)
            {
                try
                {
                    var codPedido = itensResgate.IppKmvResgate.CodPedido;
                    // Passes false, so pending items are sent once without prompting.
                    ProcessarRequisicaoCancelamentoResgateItem(codPedido, itensResgate, false);
                    System.Threading.Thread.Sleep(3000);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.kmv, $"Falha ao executar cancelamento automático de resgate do item ({itensResgate.NsuOrigem}): " + Util.GetExceptionDetails(ex));
                    continue;
                }
            }
        } // ExecutarCancelamentoResgateItensPendentes()

        #endregion

        #region Métodos privados

        /// <summary>
        ///     Obter o CPF do atendente da venda
        /// </summary>
        /// <param name="CodPedido">Código do pedido</param>
        /// <returns>CPF do Atendente da Venda</returns>
        private string ObterCPFAtendenteVenda(int CodPedido)
        {
            // The order code is used as the sale's Id, so the lookup relies on the two having the
            // same value.
            var cpfAtendente = Sistema.Sessao.QueryOver<Data.Venda>()
                .Where(p => p.Id == CodPedido)
                .SingleOrDefault();

            // Keeps only the digits of the attendant's CPF/CNPJ. It returns null when the sale or
            // its attendant is missing, and the request then goes out without VipCPF.
            if (cpfAtendente != null && cpfAtendente.FuncionarioAtendente != null)
                return Util.ObterApenasNumeros(cpfAtendente.FuncionarioAtendente.NumeroCPFCNPJ).ToString();

            return null;
        } // ObterCPFAtendenteVenda(CodPedido)

        #endregion Métodos privados

        #region IDisposable Support
        #region DISPOSE PATTERN

        /// <summary>
        /// The class holds nothing to release; the flag only records that disposal happened, so
        /// repeated calls do nothing more.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Não tem nada a editar aqui
                disposedValue = true;
            }
        }

        // Esse código adicionado para implementar corretamente o padrão descartável.
        public void Dispose()
        {
            // Não mude esse código. Coloque o código de limpeza acima em Dispose(bool disposing).
            Dispose(true);
        }
        #endregion DISPOSE PATTERN
        #endregion
    }
}
