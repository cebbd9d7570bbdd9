/*
 * Runs two card-terminal flows for the checkout. The first is bank-agent bill payment and
 * reversal. It starts a CliSiTef transaction set, turns each paid document into a cash Receita
 * with a PagamentoConta and finalises it through PDV. It then saves all results in one
 * transactional batch and prints the receipts, or undoes the payments when any step fails. The
 * second sends Seicon card sales, cancellations and queries over a TCP socket as length-prefixed
 * text, parses the reply and prints Seicon receipts for the current operation. Shared state lives
 * in PDV.ConjuntoTransacoesCliSiTef and PDV.ReceitaAtual, which the bank-agent flow sets and
 * clears as it goes.
 */
using Melnorel.RenlaZa.MID;
using Melnorel.RenlaZa.TEFDedicado;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Melnorel.RenlaZa.UI.Resources;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        #region Public

        /// <summary>
        /// Realiza Transação Correspondente Bancário
        /// </summary>
        public static void RealizarTransacaoCorrespondenteBancario()
        {
            bool transacaoAprovada = false;
            RetornoComunicacaoUsuario retorno;

            // The Receita type with the bank-agent subtype is fetched before anything else, so no
            // terminal transaction is started when it is not registered.
            TipoReceita tipoReceitaCorrespondente = Caixa.RecuperarTipoReceitaCorrespondente(SubtipoReceita.CorrespondenteBancario);

            if (tipoReceitaCorrespondente == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum tipo de receita com subtipo 'Correspondente Bancário' cadastrado.\r\n\r\nRevise o cadastro de Tipo de Receita no PFWin.", TiposMensagem.Atencao, "Correspondente Bancário");
                return;
            }

            Data.Funcionario funcionario = null;
            // The employee chosen here is stamped on every Receita created below; cancelling the
            // prompt ends the flow before any transaction is opened.
            retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");

            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A identificação do funcionário é obrigatória.", TiposMensagem.Aviso, "Correspondente Bancário");
                return;
            }
            funcionario = retorno.Conteudo as Data.Funcionario;

            DateTime dataLancamento = DateTime.Now;
            // The operation id joins the two-digit second and the four-digit millisecond of the
            // current time. For example, at second 7 and millisecond 45 this gives "07" + "0045" =
            // "070045", which becomes 70045. Its range is 0 to 590999.
            Int32 identificadorOperacao = Util.ToInt32(dataLancamento.Second.ToString("00") + dataLancamento.Millisecond.ToString("0000"));
            // From here on, every path reaches the line that sets PDV.ConjuntoTransacoesCliSiTef
            // back to null at the end of the method.
            PDV.ConjuntoTransacoesCliSiTef = IniciarConjuntoTransacoesSiTef(identificadorOperacao, dataLancamento);

            // The approval result is not what decides the outcome. The branches below look only at
            // whether any transaction was recorded and at the operation type of the last one.
            transacaoAprovada = RealizarTransacaoSiTef(PDV.ConjuntoTransacoesCliSiTef, 0, FuncoesTEF.CorrespondenteBancario, null);

            bool salvarImpressaoComprovanteCorrespondente = false;
            if (PDV.ConjuntoTransacoesCliSiTef.Transacoes.Count > 0)
            {
                TransacaoCliSiTef ultimaTransacao = PDV.ConjuntoTransacoesCliSiTef.Transacoes.Last();
                // A payment may cover several documents in one terminal transaction. Each document
                // gets its own Receita and PagamentoConta and is finalised one at a time.
                if (ultimaTransacao.TipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.Pagamento)
                {
                    double valorTransacao = 0;
                    // The counter starts at 1 so that only the first document of the set carries
                    // the change amount.
                    int contadorTransacao = 1;
                    IList<PagamentoConta> listaPagamentoContaAdicionado = new List<PagamentoConta>();
                    // This flag starts true and turns false at the first document whose payment,
                    // change check or finalisation fails. It then decides between committing and
                    // undoing the whole set.
                    bool pagamentoTransacaoContaRealizado = true;

                    foreach (TransacaoClisitefCorrespondenteBancario transacaoCorrespondente in ultimaTransacao.TransacoesCorrespondenteBancario)
                    {
                        // Prepara uma receita de pagamento de conta
                        Receita receitaAtual = new Receita()
                        {
                            Caixa = Sistema.UltimoCaixa,
                            EmAndamento = true,
                            TipoReceita = tipoReceitaCorrespondente,
                            Funcionario = funcionario,
                        };
                        // The payment and finalisation calls below work through PDV.ReceitaAtual,
                        // whose Pagamentos list is read back right after the payment. It must
                        // therefore point at this document's Receita first.
                        PDV.ReceitaAtual = receitaAtual;

                        // Prepara um PagamentoConta
                        PagamentoConta pagamentoConta = new PagamentoConta()
                        {
                            Situacao = SituacaoPagamentoConta.EmAndamento,
                            Receita = PDV.ReceitaAtual,
                            TipoOperacao = TipoOperacaoCorrespondenteBancario.Pagamento,
                            TipoDocumento = transacaoCorrespondente.TipoDocumentoCorrespondenteBancario,
                            CodigoBarra = transacaoCorrespondente.CodigoBarrasPagoCorrespondenteBancario.Substring(2), // Obrigatoriamente devem ser removidos os 2 caracteres iniciais.
                            DataContabilPagamento = ultimaTransacao.DataContabilPagamentoCorrespondenteBancario,
                            DataVencimento = transacaoCorrespondente.DataVencimentoDocumentoCorrespondenteBancario,
                            NSUCorrespondenteBancario = transacaoCorrespondente.NSUCorrespondenteBancario,
                            NSUTransacao = transacaoCorrespondente.NSUTransacaoCorrespondenteBancario,
                            NumeroDocumentoParaEstorno = transacaoCorrespondente.NumeroDocumentoParaEstornoCorrespondenteBancario,
                            ValorAcrescimo = transacaoCorrespondente.ValorAcrescimoCorrespondenteBancario,
                            ValorDesconto = transacaoCorrespondente.ValorDescontoCorrespondenteBancario,
                            ValorOriginal = transacaoCorrespondente.ValorOriginalCorrespondenteBancario,
                            ValorPago = transacaoCorrespondente.ValorPagoCorrespondenteBancario
                        };

                        // The PagamentoConta objects are kept in a separate list because
                        // PDV.ReceitaAtual is replaced on every pass. The final batch update needs
                        // all of them.
                        listaPagamentoContaAdicionado.Add(pagamentoConta);
                        PDV.ReceitaAtual.PagamentosConta = new List<PagamentoConta>();
                        PDV.ReceitaAtual.PagamentosConta.Add(pagamentoConta);

                        // The Receita value is the amount paid for this document alone. The cash
                        // payment below may be larger on the first document because it includes
                        // the change.
                        PDV.ReceitaAtual.Valor = transacaoCorrespondente.ValorPagoCorrespondenteBancario;
                        PDV.ReceitaAtual.Observacao = string.Format("{0}, Nsu: {1}", transacaoCorrespondente.TipoDocumentoCorrespondenteBancario.GetDescription(), transacaoCorrespondente.NSUCorrespondenteBancario);

                        valorTransacao = transacaoCorrespondente.ValorPagoCorrespondenteBancario;
                        // For example, with 100.00 paid and 5.50 change, the first document's cash
                        // payment is Math.Round(100.00 + 5.50, 2) = 105.50. Later documents pay
                        // exactly their own value.
                        if (contadorTransacao == 1) // Se for 1 significa que é a primeira transação do conjunto de transações.
                            valorTransacao = Math.Round(valorTransacao + ultimaTransacao.ValorTrocoCorrespondenteBancario, 2);

                        // The payment is taken in the default cash payment method. The final true
                        // argument is passed straight to PDV.RealizarPagamento.
                        if (PDV.RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro), null, valorTransacao, true))
                        {
                            // O último é sempre o pagamento realizado
                            var pagamento = PDV.ReceitaAtual.Pagamentos.Last();
                            bool gerarTroco, solicitarValorTroco;

                            // If change is not allowed for this payment, the Receita is not
                            // finalised and the set is treated as failed.
                            if (FormaPagamento.VerificarPermissaoTrocoVenda(pagamento.FormaPagamento.Classe, 0, PDV.ReceitaAtual.Pagamentos.ToList(), PDV.ReceitaAtual.Valor, PDV.ReceitaAtual.Id, out gerarTroco, out solicitarValorTroco))
                            {
                                bool retornoFinalizacao = false;
                                if (!PDV.FinalizarOperacao(ref retornoFinalizacao, ref retornoFinalizacao, ref retornoFinalizacao))
                                {
                                    pagamentoTransacaoContaRealizado = false;
                                }
                            }
                            else
                            {
                                pagamentoTransacaoContaRealizado = false;
                            }
                        }
                        else
                        {
                            pagamentoTransacaoContaRealizado = false;
                        }
                        // Desfaço o pagamento atual e interrompo o conjunto.
                        if (!pagamentoTransacaoContaRealizado)
                        {
                            DesfazerPagamentoCorrespondenteBancario(pagamentoConta, TipoOperacaoCorrespondenteBancario.Pagamento);
                            break;
                        }
                        contadorTransacao++;
                    }

                    // All status changes go in one batch, so that the pendency and every
                    // PagamentoConta are marked concluded together or not at all.
                    List<ComandoBD> comandos = new List<ComandoBD>();
                    if (pagamentoTransacaoContaRealizado)
                    {
                        // Marking the pendency's bank-agent operation as concluded is saved in the
                        // same batch as the PagamentoConta updates.
                        PDV.ConjuntoTransacoesCliSiTef.Pendencia.OperacaoCorrespondenteBancarioConcluida = true;
                        comandos.Add(new ComandoBD(PDV.ConjuntoTransacoesCliSiTef.Pendencia, TipoComandoBD.Update));

                        foreach (PagamentoConta pagamentoConta in listaPagamentoContaAdicionado)
                        {
                            pagamentoConta.Situacao = SituacaoPagamentoConta.Concluido;
                            comandos.Add(new ComandoBD(pagamentoConta, TipoComandoBD.Update));
                        }

                        DAO.ExecutarComandosTransacionados(comandos);
                        // The print result decides whether the payments stand. A false return
                        // sends every document of the set through the undo pass below.
                        salvarImpressaoComprovanteCorrespondente = TratarImpressaoComprovantesCliSiTef(PDV.ConjuntoTransacoesCliSiTef, true);
                    }
                    else
                    {
                        // The terminal transaction set is closed with false because at least one
                        // document could not be finalised.
                        FinalizarConjuntoTransacoesSiTef(PDV.ConjuntoTransacoesCliSiTef, false);
                    }

                    // This flag is still false when payment failed, and also when payment
                    // succeeded but printing failed. In both cases every document is undone.
                    if (!salvarImpressaoComprovanteCorrespondente)
                    {
                        // Desfaço os pagamentos desta transação que falharam em efetuar o pagamento no Pfwin.
                        foreach (TransacaoClisitefCorrespondenteBancario transacaoCorrespondente in ultimaTransacao.TransacoesCorrespondenteBancario)
                        {
                            // Each document is found again in the database by its transaction NSU,
                            // its bank-agent NSU and the amount paid. When nothing matches, the
                            // undo call returns at once on null.
                            PagamentoConta pagamentoConta = ObterPagamentoConta(transacaoCorrespondente.NSUTransacaoCorrespondenteBancario, transacaoCorrespondente.NSUCorrespondenteBancario, transacaoCorrespondente.ValorPagoCorrespondenteBancario);
                            DesfazerPagamentoCorrespondenteBancario(pagamentoConta, TipoOperacaoCorrespondenteBancario.Pagamento);
                        }
                    }
                }
                if (ultimaTransacao.TipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.Estorno)
                {
                    // A reversal is read from the last document of the last transaction. Its
                    // original NSUs and original value point at the payment being reversed.
                    TransacaoClisitefCorrespondenteBancario transacaoCorrespondente = ultimaTransacao.TransacoesCorrespondenteBancario.Last();

                    PagamentoConta pagamentoContaEstorno = ObterPagamentoConta(transacaoCorrespondente.NSUTransacaoCorrespondenteBancarioOriginal, transacaoCorrespondente.NSUCorrespondenteBancarioOriginal, transacaoCorrespondente.ValorOriginalCorrespondenteBancario);
                    // A reversal is refused only when the original payment exists and belongs to a
                    // different Caixa than the current one. When no original is found, the
                    // reversal goes ahead.
                    if (pagamentoContaEstorno != null && pagamentoContaEstorno.Receita != null && pagamentoContaEstorno.Receita.Caixa.Id != Sistema.UltimoCaixa.Id)
                    {
                        // Não será possível realizar o estorno de um pagamento realizado em outro turno.
                        FinalizarConjuntoTransacoesSiTef(PDV.ConjuntoTransacoesCliSiTef, false);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Estorno não permitido.\r\n\r\nMotivo: Pagamento de conta realizado em turno anterior.");
                    }
                    else
                    {
                        List<ComandoBD> comandos = new List<ComandoBD>();
                        PDV.ConjuntoTransacoesCliSiTef.Pendencia.OperacaoCorrespondenteBancarioConcluida = true;
                        if (pagamentoContaEstorno != null)
                            pagamentoContaEstorno.Situacao = SituacaoPagamentoConta.EmEstornoConcluido;
                        comandos.Add(new ComandoBD(PDV.ConjuntoTransacoesCliSiTef.Pendencia, TipoComandoBD.Update));
                        if (pagamentoContaEstorno != null)
                            comandos.Add(new ComandoBD(pagamentoContaEstorno, TipoComandoBD.Update));
                        DAO.ExecutarComandosTransacionados(comandos);
                        salvarImpressaoComprovanteCorrespondente = TratarImpressaoComprovantesCliSiTef(PDV.ConjuntoTransacoesCliSiTef, true);
                    }

                    // The reversal is applied locally only after the receipts printed. Otherwise
                    // the pendency stays concluded and the original keeps the EmEstornoConcluido
                    // state.
                    if (salvarImpressaoComprovanteCorrespondente)
                    {
                        if (pagamentoContaEstorno == null)
                        {
                            // Se o estorno ocorreu em outro turno do Pfwin, como não existirá a PagamentoConta de estorno, será criado apenas um objeto em memória.
                            pagamentoContaEstorno = new PagamentoConta
                            {
                                TipoOperacao = TipoOperacaoCorrespondenteBancario.Estorno,
                                NSUCorrespondenteBancario = transacaoCorrespondente.NSUCorrespondenteBancario,
                                NSUTransacao = transacaoCorrespondente.NSUTransacaoCorrespondenteBancario,
                                ValorOriginal = transacaoCorrespondente.ValorOriginalCorrespondenteBancario,
                            };
                        }

                        pagamentoContaEstorno.Situacao = SituacaoPagamentoConta.Estornada;
                        pagamentoContaEstorno.DataEstorno = DateTime.Today;
                        pagamentoContaEstorno.NSUTransacaoOriginal = transacaoCorrespondente.NSUTransacaoCorrespondenteBancarioOriginal;
                        pagamentoContaEstorno.NSUCorrespondenteBancarioOriginal = transacaoCorrespondente.NSUCorrespondenteBancarioOriginal;
                        // For an original that was found, the undo call saves it as Estornado and
                        // undoes its Receita through PDV.
                        DesfazerPagamentoCorrespondenteBancario(pagamentoContaEstorno, TipoOperacaoCorrespondenteBancario.Estorno);
                    }
                }
            }
            // The transaction set is cleared so that later checkout operations do not see a
            // finished bank-agent flow.
            PDV.ConjuntoTransacoesCliSiTef = null;
        }

        /// <summary>
        /// Desfaz um pagamento de conta do correspondente bancário, salvando sua situação e desfazendo a receita associada
        /// </summary>
        public static void DesfazerPagamentoCorrespondenteBancario(PagamentoConta pagamentoConta, TipoOperacaoCorrespondenteBancario tipoOperacaoCorrespondenteBancario)
        {
            // A null input does nothing. This lets callers pass the result of a lookup that may
            // find no record.
            if (pagamentoConta == null)
                return;

            // Payments that failed become PendeteNoPfWin, while reversals become Estornado. No
            // other state is ever written here.
            SituacaoPagamentoConta situacaoPagamentoConta = SituacaoPagamentoConta.PendeteNoPfWin;
            if (tipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.Estorno)
                situacaoPagamentoConta = SituacaoPagamentoConta.Estornada;

            pagamentoConta.Situacao = situacaoPagamentoConta;
            // The payment's Receita becomes the current one and is then detached, so the saved
            // record no longer points at the Receita that PDV.DesfazerOperacaoReceita undoes next.
            PDV.ReceitaAtual = pagamentoConta.Receita;
            pagamentoConta.Receita = null;

            DAO.Salvar(pagamentoConta);
            // A PagamentoConta without a Receita, such as the in-memory reversal record, is saved
            // without any revenue undo.
            if (PDV.ReceitaAtual != null)
                PDV.DesfazerOperacaoReceita();
        }

        /// <summary>
        /// Obtém um pagamento de uma conta qualquer
        /// </summary>
        private static PagamentoConta ObterPagamentoConta(string nsuTransacao, string nsuCorrespondenteBancario, double valorPagamento)
        {
            // The query matches all three values exactly, with ValorPago compared as a double. It
            // is sorted by ascending Id and limited to one row, so the oldest match is returned,
            // or null when none matches.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<PagamentoConta>()
                .Add(Restrictions.Eq("NSUTransacao", nsuTransacao))
                .Add(Restrictions.Eq("NSUCorrespondenteBancario", nsuCorrespondenteBancario))
                .Add(Restrictions.Eq("ValorPago", valorPagamento))
                .AddOrder(new Order("Id", true))
                .SetMaxResults(1);
            return criteria.UniqueResult<PagamentoConta>();
        }

        /// <summary>
        /// Obtém os pagamentos de conta na situação informada
        /// </summary>
        private static IList<PagamentoConta> ObterListaPagamentoConta(SituacaoPagamentoConta situacaoPagamentoConta)
        {
            // The enum is compared through its numeric column cast to short. Each CreateAlias is
            // an inner join, so payments without a Receita or without Receita payments are left
            // out.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<PagamentoConta>()
                .Add(Restrictions.Eq("SituacaoNumerica", (short)situacaoPagamentoConta))
                .CreateAlias("Receita", "Receita")
                .CreateAlias("Receita.Pagamentos", "Receita.Pagamentos")
                .CreateAlias("Receita.Pagamentos.FormaPagamento", "Receita.Pagamentos.FormaPagamento")
                .AddOrder(new Order("Id", true));
            return criteria.List<PagamentoConta>();
        }
        #endregion

        #region CliSiTeF

        /// <summary>
        /// Removing the handler before adding it keeps it subscribed once, however many times this
        /// is called.
        /// </summary>
        private static void adicionarEventHandlerImpressaoComprovante()
        {
            CliSiTef.EventoImprimirComprovante -= CliSiTef_EventoImprimirComprovante;
            CliSiTef.EventoImprimirComprovante += CliSiTef_EventoImprimirComprovante;
        }

        public static bool CliSiTef_EventoImprimirComprovante(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSitef)
        {
            bool impressoraNaoCachorra = true;

            // With no transactions, or nothing left to print, the method returns true without
            // showing any message.
            if (!conjuntoTransacoesCliSitef.Transacoes.IsNullOrEmpty())
            {
                // Só mostra mensagem informando da impressão caso tenha algum comprovante para ser impresso
                if (VerificarExistenciaComprovanteAImprimir_SiTef(conjuntoTransacoesCliSitef))
                {
                    CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Imprimindo cupom...", TiposMensagemTela.Push, false);
                    // The result of the print call is returned to the event raiser as the success
                    // of printing.
                    impressoraNaoCachorra = imprimirComprovantesCliSiTef(conjuntoTransacoesCliSitef, true);
                    if (impressoraNaoCachorra)
                        conjuntoTransacoesCliSitef.Transacoes.Last().ComprovanteVia1 = string.Empty;
                    CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                }
            }

            return impressoraNaoCachorra;
        }

        /// <summary>
        /// Valida o código de barras de um documento informado.
        /// </summary>
        /// <param name="codigoBarras">Código de barras</param>
        public static ResultadoMetodo ValidarCodigoBarras(string codigoBarras)
        {
            // This only delegates to CliSiTef and returns its ResultadoMetodo unchanged.
            return CliSiTef.ValidarCodigoBarras(codigoBarras);
        }

        #endregion

        #region SEICON

        /// <summary>
        /// Verifica se a Seicon está funcionando
        /// </summary>
        /// <returns>Se a Seicon está funcionando</returns>
        public static bool InicializarTEFSeicon()
        {
            // The connection is opened only to test it and is closed at once. ConectarSeicon may
            // already have shown its own configuration message before this warning.
            TcpClient conexaoSeicon = ConectarSeicon();
            bool result = conexaoSeicon.Connected;
            if (!result) CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível conectar-se ao serviço da Seicon.\r\nO pagamento com cartão Seicon pode não funcionar.", TiposMensagem.Atencao);
            conexaoSeicon.Close();
            return result;
        }
        /// <summary>
        /// Realiza uma transação da Seicon
        /// </summary>
        public static TransacaoSeicon RealizarTransacaoSeicon(TiposTransacaoSeicon tipoTransacao, double valorPagamento, int identificadorOperacao, Data.Funcionario funcionarioOperacao)
        {
            // These values live outside the loop so that a second pass, made after a password
            // request, reuses the card number, instalments and authorisation from the first.
            string numeroCartao = null, senha = null, autorizacaoVendaACancelar = null;
            int parcelas = 1;
            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Seicon", "Informe o número do cartão", false, 0, null, null, 13, 16, false, false, null, true);

            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                return null;

            numeroCartao = retorno.Conteudo.ToString();

            // This is the maximum number of instalments read from the profile. The instalment
            // prompt appears only when it is above 1; otherwise one instalment is sent.
            int validadeMaximaSeicon = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SEICON_TEFNET_VALIDADE_MAXIMA_PARCELAS));
            TransacaoSeicon transacaoSeicon = null;

            bool tentarOperacaoNovamente = false, operacaoTentativaRepetida = false;

            do
            {
                // The first pass runs with operacaoTentativaRepetida false. A second pass only
                // happens after the reply asks for the password, and on that pass no further
                // prompts are shown, so there are never more than two requests.
                operacaoTentativaRepetida = tentarOperacaoNovamente;
                tentarOperacaoNovamente = false;

                // A new transaction object is built on each pass from the saved local values, so
                // no reply fields from the first pass carry over into the second request.
                transacaoSeicon = new TransacaoSeicon();

                transacaoSeicon.TipoTransacaoSeicon = tipoTransacao;
                transacaoSeicon.Caixa = Sistema.UltimoCaixa;
                transacaoSeicon.Loja = Sistema.Empresa;
                transacaoSeicon.IdentificadorOperacao = identificadorOperacao;
                transacaoSeicon.Operador = funcionarioOperacao;
                transacaoSeicon.Observacao = string.Empty;
                transacaoSeicon.Valor = valorPagamento;
                transacaoSeicon.NumeroCartao = numeroCartao;
                transacaoSeicon.Senha = senha ?? string.Empty;
                transacaoSeicon.Parcelas = parcelas;
                transacaoSeicon.AutorizacaoVendaACancelar = autorizacaoVendaACancelar ?? string.Empty;

                if (tipoTransacao == TiposTransacaoSeicon.Venda && !operacaoTentativaRepetida)
                {
                    if (validadeMaximaSeicon > 1)
                    {
                        retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Seicon", "Informe o número de parcelas", false, 0, 1, validadeMaximaSeicon, null, null, false, false, 1, false);

                        if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                        {
                            // Cancelling any prompt returns null, which tells the caller that
                            // nothing was sent or that the user gave up.
                            transacaoSeicon = null;
                            break;
                        }

                        parcelas = Util.ToInt32(retorno.Conteudo.ToString());
                        transacaoSeicon.Parcelas = parcelas;
                    }
                }

                if (tipoTransacao == TiposTransacaoSeicon.Cancelamento && !operacaoTentativaRepetida)
                {
                    retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Seicon", "Informe o código de autorização da venda a ser cancelada", false, 0, null, null, 1, 10, false, false, null, true);

                    if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                    {
                        transacaoSeicon = null;
                        break;
                    }

                    autorizacaoVendaACancelar = retorno.Conteudo.ToString();
                    transacaoSeicon.AutorizacaoVendaACancelar = autorizacaoVendaACancelar;
                }

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Aguardando resposta do gerenciador Seicon");
                // The returned object is the same one that was sent, now holding either the error
                // flags or the parsed reply.
                transacaoSeicon = enviarRequisicaoSeicon(transacaoSeicon);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                if (transacaoSeicon != null)
                {
                    // The checks run in order: connection, request, then reply validation. Only a
                    // reply that passes all three can trigger the password request.
                    if (transacaoSeicon.ErroConexao)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível conectar-se ao serviço do cartão Seicon.\r\nA operação não poderá ser concluída.", TiposMensagem.Erro);
                    else if (transacaoSeicon.ErroRequisicao)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve um erro na comunicação com o serviço do cartão Seicon." + (tipoTransacao == TiposTransacaoSeicon.Consulta ? string.Empty : "\r\nPor favor, verifique se a operação foi concluída no aplicativo da Seicon."), TiposMensagem.Erro);
                    else if (!transacaoSeicon.NumeroConsultaValidado)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve um problema na validação da resposta do serviço do cartão Seicon." + (tipoTransacao == TiposTransacaoSeicon.Consulta ? string.Empty : "\r\nPor favor, verifique se a operação foi concluída no aplicativo da Seicon."), TiposMensagem.Erro);
                    else
                    {
                        if (transacaoSeicon.SolicitarSenha && !operacaoTentativaRepetida)
                        {
                            retorno = CacheDados.ComunicacaoUsuario.SolicitarDigitacaoSenha("Seicon", "Informe a senha do cartão", false, 10);

                            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                            {
                                transacaoSeicon = null;
                                break;
                            }

                            senha = retorno.Conteudo.ToString();
                            transacaoSeicon.Senha = senha;
                            // Storing the password and setting the retry flag makes the loop
                            // resend the same request, now with the password.
                            tentarOperacaoNovamente = true;
                        }
                    }
                }

            } while (tentarOperacaoNovamente);

            // A non-null transaction that was not approved shows the status text as the reason
            // when there is one. The object is still returned, so the caller can read its flags.
            if (transacaoSeicon != null && !transacaoSeicon.TransacaoAprovada)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Transação não autorizada." + (transacaoSeicon.Status.IsNullOrTrimEmpty() ? string.Empty : "\r\n\r\nMotivo: " + transacaoSeicon.Status), TiposMensagem.Erro);

            return transacaoSeicon;
        }

        private static TransacaoSeicon enviarRequisicaoSeicon(TransacaoSeicon transacaoSeicon)
        {
            // The flags are reset first, so a second pass does not inherit errors from the first.
            transacaoSeicon.ErroConexao = false;
            transacaoSeicon.ErroRequisicao = false;
            transacaoSeicon.NumeroConsultaValidado = false;

            TcpClient conexaoSeicon = ConectarSeicon();

            // An unconnected client comes back from ConectarSeicon when configuration is missing
            // or the connection failed. In that case only ErroConexao is set.
            if (!conexaoSeicon.Connected)
            {
                transacaoSeicon.ErroConexao = true;
                conexaoSeicon.Close();
                return transacaoSeicon;
            }

            string respostaXml = string.Empty;

            try
            {
                using (NetworkStream dados = conexaoSeicon.GetStream())
                {
                    string request = transacaoSeicon.ToString();
                    // The request is prefixed with its length as four digits. For example, an
                    // 87-character request is sent as "0087" followed by the text. Code page 1252
                    // uses one byte per character, so the character count equals the byte count.
                    request = request.Length.ToString("0000") + request;
                    byte[] requestByteArray = Encoding.GetEncoding(1252).GetBytes(request);

                    dados.Write(requestByteArray, 0, requestByteArray.Length);
                    dados.Flush();

                    byte[] tamanhoArray = new byte[4];
                    // The reply starts with a four-digit length in the same form. Convert.ToInt32
                    // throws on non-numeric bytes, and the catch below then flags ErroRequisicao.
                    int totalLidoTamanho = 0;
                    while (totalLidoTamanho < 4)
                    {
                        int lidoTamanho = dados.Read(tamanhoArray, totalLidoTamanho, 4 - totalLidoTamanho);
                        if (lidoTamanho <= 0)
                            break;
                        totalLidoTamanho += lidoTamanho;
                    }
                    Int32 tamanho = Convert.ToInt32(Encoding.Default.GetString(tamanhoArray));
                    byte[] arrayRespostas = new byte[tamanho];

                    int totalLido = 0;
                    // Reads repeat until the announced length arrives or the stream ends. On an
                    // early end the rest of the buffer stays zero-filled and is still parsed.
                    while (totalLido < tamanho)
                    {
                        int lido = dados.Read(arrayRespostas, totalLido, tamanho - totalLido);
                        if (lido <= 0)
                            break;
                        totalLido += lido;
                    }

                    // Pega a mensagem de resposta como string
                    respostaXml = Encoding.GetEncoding(1252).GetString(arrayRespostas);
                    transacaoSeicon.ExtrairDadosRespostaSeicon(respostaXml);
                }
            }
            catch (Exception ex)
            {
                // Any failure while sending, reading or parsing marks ErroRequisicao and logs the
                // operation and the reply text received so far.
                transacaoSeicon.ErroRequisicao = true;
                Util.GerarLog(TiposLog.InformacaoPersonalizado, string.Format("SEICON - Erro na operação {0}: {1}", transacaoSeicon.TipoTransacaoSeicon.GetDescription(), Util.GetExceptionDetails(ex)));
                Util.GerarLog(TiposLog.InformacaoPersonalizado, string.Format("Resposta SEICON: {0}", respostaXml ?? "NULL"));
            }
            finally
            {
                // The connection is closed in every case, so each request uses its own connection.
                conexaoSeicon.Close();
            }

            return transacaoSeicon;
        }

        private static TcpClient ConectarSeicon()
        {
            TcpClient conexaoSeicon = new TcpClient();

            string enderecoIP = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SEICON_IP);
            int porta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SEICON_PORTA));

            // When the IP is blank or the port is not positive, a message is shown and an
            // unconnected client is returned without trying to connect.
            if (enderecoIP.IsNullOrTrimEmpty() || porta <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O endereço e a porta do serviço gerenciador Seicon não foram configurados corretamente.\r\nNão foi possível conectar-se com o serviço.", TiposMensagem.Erro);
                return conexaoSeicon;
            }

            try
            {
                // IPAddress.Parse accepts only a literal address, not a host name. A parse or
                // connect failure is only logged, and the caller sees Connected false.
                IPAddress ip = IPAddress.Parse(enderecoIP);
                conexaoSeicon.Connect(ip, porta);
                // The 30000 ms read timeout is set after connecting and applies to the reads of
                // the reply.
                conexaoSeicon.ReceiveTimeout = 30000;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.InformacaoPersonalizado, "Erro ao conectar com serviço ConnectCard da Seicon: " + Util.GetExceptionDetails(ex));
            }

            return conexaoSeicon;
        }

        public static void TratarImpressaoComprovantesSeiconOperacaoAtual()
        {
            // Nothing is printed unless a Seicon manager is cached with a positive Id. That Id
            // selects which card payments belong to Seicon.
            if (CacheDados.GerenciadorTEFSeicon == null)
                return;

            int gerenciadorId = CacheDados.GerenciadorTEFSeicon.Id;

            if (gerenciadorId <= 0)
                return;

            List<Data.Pagamento> pagamentosOperacao;
            Data.Cliente clienteOperacao;
            Data.Conveniado conveniadoOperacao;
            string cpfCnpjOperacao, identificacaoSetor, identificacaoAreaCaixa;
            int identificacaoSessao, identificacaoOperacao;

            PDV.ObterDadosOperacaoAtual(out pagamentosOperacao, out clienteOperacao, out conveniadoOperacao, out cpfCnpjOperacao, out identificacaoSetor, out identificacaoAreaCaixa, out identificacaoSessao, out identificacaoOperacao);

            if (pagamentosOperacao.IsNullOrEmpty())
                return;

            // A Conveniado takes precedence over the Cliente as the person on the receipt.
            Data.Pessoa pessoaPrincipal = conveniadoOperacao ?? (Data.Pessoa)clienteOperacao;

            bool imprimirSaldoCartao = false;
            bool perguntar = false;

            // A profile value of 2 asks once per card and 0 always prints the balance. Any other
            // value never prints it.
            int respostaOpcaoImprimirSaldo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SEICON_IMPRIMIR_SALDO_CARTAO));

            if (respostaOpcaoImprimirSaldo == 2)
                perguntar = true;
            else if (respostaOpcaoImprimirSaldo == 0)
                imprimirSaldoCartao = true;

            foreach (Data.Pagamento pagamento in pagamentosOperacao)
            {
                // Only card payments from this manager that carry a TransacaoSeicon are printed.
                if (pagamento.DetalhePgtoCartao != null && pagamento.DetalhePgtoCartao.GerenciadorId == gerenciadorId && pagamento.DetalhePgtoCartao.DadosTransacaoTEF is TransacaoSeicon)
                {
                    TransacaoSeicon ts = pagamento.DetalhePgtoCartao.DadosTransacaoTEF as TransacaoSeicon;
                    if (ts != null)
                    {
                        if (perguntar)
                            imprimirSaldoCartao = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Final do cartão: {0} - Valor do pagamento: {1:c}\r\n\r\nDeseja imprimir o saldo desse cartão no comprovante do pagamento?", ts.NumeroCartao.Substring(ts.NumeroCartao.Length - 4, 4), ts.Valor), TiposMensagem.Pergunta);

                        // The first failed print stops the loop, so the remaining Seicon receipts
                        // of the operation are not printed.
                        if (!ImprimirComprovanteSeicon(ts, pessoaPrincipal, cpfCnpjOperacao, identificacaoSetor, identificacaoAreaCaixa, identificacaoSessao, imprimirSaldoCartao, pagamento, identificacaoOperacao))
                            return;
                    }
                }
            }
        }

        public static bool ImprimirComprovanteSeicon(TransacaoSeicon transacaoSeicon)
        {
            // With no operation context, this overload passes nulls and zeros for person,
            // document, sector, area, session, payment and operation, and always asks for the card
            // balance to be printed.
            return ImprimirComprovanteSeicon(transacaoSeicon, null, null, null, null, 0, true, null, 0);
        }

        #endregion
    }
}
