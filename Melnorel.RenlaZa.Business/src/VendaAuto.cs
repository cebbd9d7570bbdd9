/*
 * Runs the unattended checkout for fuellings tied to a customer card. Pending fuellings are
 * validated and gathered into a pre-bill, and card payments reported by the payment terminal
 * become card payment records on it. The pre-bill is then written off into the current sale, whose
 * fiscal document is issued. A failure leads to cancellation, which puts every fuelling of the
 * card back to pending and cancels the NFC-e or SAT document. All methods are static and share the
 * session Sistema.Sessao and the single current sale PDV.VendaAtual, so they serve one sale at a
 * time. After a sale, the fuelling rows are reconciled to sold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.SAT;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Holds no state of its own; every method works through the shared session, DAO helpers and
    /// PDV.VendaAtual. The order of calls matters: a pre-bill must exist before payments are added,
    /// and the write-off must fill PDV.VendaAtual before the fiscal document is issued.
    /// </summary>
    public class VendaAuto
    {
        /// <summary>
        /// Returns the pre-bill attached to the card record whose barcode equals the card number,
        /// or null when there is no card record or no pre-bill. Before returning, it stamps each
        /// item's pending fuelling with this instance's PDV id, which the log line calls reserving
        /// them, and flushes those changes at once.
        /// </summary>
        public static Data.PreConta LeituraRFID(string numeroCartao)
        {
            Util.GerarLog(TiposLog.Debug, "Buscando a ficha_pre_conta vinculada ao cartão " + numeroCartao);
            // Done before the query so the card and its pre-bill are read for this call, not taken
            // from entities an earlier sale left in the session.
            DAO.LimparSessaoAcessoBancoDados();
            // Take(1) before SingleOrDefault stops duplicate barcodes from throwing; with
            // duplicates, one unordered row comes back.
            var fichaCartao = Sistema.Sessao.QueryOver<Data.FichaPreConta>().Where(x => x.CodigoBarras == numeroCartao ).Take(1).SingleOrDefault();

            if (fichaCartao == null || fichaCartao.PreConta == null) return null;

            Util.GerarLog(TiposLog.Debug, $"Retorno: ficha_pre_conta {fichaCartao.Id} encontrada. Abastecimentos pendentes reservados para pagamento.");

            foreach (var item in fichaCartao.PreConta.Itens)
            {
                if (item.AbastecimentoPendente != null)
                {
                    // RetornaNumeroPdv repeats its database lookup for every item, and the id is
                    // narrowed to short to fit NumeroPDV.
                    item.AbastecimentoPendente.NumeroPDV = (short)RetornaNumeroPdv();
                }
            }

            // Flush pushes the changed NumeroPDV values straight through the session, not through
            // the transactional command batch used elsewhere in this class.
            Sistema.Sessao.Flush();

            return fichaCartao.PreConta;
        }

        /// <summary>
        /// Builds a pre-bill from the request's fuelling items and attaches the card payments when
        /// it has none. It then writes the pre-bill off through its card record into PDV.VendaAtual
        /// and opens the gate only when the resulting sale is valid. A sale left in any other state
        /// is cancelled and false is returned; any exception also gives false, with the message in
        /// mensagemErroVenda.
        /// </summary>
        public static bool FinalizarOperacao(SaleRequestAutoAtendimento sale, int numeroTerminal, out string mensagemErroVenda)
        {
            string mensagemErroCancelamento;
           
            try
            {
                mensagemErroVenda = "";
                mensagemErroCancelamento = "";

                Data.PreConta preConta = null;
                foreach (var item in sale.Items)
                {
                    // Only items with a positive fuelling id are looked up; the others add nothing
                    // to the pre-bill.
                    if (item.FuellingId <= 0) continue;
                    // Accepts the fuelling only when it carries a card number and is still
                    // Pendente, so ids that are already sold or unknown are skipped without an
                    // error.
                    var _abastecimento = DAO.RecuperarLista<AbastecimentoPendente>().Where(x => x.NumeroCartaoClientePAA != null && x.Situacao == SituacoesAbastecimentoPendente.Pendente && x.Id == item.FuellingId).FirstOrDefault();
                    if (_abastecimento == null) continue;

                    // Passing preConta back in makes each later fuelling an item of the same
                    // pre-bill.
                    preConta = AdicionarItemPreConta(preConta, _abastecimento, numeroTerminal, out mensagemErroVenda);
                    // The filter above already requires Pendente, so this save keeps the fuelling
                    // pending.
                    _abastecimento.Situacao = SituacoesAbastecimentoPendente.Pendente;
                    DAO.Salvar(_abastecimento);
                }

                // Payments are attached only to a pre-bill that has none, so a pre-bill that
                // already holds payments does not get the request's payments added again.
                if (preConta.Pagamentos.IsNullOrEmpty())
                {
                    AdicionarPagamento(sale, preConta, numeroTerminal);
                }

                // The card record is found through its pre-bill id. Its numeric id then becomes
                // the lookup code, e.g. id 42 turns into '/42' inside tratarBaixaFichaPreConta
                // because consultaPorNumero is true.
                var fichaPreConta = Sistema.Sessao.QueryOver<Data.FichaPreConta>().Where(i => i.PreConta.Id == preConta.Id).Take(1).SingleOrDefault();

                tratarBaixaFichaPreConta(fichaPreConta.Id.ToString(), true);

                // tratarBaixaFichaPreConta reports no result, so success is read from the
                // situation the write-off left on PDV.VendaAtual. Cancelling also resets the
                // card's fuellings to pending; the cancellation message is not passed back to the
                // caller.
                if ((PDV.VendaAtual.Situacao != SituacoesVenda.Valida))
                {
                    var cancelarVenda = CancelarVenda(PDV.VendaAtual, false, true, numeroTerminal, out mensagemErroCancelamento);
                    return false;
                }

                // The ATIVO_CANCELA_LADO_ESQUERDO profile value is passed as-is to
                // Cancela.AbrirCancela; this point is reached only after a valid sale.
                var sensorPorta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ATIVO_CANCELA_LADO_ESQUERDO);
                    
                Cancela.AbrirCancela(sensorPorta);

                return true;
            }
            catch (Exception _ex)
            {
                // Exceptions end here without cancelling the sale or releasing the fuellings; the
                // caller only receives false and the message.
                mensagemErroVenda = "VendaService - Exception ao finalizar venda: " + _ex.Message;
                return false;
            }
        }
        /// <summary>
        ///     Finaliza a venda no caixa com o método de pagamento
        /// </summary>
        /// <param name="numeroTerminal"></param>
        /// <param name="mensagemErroVenda"></param>
        /// <param name="preConta"></param>
        /// <param name="extratoSatAutoatendimento"></param>
        /// <param name="vendaFinalizadaPagamentoOK"></param>
        /// <returns></returns>
        public static bool VendaPagamento(int numeroTerminal, out string mensagemErroVenda, ref Data.PreConta preConta, out string extratoSatAutoatendimento, out bool vendaFinalizadaPagamentoOK)
        {
            // The outs are set first so that every return path, including the outer catch, leaves
            // them defined.
            extratoSatAutoatendimento = null;
            vendaFinalizadaPagamentoOK = false;

            CacheDados.gravaLogPaa("Iniciando método VendaPagamento");

            try
            {
                mensagemErroVenda = "";
                // The request exists only to carry payments into AdicionarPagamento: its customer
                // takes the pre-bill's CPF/CNPJ and its item list stays empty.
                var sale = new SaleRequestAutoAtendimento
                {
                    Uid = Guid.NewGuid(),
                    Customers = new Customers
                    {
                        Id = 1,
                        Name = "PAA",
                        Cpf = preConta.CPF_CNPJ_Consumidor
                    },
                    Items = new List<Items>(),
                    Payments = new List<Payments>()
                };

                CacheDados.gravaLogPaa("Carregando pagamentos");

                if (preConta.Pagamentos.IsNullOrEmpty())
                {
                    CacheDados.gravaLogPaa("Pagamento nulo. Adicionando novo pagamento");

                    // A new ordered set replaces the null or empty collection so that
                    // Pagamento.AdicionarPagamento has a collection to add to.
                    preConta.Pagamentos = new Iesi.Collections.Generic.OrderedSet<Data.Pagamento>();
                    AdicionarPagamento(sale, preConta, numeroTerminal);
                }
                else
                {
                    CacheDados.gravaLogPaa( $"Pagamento {preConta.Pagamentos} carregados");
                }

                var arquivoCFeSAT = false;
                var imprimirComprovanteNaoFiscalTEF = false;
                var vendaPersonalizada = false;
                try
                {
                    // The current sale must already be set, normally by the write-off; otherwise
                    // assigning IndicadorPresenca throws and the inner catch returns false.
                    var venda = PDV.VendaAtual;

                    venda.IndicadorPresenca = IndicadorPresenca.VENDA_PRESENCIAL;

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo documento fiscal");

                    // True from PDV.FinalizarOperacao means the document step finished. Only this
                    // path runs the fuelling reconciliation, and the method returns true even when
                    // the payment check below fails.
                    if (PDV.FinalizarOperacao(ref arquivoCFeSAT, ref imprimirComprovanteNaoFiscalTEF, ref vendaPersonalizada, true, out extratoSatAutoatendimento))
                    {
                        // Payment is OK only for a valid sale whose payments cover the net total
                        // within one cent. A total of 100.00 with payments of 99.995 leaves 0.005
                        // and passes; payments of 99.98 leave 0.02 and fail; overpayment gives a
                        // negative difference and passes.
                        vendaFinalizadaPagamentoOK = venda.Situacao.Equals(SituacoesVenda.Valida)
                            && (venda.ValorTotalLiquido - venda.Pagamentos.Sum(x => x.Valor)) <= 0.01;

                        // First the pre-bill's own fuellings are marked sold with this sale's id.
                        // Then every other unsold fuelling on the card is matched to a valid sale
                        // through its automation record.
                        VerificarAtualizacaoAbastecimentosPendenteVendaAtual(preConta, venda);
                        VerificarAtualizacaoAbastecimentosPendenteAntigos(preConta.NumCartaoClientePaa);

                        CacheDados.gravaLogPaa($"Venda Pagamento Retornando TRUE");
                        return true;
                    }
                    else
                    {
                        CacheDados.gravaLogPaa($"Ocorreu erro na venda");
                        CacheDados.gravaLogPaa($"Situação: {PDV.VendaAtual.Situacao}");
                        return false;
                    }
                }
                catch (Exception _ex)
                {
                    CacheDados.gravaLogPaa($"Erro ao finalizar operação");
                    Util.GerarLog(TiposLog.Erro, Util.GetExceptionDetails(_ex));
                    return false;
                }
                finally
                {
                    // Runs after every return and exception. It hides the status, turns the LED on
                    // if it is off and clears the session, so the next sale does not reuse
                    // entities loaded during this one.
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    if (!ColetoraMT163.IsLedAtivado) ColetoraMT163.LigarLed();

                    CacheDados.gravaLogPaa("Limpando sessao do banco de dados");
                    DAO.LimparSessaoAcessoBancoDados();
                }
            }
            catch (Exception _ex)
            {
                // Reached only by failures outside the inner try, such as building the request or
                // adding payments, or by an exception thrown inside the finally block.
                mensagemErroVenda = "Problemas ao finalizar a venda. " + _ex.Message;
                CacheDados.gravaLogPaa($"Erro ao realizar baixa da venda, venda pagamento retornando FALSE. {_ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Does the first half of FinalizarOperacao: it passes the growing pre-bill into each call,
        /// so every matching fuelling lands in one pre-bill; nothing is paid or written off here.
        /// Returns null when no fuelling matches or passes validation, or on an exception.
        /// mensagemErroVenda keeps the message of the last processed item.
        /// </summary>
        public static Data.PreConta PrecontaTotem(SaleRequestAutoAtendimento sale, int numeroTerminal, out string mensagemErroVenda)
        {
            string mensagemInconsistencia;

            try
            {
                mensagemErroVenda = "";
                mensagemInconsistencia = "";

                Data.PreConta preConta = null;
                foreach (var item in sale.Items)
                {
                    if (item.FuellingId <= 0) continue;
                    var _abastecimento = DAO.RecuperarLista<AbastecimentoPendente>().Where(x => x.NumeroCartaoClientePAA != null && x.Situacao == SituacoesAbastecimentoPendente.Pendente && x.Id == item.FuellingId).FirstOrDefault();
                    if (_abastecimento == null) continue;

                    // Passing preConta back in makes each later item append to it, with item
                    // numbers continuing from the current count.
                    preConta = AdicionarItemPreConta(preConta, _abastecimento, numeroTerminal, out mensagemErroVenda);

                    _abastecimento.Situacao = SituacoesAbastecimentoPendente.Pendente;
                    DAO.Salvar(_abastecimento);
                }

                return preConta;
            }
            catch (Exception _ex)
            {
                mensagemErroVenda = "VendaService - Exception ao finalizar venda: " + _ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Resets every fuelling on the pre-bill's card back to Pendente, with no PDV and no sale,
        /// as one command batch. It skips rows with numeric situation 2, the value the
        /// reconciliation log labels Vendido. The pre-bill itself is not changed.
        /// </summary>
        public static void LiberarAbastecimentos(Data.PreConta preConta)
        {
            var abastecimentosPendentes = Sistema.Sessao.QueryOver<AbastecimentoPendente>()
                    .Where(ap => ap.NumeroCartaoClientePAA == preConta.NumCartaoClientePaa && ap.SituacaoNumerica != 2).List();

            if (abastecimentosPendentes != null && abastecimentosPendentes.Count > 0)
            {
                var comandos = new List<Data.ComandoBD>();
                foreach (var ap in abastecimentosPendentes)
                {
                    Util.GerarLog(TiposLog.Debug, $"Abastecimento pendente colocado selecionado para a venda. ID abastecimento pendente: {ap.Id}");
                    ap.Situacao = SituacoesAbastecimentoPendente.Pendente;
                    ap.NumeroPDV = 0;
                    ap.IdVenda = 0;

                    comandos.Add(new Data.ComandoBD(ap, TipoComandoBD.Atualizar));
                }

                DAO.ExecutarComandosTransacionados(comandos);
            }
        }

        /// <summary>
        /// Allows the cancellation unless three things hold: the sale has a card number, the newest
        /// sale for that card (highest id) is a different sale, and the card record still holds a
        /// pre-bill. Example: card sales 10 and 12 with an open pre-bill; cancelling 12 gives true,
        /// cancelling 10 gives false. With no card number, or no sale or card record found, the
        /// result is true.
        /// </summary>
        public static bool ValidarCancelamentoUltimaVendaFichaPAA(Data.Venda vendaACancelar)
        {
            if (!string.IsNullOrEmpty(vendaACancelar.NumCartaoClientePaa))
            {
                var venda = Sistema.Sessao.QueryOver<Data.Venda>().Where(v => v.NumCartaoClientePaa == vendaACancelar.NumCartaoClientePaa).OrderBy(x => x.Id).Desc.Take(1).SingleOrDefault();
                if (venda != null)
                {
                    var ficha = Sistema.Sessao.QueryOver<Data.FichaPreConta>().Where(f => f.CodigoBarras == vendaACancelar.NumCartaoClientePaa).Take(1).SingleOrDefault();
                    if (ficha != null)
                    {
                        if (vendaACancelar.Id != venda.Id)
                            if (ficha.PreConta != null)
                                return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Cancels the fiscal document when the sale is still valid, then releases the card's free
        /// fuellings and this sale's. It then cancels the sale locally, prints the cancellation
        /// receipt, starts a new PDV operation and returns the sale id, state and card payments.
        /// Returns null with mensagemErro when fiscal rules or the fiscal cancellation refuse.
        /// </summary>
        public static VendaCanceladaResponseAutoAtendimento CancelarVenda(Data.Venda vendaACancelar, bool imprimirComprovantesCancelamentoPgtosTEF, bool cancelarPendenciasTEF, int numeroTerminal, out string mensagemErro)
        {
            Util.GerarLog(TiposLog.Debug, "Iniciando cancelar venda");
            bool cancelarVendaOK = true;
            bool imprimirComprovanteCancelamento
                = false;
            Melnorel.RenlaZa.SAT.RetornoSAT retornoSAT = null;
            mensagemErro = string.Empty;

            var comandos = new List<Data.ComandoBD>();

            // The PDA application skips all fiscal checks and document cancellation and goes
            // straight to the local cancellation.
            if (!CacheDados.ExecutandoAplicativoPDA)
            {
                #region Avisos de erro em caso de tentativa de cancelar venda de combustíveis.

                if (Sistema.VersaoClientePadraoNacional)
                {
                    // Refusal needs all three conditions: the ER0206PAFECF setting, the special
                    // feature switched on and at least one fuel item in the sale.
                    if (Fiscal.ER0206PAFECF && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.TRATAR_CFG_PAFECF_ER_0206_PROIBICAO_DE_CANCELAR_COMBUSTIVEIS) && Venda.VerificarSeVendaContemItensCombustivel(vendaACancelar))
                    {
                        mensagemErro = "ATENÇÃO! De acordo com a legislação fiscal (PAF-ECF), não é permitido cancelar vendas de combustíveis.";
                        CacheDados.gravaLogPaa($"ATENÇÃO! De acordo com a legislação fiscal (PAF-ECF), não é permitido cancelar vendas de combustíveis.");
                        return null;
                    }
                }

                #endregion 

                // Fiscal cancellation applies only to a sale that is still Valida; a sale in any
                // other state skips it and is cancelled only locally.
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                {
                    CacheDados.gravaLogPaa($"Cancelando venda NFCe");
                    if (vendaACancelar.Situacao == SituacoesVenda.Valida)
                    {
                        // With NFC-e not running, the method gives up. The message is filled only
                        // when running as the PDV application; otherwise null comes back with an
                        // empty message.
                        if (!Sistema.NFCeAtiva)
                        {
                            if (Util.ExecutandoAplicativoPDV)
                                mensagemErro = "ATENÇÃO! Não foi possível cancelar a venda, pois a integração com o sistema de NFC-e não foi inicializada corretamente.";
                            return null;
                        }

                        string xMotivo;
                        bool cupomForaRangeNumeracao;
                        cancelarVendaOK = NFCe.CancelarNFCe(vendaACancelar, false, out cupomForaRangeNumeracao, out xMotivo);
                        // The receipt is printed only when the NFC-e cancellation succeeded and
                        // the coupon lies inside the numbering range.
                        imprimirComprovanteCancelamento = cancelarVendaOK && !cupomForaRangeNumeracao;

                        if (!cancelarVendaOK)
                        {
                            mensagemErro = "ATENÇÃO! Não foi possível cancelar a venda.";
                            return null;
                        }
                    }
                }
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
                {
                    CacheDados.gravaLogPaa($"Cancelando venda SAT");
                    if (vendaACancelar.Situacao == SituacoesVenda.Valida)
                    {
                        CacheDados.gravaLogPaa($"Cancelando venda válida");
                        // The SAT result is kept because its CF-e file is needed to print the
                        // cancellation extract below.
                        retornoSAT = ComunicacaoSAT.RealizarOperacaoSAT(OperacaoSAT.CANCELAR_CFE_SAT, vendaACancelar);
                        cancelarVendaOK = retornoSAT.SucessoOperacao;
                        imprimirComprovanteCancelamento = cancelarVendaOK;

                        if (!cancelarVendaOK)
                        {
                            mensagemErro = "ATENÇÃO! Não foi possível cancelar a venda.";
                            return null;
                        }
                    }
                }
            }

            // Takes the fuellings on the card that are free or belong to this sale, leaving those
            // sold in other sales.
            var _abastecimentos = Sistema.Sessao.QueryOver<AbastecimentoPendente>()
                    .Where(ap => ap.NumeroCartaoClientePAA == vendaACancelar.NumCartaoClientePaa && (ap.IdVenda == 0 || ap.IdVenda == vendaACancelar.Id))
                    .List().ToList();

            foreach (var _abastecimento in _abastecimentos)
            {
                CacheDados.gravaLogPaa($"Liberando o abastecimento pendente: {_abastecimento.Id}");
                CacheDados.gravaLogPaa($"Situação anterior: {_abastecimento.Situacao}");
                _abastecimento.Situacao = SituacoesAbastecimentoPendente.Pendente;
                CacheDados.gravaLogPaa($"Situação alterada para: {_abastecimento.Situacao}");
                CacheDados.gravaLogPaa($"Numero PDV Anterior {_abastecimento.NumeroPDV}");
                _abastecimento.NumeroPDV = 0;
                CacheDados.gravaLogPaa($"Numero PDV alterado para {_abastecimento.NumeroPDV}");
                CacheDados.gravaLogPaa($"Venda ID: {_abastecimento.IdVenda}");
                _abastecimento.IdVenda = 0;
                CacheDados.gravaLogPaa($"Venda ID Alterado para {_abastecimento.IdVenda}");
                comandos.Add(new Data.ComandoBD(_abastecimento, TipoComandoBD.Atualizar));
            }
            // Committed only once the fiscal checks and cancellation above have passed.
            DAO.ExecutarComandosTransacionados(comandos);

            // Local cancellation happens only once the fiscal document has been cancelled or
            // needed no cancelling.
            Venda.Cancelar(vendaACancelar, false, cancelarPendenciasTEF);

            if (imprimirComprovanteCancelamento)
            {
                // retornoSAT is never null here for SAT, since imprimirComprovanteCancelamento
                // becomes true only in the SAT branch, after the result is stored.
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
                    ComunicacaoSAT.ImprimirExtratoCFeSAT(retornoSAT.ArquivoCFeSAT, true, vendaACancelar);
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                    NFCe.TratarImpressaoComprovanteCancelamentoUsandoArquivoTexto(vendaACancelar.DocumentoFiscal as Data.NFCe);
            };

            PDV.IniciarNovaOperacao();
            PreConta.LiberarReservasIndevidasParaPreContas();

            // state is read after Venda.Cancelar, so it reports the situation the local
            // cancellation left.
            var vendaCanceladaResponse = new VendaCanceladaResponseAutoAtendimento
            {
                saleId = vendaACancelar.Id.ToString(),
                payments = new List<PagamentosVendaCanceladaAutoAtendimento>(),
                state = vendaACancelar.Situacao.ToString()
            };

            foreach (var pagamentoCancelado in vendaACancelar.Pagamentos)
            {
                // Only payments whose payment method id is 2, 3 or 6 are listed, each with value,
                // terminal NSU and transaction time as 'yyyy-MM-dd HH:mm:ss'. These payments must
                // carry DetalhePgtoCartao, or the loop throws.
                if (pagamentoCancelado.FormaPagamento.Id == 2 || 
                    pagamentoCancelado.FormaPagamento.Id == 3 || 
                    pagamentoCancelado.FormaPagamento.Id == 6)
                {
                    vendaCanceladaResponse.payments.Add(new PagamentosVendaCanceladaAutoAtendimento
                    {
                        tef = new TefVendaCanceladaAutoAtendimento
                        {
                            value = pagamentoCancelado.Valor,
                            nsuNumber = pagamentoCancelado.DetalhePgtoCartao.NSUSistemaTEF,
                            dateTime = pagamentoCancelado.DetalhePgtoCartao.DataHoraTransacao.ToString("yyyy-MM-dd HH:mm:ss")
                        }
                    });

                    Util.GerarLog(TiposLog.Debug, $"Pagamento valor: {pagamentoCancelado.Valor} NSU: {pagamentoCancelado.DetalhePgtoCartao.NSUSistemaTEF} Data e hora da transação: {pagamentoCancelado.DetalhePgtoCartao.DataHoraTransacao.ToString("yyyy-MM-dd HH:mm:ss")}");
                }
            }

            Util.GerarLog(TiposLog.Debug, "Venda cancelada com sucesso");

            return vendaCanceladaResponse;
        }

        /// <summary>
        /// Runs the PDV item checks in order: sellable entity, quantity, unit price against cost,
        /// total value, then exclusive access. It stops at the first failure and returns a detailed
        /// mensagemInconsistencia with the fuelling id plus a short mensagemParaTerminal. Without
        /// pump automation it returns false with both messages empty and a quantity of 0.
        /// </summary>
        public static bool ValidarAbastecimentoSelecionadoPOSTEF(int numeroTerminal, AbastecimentoPendente abastecimentoSelecionado, Data.Venda venda, out double quantidadeCalculada, out string mensagemParaTerminal, out string mensagemInconsistencia)
        {
            mensagemParaTerminal = string.Empty;
            mensagemInconsistencia = string.Empty;
            quantidadeCalculada = 0;

            if (Sistema.UtilizaAutomacaoBombas)
            {
                // Valida se o abastecimento pode ser vendido
                var isAbastecimentoComDescontoCartaoRFID = false;
                if (!PDV.ValidarEntidadeItemVenda(TiposEntidadeItemVenda.ABASTECIMENTO, abastecimentoSelecionado, ModosIdentificacaoEntidadeItemVenda.AbastecimentoAutomacao, out mensagemInconsistencia, venda, out isAbastecimentoComDescontoCartaoRFID))
                {
                    mensagemInconsistencia = $"Venda do abast. ID={abastecimentoSelecionado.Id} não permitida. Motivo: {mensagemInconsistencia}";

                    // Fuellings refused because of an RFID card discount send the customer to the
                    // cashier; every other refusal shows a generic unavailable text.
                    if (isAbastecimentoComDescontoCartaoRFID)
                        mensagemParaTerminal = "\n\rAbast com desconto cartão RFID.\nDirija-se ao Caixa";
                    else
                        mensagemParaTerminal = "Abast. indisponível";

                    return false;
                }

                // Calcula a quantidade em função do valor
                quantidadeCalculada = PDV.CalcularQuantidadeUsandoTruncamentoValores(abastecimentoSelecionado.ValorTotal, abastecimentoSelecionado.PrecoUnitario);

                // Valida a quantidade do abastecimento
                if (!PDV.ValidarQuantidadeItemVenda(TiposEntidadeItemVenda.ABASTECIMENTO, abastecimentoSelecionado, quantidadeCalculada, false, out mensagemInconsistencia, venda))
                {
                    mensagemInconsistencia = $"Qtd do abast. ID={abastecimentoSelecionado.Id} inválida. Motivo: {mensagemInconsistencia}";
                    mensagemParaTerminal = "Qtde inválida";
                    return false;
                }

                // Valida o preço unitário
                var precoCombustivel = Combustivel.RecuperarPrecoVigente(abastecimentoSelecionado.Combustivel);
                // Cost stays 0 when the fuel has no current price, so the price check then
                // compares against a zero cost.
                var custoProduto = 0d;

                if (precoCombustivel != null) custoProduto = precoCombustivel.PrecoCusto.GetValueOrDefault();

                if (!PDV.ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda.ABASTECIMENTO, abastecimentoSelecionado, abastecimentoSelecionado.PrecoUnitario, custoProduto, out mensagemInconsistencia, venda))
                {
                    mensagemInconsistencia =
                        $"Preço do abast. ID={abastecimentoSelecionado.Id} inválido. Motivo: {mensagemInconsistencia}";
                    mensagemParaTerminal = "Preço de venda superior ao preço de custo!";
                    return false;
                }

                // Valida o valor do abastecimento
                if (!PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.ABASTECIMENTO, abastecimentoSelecionado, abastecimentoSelecionado.ValorTotal, out mensagemInconsistencia, venda))
                {
                    mensagemInconsistencia = $"Valor do abast. ID={abastecimentoSelecionado.Id} inválido. Motivo: {mensagemInconsistencia}";
                    mensagemParaTerminal = "Valor abast inválido";
                    return false;
                }

                // Verificando se o abastecimento ainda está disponível para venda (não está sendo vendido por outro terminal)
                var abastModoIdentificacao = new List<AbastecimentoPendente>();
                abastModoIdentificacao.Add(abastecimentoSelecionado);

                // Exclusive access is requested under the terminal number offset by 1000, e.g.
                // terminal 7 asks as 1007.
                var resultadoSolicitacaoAcessoExclusivoAbastecimento = Abastecimento.VerificarSituacaoAbastecimentosPendentes(abastModoIdentificacao, false, (Int16)(numeroTerminal + 1000));
                var vendaNaoPermitidaAbastecimentoOutroTerminal = false;

                // Only the result for this fuelling decides; if no result matches it, the fuelling
                // counts as available.
                foreach (var resultadoSolicitacaoAcessoExclusivoAbast in resultadoSolicitacaoAcessoExclusivoAbastecimento)
                {
                    if (resultadoSolicitacaoAcessoExclusivoAbast.Abastecimento.Id == abastecimentoSelecionado.Id)
                    {
                        if (!resultadoSolicitacaoAcessoExclusivoAbast.VendaPermitida)
                        {
                            vendaNaoPermitidaAbastecimentoOutroTerminal = true;
                        }
                        break;
                    }
                }

                if (vendaNaoPermitidaAbastecimentoOutroTerminal)
                {
                    mensagemInconsistencia = $"Abastecimento ID={abastecimentoSelecionado.Id} indisponível para venda. Está em processo de venda por outro terminal.";
                    mensagemParaTerminal = "Abastecimento\rindisponivel\rpara venda";

                    return false;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Preenche a venda atual
        /// </summary>
        /// <param name="sale"></param>
        /// <param name="preConta"></param>
        /// <param name="isVendaPAA"></param>
        public static void PreencherVendaAtual(SaleRequestAutoAtendimento sale, Data.PreConta preConta, bool isVendaPAA = false)
        {
            if (PDV.VendaAtual == null)
            {
                PDV.VendaAtual = new Data.Venda();
            }

            Util.GerarLog(TiposLog.Debug, "Preenchendo a venda atual");

            PDV.VendaAtual.Iniciada = true;

            PDV.VendaAtual.IsPAA = isVendaPAA;

            if (sale.Customers != null)
            {
                // A non-negative customer id, 0 included, loads that client; only a negative id
                // falls back to the request's CPF.
                if (sale.Customers.Id >= 0)
                    PDV.VendaAtual.Cliente = Cliente.RecuperarPorId(sale.Customers.Id);
                else
                    PDV.VendaAtual.CPF_CNPJ_Consumidor = sale.Customers.Cpf;
            }
            PDV.VendaAtual.Caixa = Caixa.RecuperarUltimoCaixa((short)Sistema.PDV.Id, false);

            // Without a positive salesman id, the current responsible person of the last cash
            // register is used.
            if (sale.SalesmanId > 0)
                PDV.VendaAtual.FuncionarioResponsavel = Sistema.Sessao.QueryOver<Data.Funcionario>().Where(d => d.Id == sale.SalesmanId).Take(1).SingleOrDefault();
            else
                PDV.VendaAtual.FuncionarioResponsavel = Sistema.UltimoCaixa.ResponsavelAtual;

            PDV.VendaAtual.Guid = Guid.NewGuid();
            PDV.VendaAtual.NumCartaoClientePaa = preConta.NumCartaoClientePaa;
            PDV.VendaAtual.CPF_CNPJ_Consumidor = preConta.CPF_CNPJ_Consumidor;
            // The net total is left to the items the write-off of the ficha sells into the sale
            // (tratarBaixaFichaPreConta), each adding its total.
            PDV.VendaAtual.DataHoraInicioOperacaoCPU = DateTime.Now;
            PDV.VendaAtual.DataHoraInicioOperacaoECF = DateTime.Now;

            PDV.VendaAtual.IdFichaPreConta = preConta.IdFichaPreConta;
            PDV.VendaAtual.ValorTrocoDinheiroAutorizado = preConta.ValorTrocoDinheiroAutorizado;

            var identificacao = RetornaNumeroPdv();

            // Looks up the register for this instance's PDV with numeric status 0. SingleOrDefault
            // throws when more than one matches and gives null when none does, and either way the
            // register chosen above is replaced.
            PDV.VendaAtual.Caixa = Sistema.Sessao.QueryOver<Data.Caixa>().Where(i => i.PDV.Id == identificacao && i.StatusNumerico == 0).SingleOrDefault();

            Venda.Salvar(PDV.VendaAtual);

            Util.GerarLog(TiposLog.Debug, "Venda atual preenchida");
        }

        /// <summary>
        /// Adiciona item na preconta
        /// </summary>
        /// <param name="preConta"></param>
        /// <param name="abastecimento"></param>
        /// <param name="identificacaoTerminal"></param>
        /// <param name="mensagemDeErro"></param>
        /// <returns></returns>
        public static Data.PreConta AdicionarItemPreConta(Data.PreConta preConta, AbastecimentoPendente abastecimento, int identificacaoTerminal, out string mensagemDeErro)
        {
            mensagemDeErro = "";

            try
            {
                var venderParaConveniado = false;
                var documentoFiscalCliente = string.Empty;

                // A fuelling tied to an agreement customer carries that customer's document into
                // validation. For a new pre-bill it also supplies the consumer's name, address,
                // document and client record.
                if (abastecimento.ClienteConveniado != null && abastecimento.ClienteConveniado.Id > 0)
                {
                    documentoFiscalCliente = abastecimento.ClienteConveniado.NumeroCPFCNPJ;
                    venderParaConveniado = true;
                }

                // Criando objeto venda para utilizar na trativa de validação dos itens da venda
                var vendaTemporariaValidacaoItens = new Data.Venda(TiposOrigemVenda.PontoDeVenda3G, documentoFiscalCliente);

                // Validando se o abastecimento é permitido a venda
                double quantidadeCalculada;
                string mensagemParaTerminal;
                string mensagemInconsistencia;

                // The quantity from this validation is kept for the item, but the validation
                // messages are not passed back to the caller.
                var abastecimentoValidadoParaVenda = ValidarAbastecimentoSelecionadoPOSTEF(identificacaoTerminal, abastecimento, vendaTemporariaValidacaoItens, out quantidadeCalculada, out mensagemParaTerminal, out mensagemInconsistencia);

                if (abastecimentoValidadoParaVenda)
                {
                    if (preConta == null)
                    {
                        // A new pre-bill is marked ATIVA with the current time; its Itens
                        // collection must already exist for the Count and Add below.
                        preConta = new Data.PreConta();

                        preConta.IntegradorPreConta = IntegradoresPreConta.MeuAbastecimento;
                        preConta.DataHoraInicioOperacaoCPU = DateTime.Now;
                        preConta.Situacao = SituacoesVenda.Ativo;

                        if (venderParaConveniado)
                        {
                            // The name falls back to the trade name when the agreement customer
                            // has none, and CPF/CNPJ falls back to an empty string before the
                            // client lookup.
                            preConta.NomeConsumidor = abastecimento.ClienteConveniado.Nome != null ? abastecimento.ClienteConveniado.Nome : abastecimento.ClienteConveniado.NomeFantasia;
                            preConta.Endereco_Consumidor = Pessoa.DefinirDescricaoEndereco(abastecimento.ClienteConveniado.EnderecoPrincipal, true);
                            preConta.CPF_CNPJ_Consumidor = abastecimento.ClienteConveniado.NumeroCPFCNPJ != null ? abastecimento.ClienteConveniado.NumeroCPFCNPJ : string.Empty; ;
                            preConta.Cliente = Cliente.RecuperarPorCPF_CNPJ(preConta.CPF_CNPJ_Consumidor);
                        }
                       

                        if (abastecimento.Funcionario != null && abastecimento.Funcionario.Id > 0)
                        {
                            preConta.FuncionarioResponsavel = abastecimento.Funcionario;
                        }
                    }

                    var itemPreConta = new ItemPreConta();
                    itemPreConta.IntegradorPreConta = IntegradoresPreConta.MeuAbastecimento;

                    // Item numbers run from 1 in order of addition: a pre-bill with 2 items gives
                    // the new one number 3.
                    itemPreConta.NumeroItem = (short)(preConta.Itens.Count + 1);
                    itemPreConta.Quantidade = quantidadeCalculada;
                    itemPreConta.PrecoUnitario = abastecimento.PrecoUnitario;
                    // Quantity comes from the validation, price from the fuelling and total from
                    // its recalculated value, so quantity times price need not equal the total
                    // exactly.
                    itemPreConta.ValorTotal = abastecimento.ValorTotalRecalculado;
                    itemPreConta.Situacao = SituacoesItemVenda.Valido;

                    // The fuelling is linked to the item only when it has a fuel or a product.
                    // With neither, the item has no pending fuelling, and the later reconciliation
                    // skips it.
                    if (abastecimento.Combustivel != null && abastecimento.Combustivel.Id > 0)
                    {
                        itemPreConta.Combustivel = abastecimento.Combustivel;
                        itemPreConta.AbastecimentoPendente = abastecimento;
                    }
                    else if (abastecimento.Produto != null && abastecimento.Produto.Id > 0)
                    {
                        itemPreConta.Produto = abastecimento.Produto;
                        itemPreConta.AbastecimentoPendente = abastecimento;
                    }

                    itemPreConta.Bico = abastecimento.Bico;

                    if (abastecimento.Funcionario != null)
                    {
                        itemPreConta.Atendente = abastecimento.Funcionario;
                    }
                        
                    itemPreConta.PreConta = preConta;

                    preConta.Itens.Add(itemPreConta);

                    if (!preConta.Itens.IsNullOrEmpty())
                    {
                        // The total counts only VALIDO items, rounded to two places with
                        // Math.Round's default ties-to-even rule, e.g. 30.10 + 45.25 = 75.35.
                        preConta.ValorTotalLiquido = Math.Round(preConta.Itens.Where(i => i.Situacao == SituacoesItemVenda.Valido).Sum(p => p.ValorTotal), 2);
                    }

                    var comandos = new List<ComandoBD>();

                    // Both the pre-bill and the new item are sent as inserts in one batch every
                    // time an item is added.
                    comandos.Add(new ComandoBD(preConta, TipoComandoBD.Inserir));
                    comandos.Add(new ComandoBD(itemPreConta, TipoComandoBD.Inserir));

                    DAO.ExecutarComandosTransacionados(comandos);
                }

                return preConta;
            }
            catch (Exception ex)
            {
                mensagemDeErro = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Buscando cartao utilizado para pagamento do DTEF
        /// </summary>
        /// <param name="transacaoAuttar"></param>
        /// <param name="transacaoDTEF"></param>
        /// <returns>Cartão identificado</returns>
        private static Data.Cartao IdentificarCartaoSemSelecao(TransacaoAuttar transacaoAuttar,
            TransacaoDTEF transacaoDTEF)
        {
            Data.Cartao cartao = null;

            var cartoes
                = Cartao.IdentificarCartaoUtilizadoTEFPOSWiFi(null, null, transacaoDTEF, transacaoAuttar);

            if (!cartoes.IsNullOrEmpty())
                cartao = cartoes.FirstOrDefault();

            return cartao;
        }

        /// <summary>
        /// Adiciona Pagamento utilizando TEF
        /// </summary>
        /// <param name="transacaoDTEF"></param>
        /// <param name="numeroTerminal"></param>
        /// <returns></returns>
        public static DetalhePagamentoCartao AdicionarPagamentoPreConta(TransacaoDTEF transacaoDTEF, int numeroTerminal)
        {
            var cartao = IdentificarCartaoSemSelecao(null, transacaoDTEF);

            var detalhePagamentoCartao = new DetalhePagamentoCartao(transacaoDTEF, cartao);
            detalhePagamentoCartao.NumeroTerminal = (short)numeroTerminal;
            detalhePagamentoCartao.GerenciadorId = 16;

            return detalhePagamentoCartao;
        }

        /// <summary>
        /// Adiciona o pagamento na preconta
        /// </summary>
        /// <param name="sale"></param>
        /// <param name="numeroTerminal"></param>
        public static void AdicionarPagamento(SaleRequestAutoAtendimento sale, Data.PreConta preConta, int numeroTerminal)
        {
            foreach (var payment in sale.Payments)
            {
                if (payment.Tefs == null)
                    continue;

                var transacaoDTEF = new TransacaoDTEF();
                transacaoDTEF.BinCartao = payment.Tefs.CardBinNumber.ToInt32();

                // CREDITO maps to CREDITO_PARCELADO, DEBITO to DEBITO and FROTISTA to
                // CREDITO_A_VISTA; any other id leaves the TEF type at its default.
                switch ((Data.Enum.FormaDePagamentoPAA)payment.Id)
                {
                    case Data.Enum.FormaDePagamentoPAA.Credito:
                        transacaoDTEF.TipoPagamentoTEF = Data.Enum.TiposPagamentoTEF.CREDITO_PARCELADO;
                        break;
                    case Data.Enum.FormaDePagamentoPAA.Debito:
                        transacaoDTEF.TipoPagamentoTEF = Data.Enum.TiposPagamentoTEF.Debito;
                        break;
                    case Data.Enum.FormaDePagamentoPAA.FROTISTA:
                        transacaoDTEF.TipoPagamentoTEF = Data.Enum.TiposPagamentoTEF.CREDITO_A_VISTA;
                        break;
                }

                // The institution name joins the brand code and the transaction code with leading
                // zeros stripped, e.g. '003' and '0125' give '3125'. The brand code also fills
                // both the brand and network codes.
                var instName = payment.Tefs.CardBrandCode.TrimStart('0') + payment.Tefs.TransactionCode.TrimStart('0');

                transacaoDTEF.CodigoBandeira = payment.Tefs.CardBrandCode.ToInt32();
                transacaoDTEF.CodigoRede = payment.Tefs.CardBrandCode.ToInt32();
                transacaoDTEF.NomeInstituicao = instName;
                transacaoDTEF.CodigoEstabelecimento = payment.Tefs.AcquirerCnpj;
                transacaoDTEF.NSU_DTEF = payment.Tefs.NsuNumber;
                transacaoDTEF.NSUHost = payment.Tefs.NsuAuthorizer;
                transacaoDTEF.CodigoAutorizacao = payment.Tefs.AuthorizationCode;
                transacaoDTEF.NumeroParcelas = payment.Tefs.Installments.ToInt32();
                transacaoDTEF.ComprovanteVia1 = payment.Tefs.StoreTefReceipt;
                transacaoDTEF.ComprovanteVia2 = payment.Tefs.CustomerTefReceipt;

                // The terminal sends 'yyyyMMdd HHmmss'. The parsed value is formatted with pt-BR
                // patterns and then parsed back by Util.ToDateTime.
                var dataTransacao = DateTime.ParseExact(payment.Tefs.Datetime, "yyyyMMdd HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                transacaoDTEF.DataHora = Util.ToDateTime(dataTransacao.ToString(new System.Globalization.CultureInfo("pt-BR", false).DateTimeFormat));
                transacaoDTEF.Valor = payment.Value;

                var pagamentoCartao = AdicionarPagamentoPreConta(transacaoDTEF, numeroTerminal);

                var formaPagamento = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cartao);

                Pagamento.AdicionarPagamento(preConta, formaPagamento, null, payment.Value, null, pagamentoCartao, null, null);
            }
        }

        /// <summary>
        /// Realiza a baixa da preconta e seus itens
        /// </summary>
        /// <param name="codigoFicha"></param>
        /// <param name="consultaPorNumero"></param>
        public static Data.FichaPreConta tratarBaixaFichaPreConta(string codigoFicha, bool consultaPorNumero)
        {
            CacheDados.gravaLogPaa("Iniciando o tratamento da baixa da ficha da preConta");

            var retornarSituacaoFicha = false;

            Data.FichaPreConta ficha;
            SituacoesFichaPreConta situacaoAnteriorFicha;

            string mensagemErro = "";

            if (consultaPorNumero && !codigoFicha.StartsWith("/"))
                codigoFicha = "/" + codigoFicha;

            ProcurarBaixarFichaPreConta(codigoFicha, consultaPorNumero, out ficha, out retornarSituacaoFicha, out situacaoAnteriorFicha, out mensagemErro);

            if (ficha != null)
            {
                if (retornarSituacaoFicha == true)
                    PreConta.RetornarSituacaoFicha(ficha, situacaoAnteriorFicha);
            }

            CacheDados.gravaLogPaa($"Baixa da ficha tratada");

            return ficha;
        }

        /// <summary>
        /// Procura ficha da preConta e realiza a baixa
        /// </summary>
        /// <param name="codigo"></param>
        /// <param name="consultaPorNumero"></param>
        /// <param name="retornarSituacaoFicha"></param>
        /// <param name="situacaoAnteriorFicha"></param>
        /// <param name="mensagemErro"></param>
        /// <returns></returns>
        private static void ProcurarBaixarFichaPreConta(string codigo, bool consultaPorNumero, out Data.FichaPreConta ficha,
           out bool retornarSituacaoFicha, out SituacoesFichaPreConta situacaoAnteriorFicha, out string mensagemErro)
        {
            CacheDados.gravaLogPaa($"Iniciando Baixa da ficha da preConta");
            mensagemErro = "";
            situacaoAnteriorFicha = SituacoesFichaPreConta.Cadastrada;
            ficha = null;
            retornarSituacaoFicha = false;

            try
            {
                if ((Sistema.VersaoClientePadraoNacional) && PDV.VendaAtual != null && !PDV.VendaAtual.FichasBaixadasNestaVenda.IsNullOrEmpty())
                {
                    ficha = null;
                    retornarSituacaoFicha = false;
                    situacaoAnteriorFicha = SituacoesFichaPreConta.Cadastrada;
                    mensagemErro = "Não é permitido baixar mais de uma pré-conta na mesma venda.";

                    return;
                }

                ficha
                    = FichaPreConta.RecuperarValidarFicha(codigo, consultaPorNumero, out situacaoAnteriorFicha);

                if (ficha == null)
                {
                    retornarSituacaoFicha = false;
                    mensagemErro = "Não existe ficha";

                    return;
                }

                var prefixoMsgErroFicha = $"Ficha {ficha.Id}";

                // The pre-bill note, when present, seeds the message and is overwritten by any
                // later failure message.
                if (ficha.PreConta != null && !ficha.PreConta.Observacao.IsNullOrTrimEmpty())
                    mensagemErro = ficha.PreConta.Observacao;

                // A card that is only registered, has no pre-bill, or has a pre-bill with no items
                // is released and reported as having no consumption.
                if (ficha.Situacao == SituacoesFichaPreConta.Cadastrada
                    || ficha.PreConta == null || ficha.PreConta.Itens.IsNullOrEmpty())
                {
                    PreConta.LiberarFicha(ficha);
                    mensagemErro = $"{prefixoMsgErroFicha}\r\n\r\nFicha sem consumo";
                    retornarSituacaoFicha = false;

                    return;
                }

                // Records reserved for an external integrator first copy their pre-bill data into
                // the PDV before the write-off.
                if (ficha.ReservadaParaIntegradorExterno)
                    PDV.AtribuirDadosPreContaIntegradorExterno(ficha);

                bool vendaFinalizadaPagamentoOK;
                retornarSituacaoFicha = PreConta.EfetivarVendaPreConta(ficha, out mensagemErro, out vendaFinalizadaPagamentoOK);
            }
            catch (Exception ex)
            {
                mensagemErro = "Erro: " + ex.Message;
                retornarSituacaoFicha = false;
            }
        }

        /// <summary>
        /// Registra os pagamentos pré-efetuados da preConta
        /// </summary>
        private static void RegistrarPagamentosPreEfetuadosPreConta(List<Data.Pagamento> pagamentosPreEfetuados)
        {

            bool arquivoCFeSAT = false;
            bool imprimirComprovanteNaoFiscalTEF = false;
            bool vendaPersonalizada = false;

            try
            {
                PDV.FinalizarOperacao(ref arquivoCFeSAT, ref imprimirComprovanteNaoFiscalTEF, ref vendaPersonalizada);

                PDV.VendaAtual.Situacao = SituacoesVenda.Valida;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Adiciona pagamento para pay off da preconta
        /// </summary>
        /// <param name="preConta"></param>
        public static void AddPayment(SaleRequestAutoAtendimento sale, int numeroTerminal, ref Data.PreConta preConta)
        {

            Util.GerarLog(TiposLog.Debug, $"Adicionando pagamento na venda {sale.Uid}");

            preConta.Pagamentos = new Iesi.Collections.Generic.OrderedSet<Data.Pagamento>();

            DAO.Salvar(preConta);

            Util.GerarLog(TiposLog.Debug, "Pagamento adicionado");
        }

        /// <summary>
        /// Adiciona pagamento utilizando TEF DTEF
        /// </summary>
        /// <param name="payment"></param>
        /// <param name="preConta"></param>
        /// <param name="numeroTerminal"></param>
        public static void AddCardPaymentDtef(Payments payment, Data.PreConta preConta, int numeroTerminal)
        {
            try
            {
                DateTime dataTransacao;

                var transacaoDTEF = new TransacaoDTEF();
                transacaoDTEF.BinCartao = payment.Tefs.CardBinNumber.ToInt32();
                transacaoDTEF.TipoPagamentoTEF = CarregaTipoPagamentoTEF(payment);

                var modalidadeFinanciamento = payment.Tefs.FinancingType;
                var cardBrandNameSitef = payment.Tefs.CardBrandCode;
                var instNameSitef = payment.Tefs.TransactionCode;
                var instName = cardBrandNameSitef.TrimStart('0') + instNameSitef.TrimStart('0');

                transacaoDTEF.CNPJRedeAdquirente = payment.Tefs.AcquirerCnpj;
                transacaoDTEF.CodigoBandeira = payment.Tefs.CardBrandCode.ToInt32();
                transacaoDTEF.CodigoRede = payment.Tefs.CardBrandCode.ToInt32();
                transacaoDTEF.NomeInstituicao = instName;
                transacaoDTEF.CodigoEstabelecimento = payment.Tefs.AcquirerCnpj;
                transacaoDTEF.NSU_DTEF = payment.Tefs.NsuNumber;
                transacaoDTEF.NSUHost = payment.Tefs.NsuAuthorizer;
                transacaoDTEF.CodigoAutorizacao = payment.Tefs.AuthorizationCode;
                transacaoDTEF.NumeroParcelas = payment.Tefs.Installments.ToInt32();
                transacaoDTEF.ComprovanteVia1 = payment.Tefs.StoreTefReceipt;
                transacaoDTEF.ComprovanteVia2 = payment.Tefs.CustomerTefReceipt;

                dataTransacao = DateTime.ParseExact(payment.Tefs.Datetime, "yyyyMMdd HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                transacaoDTEF.DataHora = Util.ToDateTime(dataTransacao.ToString(new System.Globalization.CultureInfo("pt-BR", false).DateTimeFormat));
                transacaoDTEF.Valor = payment.Value;

                var pagamentoCartao = AdicionarPagamentoPreConta(transacaoDTEF, numeroTerminal);

                var formaPagamento = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cartao);

                Pagamento.AdicionarPagamento(preConta, formaPagamento, null, payment.Value, null, pagamentoCartao, null, null);

                preConta.ValorTotalLiquido += payment.Value;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, ex.Message);
            }
        }

        /// <summary>
        /// Maps the request's payment id to the TEF type. Unknown ids, and any exception such as a
        /// null payment, give CREDITO_A_VISTA.
        /// </summary>
        public static Data.Enum.TiposPagamentoTEF CarregaTipoPagamentoTEF(Payments payment)
        {
            var tipoPagamentoTEF = Data.Enum.TiposPagamentoTEF.CREDITO_A_VISTA;
            try
            {
                switch ((Data.Enum.FormaDePagamentoPAA)payment.Id)
                {
                    case Data.Enum.FormaDePagamentoPAA.Credito:
                        tipoPagamentoTEF = Data.Enum.TiposPagamentoTEF.CREDITO_PARCELADO;
                        break;
                    case Data.Enum.FormaDePagamentoPAA.Debito:
                        tipoPagamentoTEF = Data.Enum.TiposPagamentoTEF.Debito;
                        break;
                    case Data.Enum.FormaDePagamentoPAA.FROTISTA:
                        tipoPagamentoTEF = Data.Enum.TiposPagamentoTEF.CREDITO_A_VISTA;
                        break;
                }

                return tipoPagamentoTEF;
            }
            catch (Exception)
            {
                return tipoPagamentoTEF;
            }
        }

        /// <summary>
        /// For every fuelling on the card whose numeric situation is not 2, looks for a sale item
        /// linked to the same automation fuelling in a sale with numeric situation 1. When that
        /// sale is Valida, the fuelling is marked Vendido with that sale's id. All changes go in
        /// one batch; empty card numbers, unmatched fuellings and errors are only logged.
        /// </summary>
        public static void VerificarAtualizacaoAbastecimentosPendenteAntigos(string numeroCartao)
        {
            try
            {
                if (numeroCartao.IsNullOrEmpty())
                {
                    Util.GerarLog(TiposLog.Debug, "Não foi possível iniciar validação dos abastecimentos antigos, pois não possui um número de cartão válido");
                    return;
                }

                Util.GerarLog(TiposLog.Debug, "Iniciando validação dos abastecimentos pendentes antigos do cartão " + numeroCartao);

                var abastecimentosPendentes = Sistema.Sessao.QueryOver<AbastecimentoPendente>()
                    .Where(x => x.NumeroCartaoClientePAA == numeroCartao && x.SituacaoNumerica != 2).List();

                if (abastecimentosPendentes != null && abastecimentosPendentes.Count > 0)
                {
                    Util.GerarLog(TiposLog.Debug, $"{numeroCartao} - Possui {abastecimentosPendentes.Count} abastecimento(s) antigo(s)");

                    var comandos = new List<ComandoBD>();
                    foreach (var abastecimento in abastecimentosPendentes)
                    {
                        var identificacaoAbastecimento = $"{numeroCartao} - abastecimento_pendente_id: {abastecimento.Id}";

                        Util.GerarLog(TiposLog.Debug, $"{identificacaoAbastecimento} => Informação atual do banco de dados | situacao: {abastecimento.SituacaoNumerica} ({abastecimento.Situacao}) venda_id: {abastecimento.IdVenda}");
                        Util.GerarLog(TiposLog.Debug, $"{identificacaoAbastecimento} => Alterando situacao para 2 (Vendido)");

                        if (abastecimento.AbastecimentoAutomacao != null)
                        {
                            Util.GerarLog(TiposLog.Debug, $"{identificacaoAbastecimento} => Realizando busca pelo venda_id através do abastecimento_automacao_id: {abastecimento.AbastecimentoAutomacao.Id}");
                            // The join limits sales to numeric situation 1 and takes any one
                            // matching item.
                            var itemVenda = Sistema.Sessao.QueryOver<ItemVenda>()
                                    .Where(x => x.AbastecimentoAutomacao.Id == abastecimento.AbastecimentoAutomacao.Id)
                                                .JoinQueryOver(x => x.Venda).Where(x => x.SituacaoNumerica == 1).Take(1).SingleOrDefault();

                            if (itemVenda != null && itemVenda.Venda != null)
                            {
                                if (itemVenda.Venda.Situacao == SituacoesVenda.Valida)
                                {
                                    abastecimento.Situacao = SituacoesAbastecimentoPendente.Vendido;
                                    abastecimento.IdVenda = itemVenda.Venda.Id;

                                    Util.GerarLog(TiposLog.Debug, $"{identificacaoAbastecimento} => Alterada venda_id do abastecimento pendente para " +
                                                            $"{itemVenda.Venda.Id} que esta no item_venda {itemVenda.Id} que possui " +
                                                            $"abastecimento_automacao_id: {abastecimento.AbastecimentoAutomacao.Id} " +
                                                            $"e situação da venda: {itemVenda.Venda.Situacao.GetDescription()}");

                                    comandos.Add(new ComandoBD(abastecimento, TipoComandoBD.Atualizar));

                                    Util.GerarLog(TiposLog.Debug, $"{identificacaoAbastecimento} => Enviado para processamento final");
                                }
                                else
                                {
                                    Util.GerarLog(TiposLog.Debug, $"{identificacaoAbastecimento} => Situação da venda '{itemVenda.Venda.Situacao.GetDescription()}' não permite processamento");
                                }
                            }
                            else
                            {
                                Util.GerarLog(TiposLog.Debug, $"{identificacaoAbastecimento} => Não foi encontrado item_venda através do abastecimento_automacao_id: {abastecimento.AbastecimentoAutomacao.Id}");
                            }
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.Debug, $"{identificacaoAbastecimento} => Não foi possível alterar venda_id por não possuir abastecimento_automacao_id vinculado para realizar busca através do item_venda");
                        }
                    }

                    if (comandos.Count > 0)
                    {
                        DAO.ExecutarComandosTransacionados(comandos);
                        Util.GerarLog(TiposLog.Debug, $"{numeroCartao} - Processamento final executado. {comandos.Count} abastecimento(s) pendente(s) alterado(s)");
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.Debug, $"{numeroCartao} - Não possui abastecimentos antigos");
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Debug, "Erro ao realizar validação dos abastecimentos pendentes antigos do cartão " + numeroCartao + ". " + ex.Message);
            }
        }

        /// <summary>
        /// Marks each pre-bill item's fuelling Vendido with this sale's id, reading the row fresh
        /// from the database so the decision uses the stored state, not the pre-bill's copy. A
        /// fuelling already Vendido with a non-zero sale id is left alone, even when that id
        /// belongs to another sale; a Vendido fuelling with sale id 0 gets this sale's id.
        /// </summary>
        public static void VerificarAtualizacaoAbastecimentosPendenteVendaAtual(Data.PreConta preConta, Data.Venda venda)
        {
            try
            {
                // Names the first null argument for the log; with both present the string is empty
                // and processing continues.
                string tipoNuloVerificado = preConta == null ? "preConta" : venda == null ? "venda" : string.Empty;
                if (!tipoNuloVerificado.IsNullOrEmpty())
                {
                    Util.GerarLog(TiposLog.Debug, $"Não foi possível iniciar validação dos abastecimentos da venda atual, pois o objeto da {tipoNuloVerificado} esta nulo");
                    return;
                }

                Util.GerarLog(TiposLog.Debug, $"Iniciando validação dos abastecimentos pendentes da venda atual. VendaId: {venda.Id} PreContaId: {preConta.Id}");

                var comandos = new List<ComandoBD>();

                foreach (var item in preConta.Itens)
                {
                    if (item.AbastecimentoPendente == null)
                    {
                        Util.GerarLog(TiposLog.Debug, $"O item {item.Id} da pré conta {preConta.Id} não possui abastecimento pendente para validação");
                        continue;
                    }

                    Util.GerarLog(TiposLog.Debug, $"Abastecimento pendente da venda atual {item.AbastecimentoPendente.Id} - situação: {item.AbastecimentoPendente.Situacao} - vendaId: {item.AbastecimentoPendente.IdVenda}");

                    var abastecimento = DAO.RecuperarUnico<AbastecimentoPendente>(item.AbastecimentoPendente.Id);

                    if (abastecimento == null)
                    {
                        Util.GerarLog(TiposLog.Debug, $"O abastecimento pendente {item.AbastecimentoPendente.Id} vinculado ao item {item.Id} da pré conta {preConta.Id} não retornou resultado da pesquisa no banco de dados");
                        continue;
                    }

                    Util.GerarLog(TiposLog.Debug, $"Abastecimento pendente no banco de dados {abastecimento.Id} - situação: {abastecimento.Situacao} - vendaId: {abastecimento.IdVenda}");

                    if (abastecimento.Situacao != SituacoesAbastecimentoPendente.Vendido || abastecimento.IdVenda == 0)
                    {
                        abastecimento.IdVenda = venda.Id;
                        abastecimento.Situacao = SituacoesAbastecimentoPendente.Vendido;
                        comandos.Add(new ComandoBD(abastecimento, TipoComandoBD.Atualizar));
                        Util.GerarLog(TiposLog.Debug, $"Abastecimento pendente no banco de dados {abastecimento.Id} - houve alterações, atualizado o id da venda ({venda.Id}) e situação para vendido");
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Debug, $"Abastecimento pendente no banco de dados {abastecimento.Id} - não houve alterações, pois já esta como vendido e possui id da venda");
                    }
                }

                if (comandos.Count > 0)
                    DAO.ExecutarComandosTransacionados(comandos);

            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Debug, $"Erro ao realizar validação dos abastecimentos da venda atual. {ex.Message}");
            }
        }

        /// <summary>
        /// Uses the NUMERO_INSTANCIA_VENDA profile as a zero-based index into the active PDVs, in
        /// the order the list returns them: active ids 3, 5, 9 with profile '1' give 5. A
        /// non-numeric profile throws FormatException, and an index past the end throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static int RetornaNumeroPdv()
        {
            var listaAtiva = DAO.RecuperarLista<Data.PDV>().Where(x => x.Ativo == true).ToList(); 
            var numeroInstancia = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NUMERO_INSTANCIA_VENDA);

            return listaAtiva[int.Parse(numeroInstancia)].Id;
        }

        /// <summary>
        /// Offers two gate buttons, both with option id 1 and the label 'cancela {0}'. Their values
        /// are '01' and '11', from interpolating the index followed by the literal 1.
        /// </summary>
        public static void AberturaCancelas()
        {
            var questionItems = new List<ItemListaOpcoes>();
            
            foreach (var item in Enumerable.Range(0, 2))
            {
                questionItems.Add(new ItemListaOpcoes(1, "cancela {0}", $"{item}{1}"));
            }

            var opcaoSelecionada = CacheDados.ComunicacaoUsuario.ApresentarListaBotoes("Selecione a cancela", questionItems, true, false,
                "Selecione a cancelas que deseja realizar a abertura.");
        } 

        /// <summary>
        /// Delegates to Sistema.VerificaTurnoAberto and drops its message, returning only whether a
        /// shift is open for that PDV.
        /// </summary>
        public static bool VerificaTurnoAberto(int numeroPdv)
        {
            var mensagemErro = string.Empty;
            return Sistema.VerificaTurnoAberto(numeroPdv, out mensagemErro);
        }
    }
}
