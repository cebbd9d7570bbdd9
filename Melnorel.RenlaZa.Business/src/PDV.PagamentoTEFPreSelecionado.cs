/*
 * Takes one payment, checks it, and adds it to whichever operation is active. The operations are
 * checked in a fixed order: the started sale (VendaAtual), then the receipt (ReceitaAtual), the
 * settlement (QuitacaoAtual) and the payment swap (TrocaFormasPgtoAtual). RealizarPagamento first
 * checks the closing employee, the user's permissions and the amount. It then branches on the
 * payment class to build that class's detail: a card detail from a POS reader or a TEF gateway,
 * cheques, an on-account requisição with optional instalments, or freight letters. Each TEF
 * gateway branch runs the external transaction first and records the active operation in its
 * ConjuntoTransacoes* holder. Only then does it validate the card, so every later refusal calls
 * the gateway's tratarFalha* helper. Any refusal or cancellation returns false before
 * Pagamento.AdicionarPagamento is reached.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.SAT;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Melnorel.RenlaZa.Data.CacheDados;
using System.Security.Principal;
using System.Web.UI.WebControls;
using System.Data.SqlTypes;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        /// <summary>
        /// Returns true once the payment has been handed to Pagamento.AdicionarPagamento, and false
        /// on any refusal or cancellation. valorPgto is not fixed: it is passed by ref to the
        /// fiscal integrator and replaced by the gateway's authorised value. When
        /// pgtoSistemaIntegrado is given, the payment-class branches are skipped. A non-null
        /// gerenciadorTEFPreSelecionado skips gateway selection. A non-null formaDePagamentoPAA
        /// marks a self-service sale, and qtdParcelasCartaoPAA reaches only the CliSiTef call.
        /// </summary>
        public static bool RealizarPagamento(Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, PagamentoEfetuadoSistemaIntegrado pgtoSistemaIntegrado, double valorPgto, bool verificarPermissaoPagamento, Data.GerenciadorTEF gerenciadorTEFPreSelecionado, FormaDePagamentoPAA? formaDePagamentoPAA, int qtdParcelasCartaoPAA = 1)
        {
            CacheDados.gravaLogPaa("Iniciando método RealizarPagamento");
            // The closing employee is identified only when this payment covers the rest of an
            // ordinary sale. For example, with SaldoAPagar 50.00, a payment of 30.00 skips the
            // prompt and a payment of 50.00 or more triggers it. A refused identification aborts
            // before any other check.
            if ((VendaAtual.Iniciada) && (VendaAtual.TipoVenda == TiposVenda.Venda && valorPgto >= VendaAtual.SaldoAPagar))
            {
                if (!Funcionario.ValidarIdentificacaoFuncionarioResponsavelFinalizacaoVenda())
                {
                    return false;
                }
            }

            // The check on the payment class runs for every operation type, before the per-user
            // check that follows, which applies only to sales.
            if (!VerificarPermissaoOutrasFormasPagto(formaPgto.Classe))
                return false;

            //VERIFICA SE A FORMA DE PAGAMENTO SELECIONADA NÃO ESTA VINCULADA A UMA PERMISSAO BLOQUEADA PARA O USUARIO
            if ((VendaAtual.Iniciada && !CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF) &&
                ((VendaAtual.TipoVenda == TiposVenda.Venda || VendaAtual.TipoVenda == TiposVenda.Revenda || VendaAtual.TipoVenda == TiposVenda.CompraCliente || VendaAtual.TipoVenda == TiposVenda.CompraConsignacao) ||
                 VendaAtual.TipoVenda == TiposVenda.Orcamento))
            {
                // The per-user check runs only for started sales, purchases, consignments and
                // quotes, and not while the automatic fiscal coupon is printing. It is also
                // skipped entirely when the self-service application is running.
                if (!CacheDados.ExecutandoAplicativoPAA)
                {
                    if (!Usuario.ValidarPermissaoUsuarioAtual_FormaPagamento(formaPgto.Classe))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Forma de pagamento não permitida para o usuário atual ({0})", Sistema.UsuarioAtual.Login), TiposMensagem.Informacao);
                        return false;
                    }
                }
            }


            // Each branch fills only the holders that belong to its class; the rest stay null, and
            // all of them are passed to AdicionarPagamento together. parcelas is always created,
            // but it is attached to the requisição only for Crediário. OrderedSet keeps the
            // instalments in the order the split dialog returned them.
            DetalhePagamentoCartao detPgtoCartao = null;
            List<Data.Cheque> listCheques = null;
            Data.Requisicao requisicao = null;
            List<Data.CartaFrete> cartasFrete = null;
            Iesi.Collections.Generic.ISet<ParcelaCrediario> parcelas = new OrderedSet<ParcelaCrediario>();


            // Callers pass false here to skip the operation-level check on the payment class.
            if (verificarPermissaoPagamento)
            {
                if (!PermitirFormaPagamentoOperacao(formaPgto.Classe))
                    return false;
            }

            // Only an upper bound is checked here: 999,999.99 is accepted and 1,000,000.00 is
            // refused before any device or gateway is contacted. Zero or negative amounts are not
            // filtered at this point.
            if (valorPgto > 999999.99)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Valor de pagamento inválido", TiposMensagem.Informacao);
                return false;
            }

            // The DANFE model check runs only for payment forms that are not deferred (IsAPrazo
            // false).
            if (!formaPgto.IsAPrazo)
                NFCe.VerificarSolicitacaoModeloDanfe(VendaAtual, DocumentoFiscal.TipoDocumentoFiscalAtual);

            // A payment already settled in an integrated system takes priority over the payment
            // class. Its card detail is rebuilt from the integrated system code and the NSU, and
            // none of the class branches below run. This holds even when formaPgto is a card or a
            // cheque.
            if (pgtoSistemaIntegrado != null)
            {
                detPgtoCartao = Pagamento.CriarDetalhePgtoCartaoReferenteSistemaIntegrado(pgtoSistemaIntegrado.CodigoSistemaIntegrado, pgtoSistemaIntegrado.NSU);
                if (detPgtoCartao == null)
                    return false;
            }
            else if (formaPgto.Classe == ClassesFormaPagamento.Dinheiro)
            {
                // In a payment swap, cash cannot be combined with other forms, so the cash amount
                // must cover the whole swap. With a swap total of 100.00, entering 60.00 is
                // refused and 100.00 goes through. Otherwise cash needs no detail object.
                if (TrocaFormasPgtoAtual != null)
                {
                    if (valorPgto < TrocaFormasPgtoAtual.ValorTotal)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Na troca de formas de pagamento, a entrada de dinheiro não pode acontecer em conjunto com outras formas de pagamento.\r\n\r\nPortanto, para fazer uma troca recebendo dinheiro, faça a troca no valor exato do dinheiro recebido.");
                        return false;
                    }
                }
            }
            else if (formaPgto.Classe == ClassesFormaPagamento.CartaoPOS)
            {
                // Card class, typed in from a standalone POS reader. In a swap, the swap must
                // first allow card payments at all.
                if (TrocaFormasPgtoAtual != null && !Pagamento.VerificarPossibilidadeTrocaFormaPagamentoCartao())
                    return false;

                Data.Cartao cartao = null;
                string codigoAutorizacaoPOS = null;
                string nsuHost = null;
                short parcelasPgto = 1;

                // A blank detail is created first so that the fields below can be assigned even
                // when card selection is skipped. It is replaced if the fiscal integrator returns
                // its own detail.
                detPgtoCartao = new DetalhePagamentoCartao();

                //Antes de chamar a leitora POS, verifica se o integrador fiscal está ativo. 
                //A chamada a leitora no SAT deverá ser chamado após a criação da CFe no SAT.                
                if (Sistema.IntegradorFiscalAtivo)
                {
                    // The integrator may change valorPgto through the ref argument. Its card
                    // detail replaces the blank one and supplies the instalment count, which is
                    // why the instalment prompt below is skipped while the integrator is active.
                    var integracaoLeitoraPOS = ComunicacaoIntegradorFiscal.EnviarPagamentoMFE(VendaAtual, ref valorPgto, formaPgto.Classe);
                    if (!integracaoLeitoraPOS.Sucesso)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(integracaoLeitoraPOS.Mensagem);
                        return false;
                    }
                    detPgtoCartao = integracaoLeitoraPOS.Resultado as DetalhePagamentoCartao;
                    parcelasPgto = detPgtoCartao.NumeroParcelas;
                }


                // When the consolidated POS values setting is on, no card is chosen, so cartao
                // stays null and TipoPagamentoTEF ends up Desconhecido.
                if (!Sistema.InformarValoresConsolidadosPagamentosPOS)
                {
                    // Besides the card, the list dialog returns the authorisation code and host
                    // NSU typed by the operator. These are used further down only to fill fields
                    // the detail does not already have.
                    cartao = Cartao.SelecionarCartaoLista("Deseja realmente cancelar o pagamento com cartão?", null, true, 0, valorPgto, out codigoAutorizacaoPOS, true, out nsuHost);
                    if (cartao == null)
                        return false;

                    if (TrocaFormasPgtoAtual != null && !Pagamento.ValidarTrocaFormaPagamentoCartao(cartao))
                        return false;

                    if (cartao.TipoOperacao == TiposCartao.Credito && !Sistema.IntegradorFiscalAtivo)
                    {
                        RetornoComunicacaoUsuario retornoComunicacao;
                        bool repetirSolicitacaoParcelas = false;

                        // If the operator leaves the instalment prompt without OK, they are asked
                        // whether to cancel the card payment. Answering no shows the prompt again.
                        // Answering yes leaves the loop with a non-OK result, which the check
                        // after the loop turns into a false return.
                        do
                        {
                            repetirSolicitacaoParcelas = false;

                            // The prompt accepts 1 to 24 instalments and defaults to 1.
                            retornoComunicacao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Pagamento com Cartão POS", "Informe o número de parcelas", false, 0, 1, 24, 1, 2, true, false, 1, false);
                            if (retornoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.OK)
                            {
                                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o pagamento com cartão?", TiposMensagem.Pergunta))
                                    repetirSolicitacaoParcelas = true;
                            }
                        }
                        while (repetirSolicitacaoParcelas);

                        if ((retornoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.OK) || (retornoComunicacao.Conteudo == null))
                            return false;

                        parcelasPgto = Util.ToInt16(retornoComunicacao.Conteudo.ToString());
                    }

                    // Maps the card's operation type to a TEF payment type, with any type other
                    // than credit or debit becoming Desconhecido. The permission check then uses
                    // that type with TiposTEF.Cliente and the instalment count: 1 for debit, or
                    // what was typed for credit.
                    TiposPagamentoTEF tipoPagamentoTEF = cartao.TipoOperacao == TiposCartao.Credito ? TiposPagamentoTEF.Credito : cartao.TipoOperacao == TiposCartao.Debito ? TiposPagamentoTEF.Debito : TiposPagamentoTEF.Desconhecido;
                    if (!Pagamento.ValidarPermissaoPagamentoCartao(TiposTEF.Cliente, tipoPagamentoTEF, parcelasPgto))
                        return false;
                }

                detPgtoCartao.Cartao = cartao;
                detPgtoCartao.TipoTEF = TiposTEF.Cliente;
                detPgtoCartao.NumeroParcelas = parcelasPgto;
                // cartao may be null here when the consolidated POS values setting is on; the
                // ternary below handles that case.
                detPgtoCartao.CartaoDefinitivoIdentificado = true; //POS é sempre considerado identificado assim como um TEFPoint

                detPgtoCartao.TipoPagamentoTEF = cartao != null ? Cartao.ConverterTipoCartaoEmTipoPagamentoTEF(cartao.TipoOperacao) : TiposPagamentoTEF.Desconhecido;

                // Values that came from the fiscal integrator take priority. The operator-typed
                // code and NSU only fill fields that are still blank.
                if (Util.IsNullOrTrimEmpty(detPgtoCartao.CodigoAutorizacao) && !Util.IsNullOrTrimEmpty(codigoAutorizacaoPOS))
                    detPgtoCartao.CodigoAutorizacao = codigoAutorizacaoPOS;
                if (Util.IsNullOrTrimEmpty(detPgtoCartao.NSUHost) && !Util.IsNullOrTrimEmpty(nsuHost))
                    detPgtoCartao.NSUHost = nsuHost;
            }
            else if (formaPgto.Classe == ClassesFormaPagamento.Tef)
            {
                // TEF class. Three things must hold before a gateway is chosen: at least one card
                // registered for the right gerenciador, at least one TEF initialised, and, in a
                // swap, card payments allowed.
                CacheDados.gravaLogPaa("Iniciando pagamento TEF");
                DetalhePagamentoCartao detPgtoCartaoIntegrador = null;
                int qtdCartoesCadastrados = Cartao.RecuperarQuantidadeCartoes(true, false);
                if (qtdCartoesCadastrados <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem cartões cadastrados ou os cartões não estão associados ao Gerenciador correto.\r\nCadastre o cartão corretamente no " + Util.RetaguardaNome + " ou selecione outra forma de pagamento.", TiposMensagem.Aviso);
                    return false;
                }
                if (!TEF.VerificarExistenciaAlgumTEFIniciado())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O TEF não foi inicializado corretamente", TiposMensagem.Aviso);
                    return false;
                }

                if (TrocaFormasPgtoAtual != null && !Pagamento.VerificarPossibilidadeTrocaFormaPagamentoCartao())
                    return false;

                bool transacaoAutorizada = false;

                // The PeixeVivo flag changes how the gerenciador is selected. A pre-selected
                // gerenciador bypasses selection, so the flag has no effect then.
                bool validarIdCartaoPeixeVivo = formaDePagamentoPAA.HasValue && formaDePagamentoPAA.Equals(FormaDePagamentoPAA.PeixeVivo);
                Data.GerenciadorTEF gerenciadorTEF = gerenciadorTEFPreSelecionado ?? TEF.SelecionarGerenciadorTEF(validarIdCartaoPeixeVivo);
                if (gerenciadorTEF == null)
                    return false;

                // Builds the reference number sent to the gateway. A started sale uses its COO, or
                // 999999 when the COO is not yet positive. The other operations use their COO or
                // else the ECF order counter plus one; for example, a counter of 1234 gives 1235.
                // If the counter is 0, the operation's Id is used. If the counter cannot be read,
                // the payment aborts.
                int numeroComprovanteFiscal = 0;
                CacheDados.gravaLogPaa("Identificando operação TEF");
                if (VendaAtual.Iniciada)
                {
                    numeroComprovanteFiscal = VendaAtual.NumeroCOO;
                    if (numeroComprovanteFiscal <= 0)
                        numeroComprovanteFiscal = 999999;
                    //Antes de chamar a leitora POS, verifica se o integrador fiscal está ativo. 
                    //A chamada a leitora no SAT deverá ser chamado após a criação da CFe no SAT.                
                    if (Sistema.IntegradorFiscalAtivo)
                    {
                        // The integrator is called in this branch only for started sales. Its
                        // detail is kept aside, and only its two reference IDs are copied into the
                        // gateway's detail at the end of the TEF branch.
                        var integracaoLeitoraPOS = ComunicacaoIntegradorFiscal.EnviarPagamentoMFE(VendaAtual, ref valorPgto, formaPgto.Classe);
                        if (!integracaoLeitoraPOS.Sucesso)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(integracaoLeitoraPOS.Mensagem);
                            return false;
                        }

                        detPgtoCartaoIntegrador = integracaoLeitoraPOS.Resultado as DetalhePagamentoCartao;
                    }
                }
                else if (ReceitaAtual != null)
                {
                    numeroComprovanteFiscal = ReceitaAtual.NumeroCOO;
                    if (numeroComprovanteFiscal <= 0)
                    {
                        if (!ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroComprovanteFiscal))
                            return false;
                        if (numeroComprovanteFiscal > 0)
                            numeroComprovanteFiscal++;
                        else
                            numeroComprovanteFiscal = ReceitaAtual.Id;    //presume que o cupom fiscal de fechamento não foi impresso ainda
                    }
                }
                else if (QuitacaoAtual != null)
                {
                    numeroComprovanteFiscal = QuitacaoAtual.NumeroCOO;
                    if (numeroComprovanteFiscal <= 0)
                    {
                        if (!ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroComprovanteFiscal))
                            return false;
                        if (numeroComprovanteFiscal > 0)
                            numeroComprovanteFiscal++;
                        else
                            numeroComprovanteFiscal = QuitacaoAtual.Id;    //presume que o cupom fiscal de fechamento não foi impresso ainda
                    }
                }
                else if (TrocaFormasPgtoAtual != null)
                {
                    numeroComprovanteFiscal = TrocaFormasPgtoAtual.NumeroCOO;
                    if (numeroComprovanteFiscal <= 0)
                    {
                        if (!ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroComprovanteFiscal))
                            return false;
                        if (numeroComprovanteFiscal > 0)
                            numeroComprovanteFiscal++;
                        else
                            numeroComprovanteFiscal = TrocaFormasPgtoAtual.Id;    //presume que o cupom fiscal de fechamento não foi impresso ainda
                    }
                }

                // Sitef gateway. The licence is checked before any transaction is attempted.
                if (gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.SiTef)
                {
                    CacheDados.gravaLogPaa("Iniciando Pagamento Sitef");
                    if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.TEFSiTef))
                        return false;

                    Data.TransacaoCliSiTef transacaoCliSiTef = null;
                    // The active operation is picked in the usual order. Only a sale passes itself
                    // and its start time to the transaction; the other operations pass their CPU
                    // time and a null sale. The PAA overload is used only for self-service sales.
                    if (VendaAtual.Iniciada)
                    {
                        CacheDados.gravaLogPaa(string.Format("Iniciando pagamento da venda {0}", VendaAtual.Id));

                        if (formaDePagamentoPAA.HasValue)
                        {
                            CacheDados.gravaLogPaa("Venda PAA");
                            transacaoAutorizada = realizarTransacaoCliSiTef(numeroComprovanteFiscal, VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual, valorPgto, ref transacaoCliSiTef, formaDePagamentoPAA, qtdParcelasCartaoPAA);
                        }
                        else
                        {
                            CacheDados.gravaLogPaa("Não é Venda PAA");
                            transacaoAutorizada = realizarTransacaoCliSiTef(numeroComprovanteFiscal, VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual, valorPgto, ref transacaoCliSiTef);
                        }
                    }
                    else if (ReceitaAtual != null)
                        transacaoAutorizada = realizarTransacaoCliSiTef(numeroComprovanteFiscal, ReceitaAtual.DataHoraCPU, null, valorPgto, ref transacaoCliSiTef);
                    else if (QuitacaoAtual != null)
                        transacaoAutorizada = realizarTransacaoCliSiTef(numeroComprovanteFiscal, QuitacaoAtual.DataHoraCPU, null, valorPgto, ref transacaoCliSiTef);
                    else if (TrocaFormasPgtoAtual != null)
                        transacaoAutorizada = realizarTransacaoCliSiTef(numeroComprovanteFiscal, TrocaFormasPgtoAtual.DataHoraCPU, null, valorPgto, ref transacaoCliSiTef);

                    // transacaoAutorizada stays false when no operation is active, so that case
                    // also ends here.
                    if (!transacaoAutorizada || transacaoCliSiTef == null)
                        return false;

                    // The active operation is recorded in the holder right after authorisation,
                    // before any of the failure paths below call tratarFalhaPagamentoSiTef.
                    if (VendaAtual.Iniciada)
                        ConjuntoTransacoesCliSiTef.Venda = VendaAtual;
                    else if (ReceitaAtual != null)
                        ConjuntoTransacoesCliSiTef.Receita = ReceitaAtual;
                    else if (QuitacaoAtual != null)
                        ConjuntoTransacoesCliSiTef.Quitacao = QuitacaoAtual;
                    else if (TrocaFormasPgtoAtual != null)
                        ConjuntoTransacoesCliSiTef.TrocaFormasPgto = TrocaFormasPgtoAtual;

                    // If the gateway returns a cheque authentication code, the payment is recorded
                    // under the default cheque payment form instead of the card form.
                    if (!Util.IsNullOrTrimEmpty(transacaoCliSiTef.CodigoAutenticacaoCheque))
                        formaPgto = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cheque);

                    // If the gateway authorised less than requested without reporting a discount,
                    // the difference is taken as the discount. For example, requested 100.00 and
                    // authorised 95.50 give a discount of 4.50, a payment of 95.50, and a 4.50
                    // subtotal discount on the sale.
                    if (transacaoCliSiTef.ValorDesconto == 0.0 && transacaoCliSiTef.Valor < valorPgto)
                        transacaoCliSiTef.ValorDesconto = Math.Round(valorPgto - transacaoCliSiTef.Valor, 2);

                    valorPgto = transacaoCliSiTef.Valor;

                    // An issuer discount is accepted only on sales. For other operations, the
                    // authorised transaction is undone and the payment is refused.
                    if (transacaoCliSiTef.ValorDesconto > 0.0)
                    {
                        if (VendaAtual.Iniciada)
                            Venda.ConcederDescontoSubtotal(VendaAtual, transacaoCliSiTef.ValorDesconto, false);
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse pagamento com cartão gerou um desconto oferecido pela administradora. Porém, descontos são permitidos apenas em operações de venda.\r\nPor favor, selecione outra forma de pagamento.", TiposMensagem.Informacao);
                            tratarFalhaPagamentoSiTef();
                            return false;
                        }
                    }

                    // The card permission is checked only after authorisation, because the payment
                    // type and instalment count come from the transaction. A refusal therefore has
                    // to undo it.
                    if (!Pagamento.ValidarPermissaoPagamentoCartao(TiposTEF.Discado, transacaoCliSiTef.TipoPagamentoTEF, transacaoCliSiTef.NumeroParcelas))
                    {
                        tratarFalhaPagamentoSiTef();
                        return false;
                    }

                    bool cartaoLocalizadoNaLista = false;
                    bool repetirIdentificacaoCartao = false;
                    bool cancelarOperacao = false;
                    bool cartaoNaoIdentificadoDefinitivamente = false;
                    Data.Cartao cartao = null;

                    // The identification loop repeats only when a swap rejects a card that the
                    // lookup marked as not definitively identified, which lets the operator pick
                    // again. A rejected card that was definitively identified cancels the payment
                    // instead.
                    do
                    {
                        cartaoLocalizadoNaLista = false;
                        repetirIdentificacaoCartao = false;
                        cancelarOperacao = false;
                        cartaoNaoIdentificadoDefinitivamente = false;

                        CacheDados.gravaLogPaa("Identificando cartão utilizado na venda");
                        cartao = Cartao.IdentificarCartaoUtilizadoTEF(transacaoCliSiTef, false, out cartaoLocalizadoNaLista, out cartaoNaoIdentificadoDefinitivamente);
                        if (cartao != null)
                            CacheDados.gravaLogPaa(string.Format("Cartão ID {0}", cartao.Id));

                        if (TrocaFormasPgtoAtual != null && cartao != null && cartaoLocalizadoNaLista && !Pagamento.ValidarTrocaFormaPagamentoCartao(cartao))
                        {
                            cancelarOperacao = true;
                            repetirIdentificacaoCartao = cartaoNaoIdentificadoDefinitivamente;
                        }

                    } while (repetirIdentificacaoCartao);

                    // A missing card shows a message. A rejected swap card does not, because the
                    // swap validation has already reported it. Both cases undo the transaction.
                    if ((cartao == null) || cancelarOperacao)
                    {
                        if (cartao == null)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado o cartão padrão do sistema.\r\nO pagamento será cancelado.", TiposMensagem.Aviso);
                        }

                        tratarFalhaPagamentoSiTef();
                        return false;

                    }
                    else
                    {
                        // CartaoDefinitivoIdentificado is set from whether the card was found in
                        // the registered list, not from whether a card was returned.
                        detPgtoCartao = new DetalhePagamentoCartao(transacaoCliSiTef, cartao, TiposTEF.Discado, null);
                        detPgtoCartao.CartaoDefinitivoIdentificado = cartaoLocalizadoNaLista;
                    }
                }
                else if (gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.TEFPoint)
                {
                    // TEFPoint gateway. A card payment here is refused when the operation already
                    // holds a cheque payment and ConsultaChequeTEF.cfg exists next to the
                    // executable. This mirrors the rule in the cheque branch.
                    if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.TEFDiscado))
                        return false;

                    bool existeSelecionadoChequeAVista = false;
                    List<Data.Pagamento> pagamentos = null;
                    if (VendaAtual.Iniciada)
                        pagamentos = VendaAtual.Pagamentos.ToList();
                    else if (ReceitaAtual != null)
                        pagamentos = ReceitaAtual.Pagamentos.ToList();
                    else if (QuitacaoAtual != null)
                        pagamentos = QuitacaoAtual.Pagamentos.ToList();
                    else if (TrocaFormasPgtoAtual != null)
                        pagamentos = TrocaFormasPgtoAtual.Pagamentos.ToList();

                    foreach (Data.Pagamento pgtoSelecionado in pagamentos)
                        if (pgtoSelecionado.FormaPagamento.Classe == ClassesFormaPagamento.Cheque && File.Exists(Path.Combine(Util.PastaExecutavel, "ConsultaChequeTEF.cfg")))
                            existeSelecionadoChequeAVista = true;

                    if (existeSelecionadoChequeAVista)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível realizar pagamentos com cheque e cartão na mesma " + (VendaAtual.Iniciada ? "venda" : "operação"), TiposMensagem.Alerta);
                        return false;
                    }

                    // Both checks run against the discado gerenciador that corresponds to the
                    // selected one. The second check also gets the amount and the active sale and
                    // receipt, and shows its own error text when it refuses.
                    if (!TEF.VerificarAtivacaoGerenciador(gerenciadorTEF.GerenciadorTEFDiscadoCorrespondente, true))
                        return false;

                    string mensagemErro = null;
                    if (!TEF.VerificarPossibilidadeUtilizacaoGerenciador(gerenciadorTEF.GerenciadorTEFDiscadoCorrespondente, valorPgto, VendaAtual, ReceitaAtual, out mensagemErro))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível efetuar esse pagamento:\r\n\r\n" + mensagemErro, TiposMensagem.Alerta);
                        return false;
                    }

                    // The window stays darkened only for the blocking transaction call, and is
                    // restored before the result is inspected.
                    CacheDados.ComunicacaoUsuario.EscurecerJanela(true);
                    TransacaoTEFDiscado transacaoTEFDiscado = TEF.RealizarTransacaoCompraTEFDiscado(gerenciadorTEF.GerenciadorTEFDiscadoCorrespondente, valorPgto, numeroComprovanteFiscal, VendaAtual, ReceitaAtual);
                    CacheDados.ComunicacaoUsuario.DesfazerEscurecerJanela(true);
                    if (transacaoTEFDiscado == null)
                        return false;

                    TEF.ApresentarMensagemTelaTEFDiscado(transacaoTEFDiscado);
                    if (!transacaoTEFDiscado.Autorizada)
                        return false;

                    // This gateway reports the discount instead of a reduced value, so valorPgto
                    // is reduced here. For example, 80.00 with a 5.00 discount becomes 75.00, and
                    // the sale subtotal gets the 5.00 discount. Non-sale operations undo the
                    // transaction.
                    if (transacaoTEFDiscado.ValorDesconto > 0.0)
                    {
                        if (VendaAtual.Iniciada)
                        {
                            valorPgto = Math.Round(valorPgto - transacaoTEFDiscado.ValorDesconto, 2);
                            Venda.ConcederDescontoSubtotal(VendaAtual, transacaoTEFDiscado.ValorDesconto, false);
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse pagamento com cartão gerou um desconto oferecido pela administradora. Porém, descontos são permitidos apenas em operações de venda.\r\nPor favor, selecione outra forma de pagamento.", TiposMensagem.Informacao);
                            TEF.DesfazerTransacoesTEFDiscado(gerenciadorTEF.GerenciadorTEFDiscadoCorrespondente, false);
                            return false;
                        }
                    }

                    // cartaoLocalizadoNaLista stays true throughout this branch, so a found card
                    // is always checked against the swap rules and marked definitively identified.
                    Data.Cartao cartao = null;
                    bool cartaoLocalizadoNaLista = true;
                    bool cancelarOperacao = false;
                    bool repetirIdentificacaoCartao = false;
                    do
                    {
                        repetirIdentificacaoCartao = false;
                        cancelarOperacao = false;

                        bool cartaoNaoIdentificadoDefinitivamente = false;
                        cartao = Cartao.IdentificarCartaoUtilizadoTEF(transacaoTEFDiscado, out cartaoNaoIdentificadoDefinitivamente);
                        bool operacaoNegadaTrocaPagamento = false;
                        if (TrocaFormasPgtoAtual != null && cartao != null && cartaoLocalizadoNaLista && !Pagamento.ValidarTrocaFormaPagamentoCartao(cartao))
                            operacaoNegadaTrocaPagamento = true;


                        // Handles a missing card or a rejected swap card. For the gerenciador
                        // whose CodigoInterno is 6, a missing card cannot be reversed with the
                        // issuer. The operator either confirms cancelling anyway, which is written
                        // to the error log, the restricted log and the audit trail, or the lookup
                        // repeats. For other gerenciadores, a rejection on a card that is not
                        // definitively identified repeats the lookup; everything else undoes the
                        // transaction and cancels.
                        if ((cartao == null) || operacaoNegadaTrocaPagamento)
                        {
                            if ((cartao == null) && (gerenciadorTEF.GerenciadorTEFDiscadoCorrespondente.CodigoInterno == 6))
                            {
                                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! O pagamento com " + gerenciadorTEF.GerenciadorTEFDiscadoCorrespondente.Nome + " já foi efetuado e não pode ser cancelado junto à administradora do cartão.\r\n\r\nDeseja mesmo assim cancelar o pagamento no sistema?\r\n\r\nO pagamento já efetuado NÃO será estornado no cartão do cliente!", TiposMensagem.Informacao, false))
                                {
                                    cancelarOperacao = true;
                                    string mensagemErroLog = "ATENÇÃO! Usuário cancelou o pagamento com " + gerenciadorTEF.GerenciadorTEFDiscadoCorrespondente.Nome + ", mesmo sendo avisado que a transação não seria estornada no TEF";
                                    Util.GerarLog(TiposLog.Erro, mensagemErroLog);
                                    Util.GerarLog(TiposLog.LogRestrito, mensagemErroLog);
                                    Auditoria.Registrar(mensagemErroLog, OperacoesTrilhaAuditoria.ErroSistema);
                                }
                                else
                                    repetirIdentificacaoCartao = true;
                            }
                            else
                            {
                                if (operacaoNegadaTrocaPagamento && cartaoNaoIdentificadoDefinitivamente)
                                {
                                    repetirIdentificacaoCartao = true;
                                }
                                else
                                {
                                    TEF.DesfazerTransacoesTEFDiscado(gerenciadorTEF.GerenciadorTEFDiscadoCorrespondente, false);
                                    cancelarOperacao = true;
                                }
                            }
                        }
                    }
                    while (repetirIdentificacaoCartao);

                    // The card permission check is skipped for the gerenciador whose CodigoInterno
                    // is 6. For the others, a refusal undoes the transaction.
                    if (gerenciadorTEF.GerenciadorTEFDiscadoCorrespondente.CodigoInterno != 6)
                    {
                        if (!Pagamento.ValidarPermissaoPagamentoCartao(TiposTEF.Point, transacaoTEFDiscado.TipoPagamentoTEF, transacaoTEFDiscado.NumeroParcelas))
                        {
                            TEF.DesfazerTransacoesTEFDiscado(gerenciadorTEF.GerenciadorTEFDiscadoCorrespondente, false);
                            cancelarOperacao = true;
                        }
                    }


                    if (cancelarOperacao)
                        return false;

                    detPgtoCartao = new DetalhePagamentoCartao(null, cartao, TiposTEF.Point, transacaoTEFDiscado);
                    detPgtoCartao.CartaoDefinitivoIdentificado = cartaoLocalizadoNaLista;
                }
                else if (gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.GerenciadorSeicon)
                {
                    // Seicon gateway. The cashier sent with the transaction is the sale's opening
                    // attendant, or the receipt's employee, or else the current person responsible
                    // for the last caixa.
                    Data.Funcionario funcCaixa = null;
                    if (VendaAtual.Iniciada)
                        funcCaixa = Venda.ObterAtendenteResponsavelAberturaVenda(VendaAtual, true);
                    else if (ReceitaAtual != null)
                        funcCaixa = ReceitaAtual.Funcionario;

                    if (funcCaixa == null)
                        funcCaixa = Sistema.UltimoCaixa.ResponsavelAtual;

                    // A cached gerenciador with a positive Id and an active card linked to it are
                    // required. The card is fixed by that link and is not read from the
                    // transaction, which is why the detail is always marked identified.
                    if ((CacheDados.GerenciadorTEFSeicon == null) || (CacheDados.GerenciadorTEFSeicon.Id <= 0))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado o cadastro do gerenciador Seicon.\r\nPor favor, entre em contato com a Melnorel.", TiposMensagem.Informacao);
                        return false;
                    }

                    Data.Cartao cartao = Cartao.RecuperarCartaoVinculadoSistemaPagamentoIntegrado(CacheDados.GerenciadorTEFSeicon.Id);
                    if (cartao == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado nenhum cartão cadastrado ativo vinculado ao gerenciador Seicon.\r\nPor favor, revise o cadastro de cartões no PFWin.", TiposMensagem.Informacao);
                        return false;
                    }

                    // Unlike the other gateways, this branch applies no discount and no card
                    // permission check. An unapproved or missing transaction simply returns false,
                    // without an undo.
                    TransacaoSeicon transacaoSeicon = TEF.RealizarTransacaoSeicon(TiposTransacaoSeicon.Venda, valorPgto, numeroComprovanteFiscal, funcCaixa);
                    if ((transacaoSeicon == null) || !transacaoSeicon.TransacaoAprovada)
                        return false;

                    detPgtoCartao = new DetalhePagamentoCartao(null, cartao, TiposTEF.Discado, null, transacaoSeicon);
                    detPgtoCartao.CartaoDefinitivoIdentificado = true;
                    detPgtoCartao.Cartao = cartao;
                }
                else if (gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.Tref)
                {
                    // Tref gateway, which follows the same sequence as the Sitef branch. The
                    // gerenciador itself is passed to the sale transaction only when its Id equals
                    // Veloe.IdGerenciadorTefIntegracaoVeloe; otherwise null is passed.
                    if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.TEFTref))
                        return false;

                    TransacaoDTEF transacaoTEFDTEF = null;
                    if (VendaAtual.Iniciada)
                    {
                        if (formaDePagamentoPAA.HasValue)
                            transacaoAutorizada = realizarTransacaoDTEF(numeroComprovanteFiscal, VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual, valorPgto, ref transacaoTEFDTEF, gerenciadorTEF.Id == Veloe.IdGerenciadorTefIntegracaoVeloe ? gerenciadorTEF : null, formaDePagamentoPAA);
                        else
                            transacaoAutorizada = realizarTransacaoDTEF(numeroComprovanteFiscal, VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual, valorPgto, ref transacaoTEFDTEF, gerenciadorTEF.Id == Veloe.IdGerenciadorTefIntegracaoVeloe ? gerenciadorTEF : null);
                    }
                    else if (ReceitaAtual != null)
                        transacaoAutorizada = realizarTransacaoDTEF(numeroComprovanteFiscal, ReceitaAtual.DataHoraCPU, null, valorPgto, ref transacaoTEFDTEF);
                    else if (QuitacaoAtual != null)
                        transacaoAutorizada = realizarTransacaoDTEF(numeroComprovanteFiscal, QuitacaoAtual.DataHoraCPU, null, valorPgto, ref transacaoTEFDTEF);
                    else if (TrocaFormasPgtoAtual != null)
                        transacaoAutorizada = realizarTransacaoDTEF(numeroComprovanteFiscal, TrocaFormasPgtoAtual.DataHoraCPU, null, valorPgto, ref transacaoTEFDTEF);

                    if (!transacaoAutorizada || transacaoTEFDTEF == null)
                        return false;

                    if (VendaAtual.Iniciada)
                        ConjuntoTransacoesDTEF.Venda = VendaAtual;
                    else if (ReceitaAtual != null)
                        ConjuntoTransacoesDTEF.Receita = ReceitaAtual;
                    else if (QuitacaoAtual != null)
                        ConjuntoTransacoesDTEF.Quitacao = QuitacaoAtual;
                    else if (TrocaFormasPgtoAtual != null)
                        ConjuntoTransacoesDTEF.TrocaFormasPgto = TrocaFormasPgtoAtual;

                    if (!Util.IsNullOrTrimEmpty(transacaoTEFDTEF.CodigoAutenticacaoCheque))
                        formaPgto = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cheque);

                    // Same inference as in the Sitef branch. For example, requested 60.00 and
                    // authorised 57.00 with no reported discount give a 3.00 discount, and
                    // valorPgto becomes 57.00.
                    if (transacaoTEFDTEF.ValorDesconto == 0.0 && transacaoTEFDTEF.Valor < valorPgto)
                        transacaoTEFDTEF.ValorDesconto = Math.Round(valorPgto - transacaoTEFDTEF.Valor, 2);

                    valorPgto = transacaoTEFDTEF.Valor;

                    if (transacaoTEFDTEF.ValorDesconto > 0.0)
                    {
                        if (VendaAtual.Iniciada)
                            Venda.ConcederDescontoSubtotal(VendaAtual, transacaoTEFDTEF.ValorDesconto, false);
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse pagamento com cartão gerou um desconto oferecido pela administradora. Porém, descontos são permitidos apenas em operações de venda.\r\nPor favor, selecione outra forma de pagamento.", TiposMensagem.Informacao);
                            tratarFalhaPagamentoDTEF();
                            return false;
                        }
                    }

                    if (!Pagamento.ValidarPermissaoPagamentoCartao(TiposTEF.Discado, transacaoTEFDTEF.TipoPagamentoTEF, transacaoTEFDTEF.NumeroParcelas))
                    {
                        tratarFalhaPagamentoDTEF();
                        return false;
                    }

                    bool cartaoLocalizadoNaLista = false;
                    bool repetirIdentificacaoCartao = false;
                    bool cancelarOperacao = false;
                    bool cartaoNaoIdentificadoDefinitivamente = false;
                    Data.Cartao cartao = null;
                    //Caso a transação tenha sido realizada no gerenciador Veloe, pega sempre o cartão de integração Veloe padrão
                    if (CacheDados.GerenciadorTEF_Veloe != null && gerenciadorTEF.Id == CacheDados.GerenciadorTEF_Veloe.Id)
                    {
                        cartao = Cartao.RecuperarListaCartoes(gerenciadorTEF.Id).FirstOrDefault();
                        if (cartao != null)
                            cartaoLocalizadoNaLista = true;
                    }
                    else
                    {
                        do
                        {
                            cartaoLocalizadoNaLista = false;
                            repetirIdentificacaoCartao = false;
                            cancelarOperacao = false;
                            cartaoNaoIdentificadoDefinitivamente = false;
                            cartao = Cartao.IdentificarCartaoUtilizadoTEF(transacaoTEFDTEF, false, out cartaoLocalizadoNaLista, out cartaoNaoIdentificadoDefinitivamente);

                            if (TrocaFormasPgtoAtual != null && cartao != null && cartaoLocalizadoNaLista && !Pagamento.ValidarTrocaFormaPagamentoCartao(cartao))
                            {
                                cancelarOperacao = true;
                                repetirIdentificacaoCartao = cartaoNaoIdentificadoDefinitivamente;
                            }

                        } while (repetirIdentificacaoCartao);
                    }


                    if ((cartao == null) || cancelarOperacao)
                    {
                        if (cartao == null)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado o cartão padrão do sistema.\r\nO pagamento será cancelado.", TiposMensagem.Aviso);
                        }

                        tratarFalhaPagamentoDTEF();
                        return false;

                    }
                    else
                    {
                        detPgtoCartao = new DetalhePagamentoCartao(transacaoTEFDTEF, cartao);
                        detPgtoCartao.CartaoDefinitivoIdentificado = cartaoLocalizadoNaLista;
                    }
                }
                else if (gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.Auttar)
                {
                    // Auttar gateway: the same sequence again, but without a licence check or a
                    // self-service overload.
                    TransacaoAuttar transacaoAuttar = null;
                    if (VendaAtual.Iniciada)
                    {
                        transacaoAutorizada = realizarTransacaoAuttar(numeroComprovanteFiscal, VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual, valorPgto, ref transacaoAuttar);
                    }
                    else if (ReceitaAtual != null)
                    {
                        transacaoAutorizada = realizarTransacaoAuttar(numeroComprovanteFiscal, ReceitaAtual.DataHoraCPU, null, valorPgto, ref transacaoAuttar);
                    }
                    else if (QuitacaoAtual != null)
                    {
                        transacaoAutorizada = realizarTransacaoAuttar(numeroComprovanteFiscal, QuitacaoAtual.DataHoraCPU, null, valorPgto, ref transacaoAuttar);
                    }
                    else if (TrocaFormasPgtoAtual != null)
                    {
                        transacaoAutorizada = realizarTransacaoAuttar(numeroComprovanteFiscal, TrocaFormasPgtoAtual.DataHoraCPU, null, valorPgto, ref transacaoAuttar);
                    }

                    if (!transacaoAutorizada || transacaoAuttar == null)
                        return false;

                    if (VendaAtual.Iniciada)
                        ConjuntoTransacoesAuttar.Venda = VendaAtual;
                    else if (ReceitaAtual != null)
                        ConjuntoTransacoesAuttar.Receita = ReceitaAtual;
                    else if (QuitacaoAtual != null)
                        ConjuntoTransacoesAuttar.Quitacao = QuitacaoAtual;
                    else if (TrocaFormasPgtoAtual != null)
                        ConjuntoTransacoesAuttar.TrocaFormasPgto = TrocaFormasPgtoAtual;

                    if (!Util.IsNullOrTrimEmpty(transacaoAuttar.CodigoAutenticacaoCheque))
                        formaPgto = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cheque);

                    // Unreported discounts are inferred the same way here: the requested amount
                    // minus the authorised value, rounded to cents.
                    if (transacaoAuttar.ValorDesconto == 0.0 && transacaoAuttar.Valor < valorPgto)
                        transacaoAuttar.ValorDesconto = Math.Round(valorPgto - transacaoAuttar.Valor, 2);

                    valorPgto = transacaoAuttar.Valor;

                    if (transacaoAuttar.ValorDesconto > 0.0)
                    {
                        if (VendaAtual.Iniciada)
                            Venda.ConcederDescontoSubtotal(VendaAtual, transacaoAuttar.ValorDesconto, false);
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse pagamento com cartão gerou um desconto oferecido pela administradora. Porém, descontos são permitidos apenas em operações de venda.\r\nPor favor, selecione outra forma de pagamento.", TiposMensagem.Informacao);
                            tratarFalhaPagamentoAuttar();
                            return false;
                        }
                    }

                    if (!Pagamento.ValidarPermissaoPagamentoCartao(TiposTEF.Discado, transacaoAuttar.TipoPagamentoTEF, transacaoAuttar.NumeroParcelas))
                    {
                        tratarFalhaPagamentoAuttar();
                        return false;
                    }

                    bool cartaoLocalizadoNaLista = false;
                    bool repetirIdentificacaoCartao = false;
                    bool cancelarOperacao = false;
                    bool cartaoNaoIdentificadoDefinitivamente = false;
                    Data.Cartao cartao = null;
                    do
                    {
                        cartaoLocalizadoNaLista = false;
                        repetirIdentificacaoCartao = false;
                        cancelarOperacao = false;
                        cartaoNaoIdentificadoDefinitivamente = false;

                        cartao = Cartao.IdentificarCartaoUtilizadoTEF(transacaoAuttar, false, out cartaoLocalizadoNaLista, out cartaoNaoIdentificadoDefinitivamente);

                        if (TrocaFormasPgtoAtual != null && cartao != null && cartaoLocalizadoNaLista && !Pagamento.ValidarTrocaFormaPagamentoCartao(cartao))
                        {
                            cancelarOperacao = true;
                            repetirIdentificacaoCartao = cartaoNaoIdentificadoDefinitivamente;
                        }

                    } while (repetirIdentificacaoCartao);


                    if ((cartao == null) || cancelarOperacao)
                    {
                        if (cartao == null)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado o cartão padrão do sistema.\r\nO pagamento será cancelado.", TiposMensagem.Aviso);
                        }

                        tratarFalhaPagamentoAuttar();
                        return false;

                    }
                    else
                    {
                        detPgtoCartao = new DetalhePagamentoCartao(transacaoAuttar, cartao);
                        detPgtoCartao.CartaoDefinitivoIdentificado = cartaoLocalizadoNaLista;
                    }

                }
                else if (gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.QRBeltaro)
                {
                    // QRBeltaro gateway. Receipts are refused before any transaction. Unlike the
                    // other gateways, a discount is never inferred from a lower authorised value;
                    // only a reported discount is granted.
                    TransacaoQRBeltaro transacaoQRBeltaro = null;
                    if (VendaAtual.Iniciada)
                    {
                        transacaoAutorizada = realizarTransacaoQRBeltaro(numeroComprovanteFiscal, VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual, valorPgto, ref transacaoQRBeltaro);
                    }
                    else
                    {
                        if (ReceitaAtual != null)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa opção não está disponível para Receita.", TiposMensagem.Informacao);
                            return false;
                        }
                        else if (QuitacaoAtual != null)
                        {
                            transacaoAutorizada = realizarTransacaoQRBeltaro(numeroComprovanteFiscal, QuitacaoAtual.DataHoraCPU, null, valorPgto, ref transacaoQRBeltaro);
                        }
                        else if (TrocaFormasPgtoAtual != null)
                        {
                            transacaoAutorizada = realizarTransacaoQRBeltaro(numeroComprovanteFiscal, TrocaFormasPgtoAtual.DataHoraCPU, null, valorPgto, ref transacaoQRBeltaro);
                        }
                    }

                    if (!transacaoAutorizada || transacaoQRBeltaro == null)
                        return false;

                    if (VendaAtual.Iniciada)
                        ConjuntoTransacoesQRBeltaro.Venda = VendaAtual;
                    else if (ReceitaAtual != null)
                        ConjuntoTransacoesQRBeltaro.Receita = ReceitaAtual;
                    else if (QuitacaoAtual != null)
                        ConjuntoTransacoesQRBeltaro.Quitacao = QuitacaoAtual;
                    else if (TrocaFormasPgtoAtual != null)
                        ConjuntoTransacoesQRBeltaro.TrocaFormasPgto = TrocaFormasPgtoAtual;

                    valorPgto = transacaoQRBeltaro.Valor;

                    if (transacaoQRBeltaro.ValorDesconto > 0.0)
                    {
                        if (VendaAtual.Iniciada)
                            Venda.ConcederDescontoSubtotal(VendaAtual, transacaoQRBeltaro.ValorDesconto, false);
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse pagamento com QR Beltaro gerou um desconto oferecido pela administradora. Porém, descontos são permitidos apenas em operações de venda.\r\nPor favor, selecione outra forma de pagamento.", TiposMensagem.Informacao);
                            tratarFalhaPagamentoQRBeltaro();
                            return false;
                        }
                    }

                    if (!Pagamento.ValidarPermissaoPagamentoCartao(TiposTEF.Discado, transacaoQRBeltaro.TipoPagamentoTEF, transacaoQRBeltaro.NumeroParcelas))
                    {
                        tratarFalhaPagamentoQRBeltaro();
                        return false;
                    }

                    // The initial true is overwritten to false at the start of each loop pass. The
                    // QRBeltaro-specific lookup then sets it again.
                    bool cartaoLocalizadoNaLista = true;
                    bool repetirIdentificacaoCartao = false;
                    bool cancelarOperacao = false;
                    bool cartaoNaoIdentificadoDefinitivamente = false;
                    Data.Cartao cartao = null;
                    do
                    {
                        cartaoLocalizadoNaLista = false;
                        repetirIdentificacaoCartao = false;
                        cancelarOperacao = false;
                        cartaoNaoIdentificadoDefinitivamente = false;

                        // The QR transaction is matched to a card by
                        // IdentificarCartaoUtilizadoQRBeltaro, called with true where the other
                        // gateways pass false to their lookup.
                        cartao = Cartao.IdentificarCartaoUtilizadoQRBeltaro(transacaoQRBeltaro, true, out cartaoLocalizadoNaLista, out cartaoNaoIdentificadoDefinitivamente);

                        if (TrocaFormasPgtoAtual != null && cartao != null && cartaoLocalizadoNaLista && !Pagamento.ValidarTrocaFormaPagamentoCartao(cartao))
                        {
                            cancelarOperacao = true;
                            repetirIdentificacaoCartao = cartaoNaoIdentificadoDefinitivamente;
                        }

                    } while (repetirIdentificacaoCartao);


                    if ((cartao == null) || cancelarOperacao)
                    {
                        if (cartao == null)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado o cartão padrão do sistema.\r\nO pagamento será cancelado.", TiposMensagem.Aviso);
                        }

                        tratarFalhaPagamentoQRBeltaro();
                        return false;

                    }
                    else
                    {
                        detPgtoCartao = new DetalhePagamentoCartao(transacaoQRBeltaro, cartao);
                        detPgtoCartao.CartaoDefinitivoIdentificado = cartaoLocalizadoNaLista;
                    }

                }
                else
                {
                    // An unknown communication type is logged to the restricted log and thrown as
                    // an exception, not returned as false, so the caller receives the exception.
                    string mensagemErro = "Tipo de TEF desconhecido: " + gerenciadorTEF.TipoComunicacaoTEF.ToString();
                    Util.GerarLog(TiposLog.LogRestrito, "ERRO: " + mensagemErro);
                    throw new Exception(mensagemErro);
                }


                // detPgtoCartaoIntegrador is set only for started sales. Only the two MFE/SEFAZ
                // reference IDs are carried over; everything else stays as the gateway reported
                // it.
                if (Sistema.IntegradorFiscalAtivo && detPgtoCartaoIntegrador != null)
                {
                    detPgtoCartao.IDReferenciaClientMIDe = detPgtoCartaoIntegrador.IDReferenciaClientMIDe;
                    detPgtoCartao.IDPagamentoSefazMFE = detPgtoCartaoIntegrador.IDPagamentoSefazMFE;
                }
            }
            else if (formaPgto.Classe == ClassesFormaPagamento.Cheque)
            {
                // Cheque class. The cheque form must first be accepted for the sale and amount,
                // otherwise the payment is refused.
                if (!tratarSelecaoFormaPgtoCheque(VendaAtual, valorPgto))
                    return false;

                listCheques = new List<Data.Cheque>();
                bool existeSelecionadoChequeAVista = false;

                // Cheques are consulted through the discado TEF only when it is initialised and
                // ConsultaChequeTEF.cfg exists next to the executable. Otherwise the operator
                // types the cheque data.
                if (Sistema.TEFDiscadoInicializado && File.Exists(Path.Combine(Util.PastaExecutavel, "ConsultaChequeTEF.cfg")))
                {
                    bool existeSelecionadoCartao = false;
                    existeSelecionadoChequeAVista = false;

                    List<Data.Pagamento> pagamentos = null;
                    if (VendaAtual.Iniciada)
                        pagamentos = VendaAtual.Pagamentos.ToList();
                    else if (ReceitaAtual != null)
                        pagamentos = ReceitaAtual.Pagamentos.ToList();
                    else if (QuitacaoAtual != null)
                        pagamentos = QuitacaoAtual.Pagamentos.ToList();
                    else if (TrocaFormasPgtoAtual != null)
                        pagamentos = TrocaFormasPgtoAtual.Pagamentos.ToList();

                    // A Point card payment blocks any cheque, and an earlier cheque blocks a
                    // second one. When both are present, the card message is the one shown.
                    foreach (Data.Pagamento pgtoSelecionado in pagamentos)
                    {
                        if (pgtoSelecionado.DetalhePgtoCartao != null && pgtoSelecionado.DetalhePgtoCartao.TipoTEF == TiposTEF.Point)
                            existeSelecionadoCartao = true;
                        else if (pgtoSelecionado.FormaPagamento.Classe == ClassesFormaPagamento.Cheque && File.Exists(Path.Combine(Util.PastaExecutavel, "ConsultaChequeTEF.cfg")))
                            existeSelecionadoChequeAVista = true;
                    }

                    if (existeSelecionadoCartao)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível realizar pagamentos com cheque e cartão na mesma " + (VendaAtual.Iniciada ? "venda" : "operação"), TiposMensagem.Alerta);
                        return false;
                    }
                    else if (existeSelecionadoChequeAVista)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível realizar dois pagamentos com cheque na mesma " + (VendaAtual.Iniciada ? "venda" : "operação"), TiposMensagem.Alerta);
                        return false;
                    }

                    Data.GerenciadorTEFDiscado gerenciadorTEFDiscado = TEF.DefinirGerenciadorTEFDiscadoUtilizado();
                    if (gerenciadorTEFDiscado == null)
                        return false;

                    // The reference number here is the operation's COO, or else the ECF counter
                    // plus one. Unlike the card branch there is no Id fallback, so a counter of 0
                    // gives 1.
                    int numeroNaoFiscal = 0;
                    if (VendaAtual.Iniciada)
                        numeroNaoFiscal = VendaAtual.NumeroCOO;
                    else if (ReceitaAtual != null)
                        numeroNaoFiscal = ReceitaAtual.NumeroCOO;
                    else if (QuitacaoAtual != null)
                        numeroNaoFiscal = QuitacaoAtual.NumeroCOO;
                    else if (TrocaFormasPgtoAtual != null)
                        numeroNaoFiscal = TrocaFormasPgtoAtual.NumeroCOO;

                    if (numeroNaoFiscal <= 0)
                    {
                        if (!ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroNaoFiscal))
                            return false;
                        else
                            numeroNaoFiscal++;
                    }

                    if (!TEF.VerificarAtivacaoGerenciador(gerenciadorTEFDiscado, true))
                        return false;

                    CacheDados.ComunicacaoUsuario.EscurecerJanela(true);
                    TransacaoTEFDiscado transacaoTEFDiscado = TEF.RealizarTransacaoConsultaChequeTEFDiscado(gerenciadorTEFDiscado, valorPgto, numeroNaoFiscal);
                    CacheDados.ComunicacaoUsuario.DesfazerEscurecerJanela(true);
                    if (transacaoTEFDiscado == null)
                        return false;

                    TEF.ApresentarMensagemTelaTEFDiscado(transacaoTEFDiscado);
                    if (!transacaoTEFDiscado.Autorizada)
                        return false;

                    // The bank code from the gateway is parsed to an integer and looked up. An
                    // unknown bank undoes the consultation.
                    Data.Banco banco = Banco.RecuperarPorId(Util.ToInt32(transacaoTEFDiscado.Banco));
                    if (banco == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Banco desconhecido: {0}", transacaoTEFDiscado.Banco), TiposMensagem.Aviso);
                        TEF.DesfazerTransacoesTEFDiscado(gerenciadorTEFDiscado, false);
                        return false;
                    }

                    Data.Cheque cheque = new Data.Cheque();
                    cheque.ConsultadoAtravesTEF = true;
                    cheque.Banco = banco;
                    // The Int64 round trip drops leading zeros from the gateway's text; for
                    // example, "0001234" becomes "1234". The result then goes through SubstringEx
                    // with 6 for the agency, 10 for the account and 8 for the cheque number.
                    cheque.Agencia = Util.SubstringEx(Util.ToInt64(transacaoTEFDiscado.Agencia).ToString(), 6);
                    cheque.ContaCorrente = Util.SubstringEx(Util.ToInt64(transacaoTEFDiscado.ContaCorrente).ToString(), 10);
                    cheque.DataDeposito = transacaoTEFDiscado.DataCheque;
                    cheque.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                    cheque.NumeroCheque = Util.SubstringEx(Util.ToInt64(transacaoTEFDiscado.NumeroCheque).ToString(), 8);
                    cheque.NumeroPDV = Sistema.UltimoCaixa.NumeroPDV;
                    cheque.Turno = Sistema.UltimoCaixa.Turno;
                    cheque.Valor = transacaoTEFDiscado.Valor;
                    cheque.Situacao = SituacoesCheque.EmSeuPoder;
                    cheque.CPF_CNPJ_Titular = transacaoTEFDiscado.CPF_CNPJ_Cheque;
                    cheque.IdEmpresa = Sistema.IdEmpresa;

                    // The responsible CPF/CNPJ is filled only for a started sale whose person has
                    // a non-blank document number.
                    if ((VendaAtual.Iniciada) && (VendaAtual.ObterPessoaVenda != null && !Util.IsNullOrTrimEmpty(VendaAtual.ObterPessoaVenda.NumeroCPFCNPJ)))
                        cheque.CPF_CNPJ_Responsavel = VendaAtual.ObterPessoaVenda.NumeroCPFCNPJ;

                    listCheques.Add(cheque);
                }
                else
                {
                    // With manual entry, a null or empty list means the operator cancelled.
                    listCheques = Cheque.SolicitarDadosCheques(condicaoPgto, valorPgto);
                    if (Util.IsNullOrEmpty(listCheques))
                        return false;
                }


                // The client's permission to use cheques is checked for both the TEF-consulted
                // cheque and the manually entered ones.
                if (!Cheque.ValidarPermissaoClienteUtilizacaoCheque(listCheques))
                    return false;
            }
            else if (formaPgto.Classe == ClassesFormaPagamento.NotaPrazo || formaPgto.Classe == ClassesFormaPagamento.Crediario)
            {
                // Nota a Prazo cannot be a partial payment, and the amount is compared with the
                // sale's net total, not the remaining balance. For example, a 200.00 sale paid
                // with 150.00 on account is refused.
                if (valorPgto < VendaAtual.ValorTotalLiquido && formaPgto.Classe == ClassesFormaPagamento.NotaPrazo)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido efetuar pagamento parcial com Nota a Prazo", TiposMensagem.Aviso);
                    return false;
                }

                if (!Cliente.VerificarSeVendaPossuiClientePrazo(VendaAtual, false))
                    return false;

                // The consignment credit check runs only when the profile value converts to a
                // positive integer.
                int valorLimite = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VALOR_LIMITE_CONSIGNADO));
                if (valorLimite > 0)
                {
                    if (!Cliente.VerificarAutorizacaoUtilizacaoCredito(TiposCredito.Consignacao, valorLimite, VendaAtual.SaldoAPagar, VendaAtual, null, null, VendaAtual.Pagamentos.ToList()))
                        return false;
                }

                bool ehRepresentante;
                // ehRepresentante is used further down to skip the Nota a Prazo confirmation for
                // representatives.
                if (!Cliente.ValidarSubtipoPagamentoPrazo(VendaAtual.Cliente as Data.Cliente, out ehRepresentante))
                    return false;

                if (formaPgto.Classe == ClassesFormaPagamento.Crediario)
                {
                    // The wizard's fields start at 1 instalment and 30 days between instalments.
                    // etapa tracks the current step.
                    int numeroParcelasCrediario = 1, prazoParcelasCrediario = 30;
                    short etapa = 1;
                    RetornoComunicacaoUsuario retornoInformarPlacaVeiculo = null;

                    int maxParcelasCrediario = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MAX_PARCELAS_CREDIARIO));
                    int maxParcelasCrediarioVendaCombustivel = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MAX_PARCELAS_CREDIARIO_VENDA_COMBUSTIVEL));
                    bool vendaContemItensCombustivel = Venda.VerificarSeVendaContemItensCombustivel(VendaAtual);

                    // A profile maximum of 0 forbids crediário for that kind of sale. A sale with
                    // any fuel item is judged by the fuel maximum only.
                    if (vendaContemItensCombustivel && maxParcelasCrediarioVendaCombustivel == 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Crediário não permitido nas vendas de combustível.", TiposMensagem.Alerta);
                        return false;
                    }
                    else if (!vendaContemItensCombustivel && maxParcelasCrediario == 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Crediário não permitido nas vendas de produto/serviço.", TiposMensagem.Alerta);
                        return false;
                    }

                    // Runs a three-step wizard: instalment count, interval, then the split. The
                    // steps are sequential ifs, so passing one step goes straight to the next in
                    // the same pass. Voltar at step 2 returns to step 1. Cancelar asks for
                    // confirmation, and answering no stays on the current step. The loop ends when
                    // etapa reaches 4.
                    do
                    {
                        if (etapa == 1)
                        {
                            // The prompt allows 1 to 12, and the profile limits are applied after
                            // it. For example, a fuel sale with a fuel maximum of 3 and an entry
                            // of 5 shows the warning and stays on step 1.
                            retornoInformarPlacaVeiculo = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Crediário", "Número de parcelas", false, 0, 1, 12, 1, 2, false, false, numeroParcelasCrediario, false);
                            if (retornoInformarPlacaVeiculo.Resultado == TiposRetornoComunicacaoUsuario.OK)
                            {
                                numeroParcelasCrediario = Convert.ToInt32(retornoInformarPlacaVeiculo.Conteudo);
                                if (vendaContemItensCombustivel && numeroParcelasCrediario > maxParcelasCrediarioVendaCombustivel)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Número de parcelas maior que o permitido para vendas de combustível (máximo de {0} parcelas).", maxParcelasCrediarioVendaCombustivel), TiposMensagem.Alerta);
                                else if (!vendaContemItensCombustivel && numeroParcelasCrediario > maxParcelasCrediario)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Número de parcelas maior que o permitido (máximo de {0} parcelas).", maxParcelasCrediario), TiposMensagem.Alerta);
                                else if (numeroParcelasCrediario <= 0)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Número de parcelas inválido.", TiposMensagem.Alerta);
                                else
                                    etapa++;
                            }
                        }

                        if (etapa == 2)
                        {
                            // The interval is limited to 1 to 30 days both by the prompt and by
                            // the check below.
                            retornoInformarPlacaVeiculo = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Crediário", "Dias entre as parcelas", false, 0, 1, 30, 1, 2, false, true, prazoParcelasCrediario, false);
                            if (retornoInformarPlacaVeiculo.Resultado == TiposRetornoComunicacaoUsuario.OK)
                            {
                                prazoParcelasCrediario = Convert.ToInt32(retornoInformarPlacaVeiculo.Conteudo);
                                if ((prazoParcelasCrediario <= 0) || (prazoParcelasCrediario > 30))
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Periodicidade inválida. Por favor, informe um valor entre 1 e 30.");
                                else
                                    etapa++;
                            }
                            else if (retornoInformarPlacaVeiculo.Resultado == TiposRetornoComunicacaoUsuario.Voltar)
                                etapa--;
                        }

                        if (etapa == 3)
                        {
                            // Any non-OK result from the split dialog goes back to step 2 and is
                            // rewritten as Voltar. That keeps the cancel confirmation below from
                            // appearing for this step.
                            retornoInformarPlacaVeiculo = CacheDados.ComunicacaoUsuario.SolicitarDesdobramentoParcelasCrediario(valorPgto, numeroParcelasCrediario, prazoParcelasCrediario);
                            if (retornoInformarPlacaVeiculo.Resultado == TiposRetornoComunicacaoUsuario.OK)
                            {
                                etapa++;

                                // Each instalment is stamped with the company and an open status
                                // and rounded to cents before being added. Nothing is added unless
                                // the split was confirmed.
                                foreach (ParcelaCrediario p in retornoInformarPlacaVeiculo.Conteudo as List<ParcelaCrediario>)
                                {
                                    p.EmpresaId = Sistema.Empresa.Id;
                                    p.Situacao = SituacoesNotaPrazo.EmAberto;
                                    p.Valor = Math.Round(p.Valor, 2);
                                    parcelas.Add(p);
                                }

                            }
                            else
                            {
                                etapa--;
                                retornoInformarPlacaVeiculo.Resultado = TiposRetornoComunicacaoUsuario.Voltar;
                            }
                        }

                        if (retornoInformarPlacaVeiculo.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                        {
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o pagamento em Crediário?", TiposMensagem.Pergunta))
                                return false;
                        }
                    }
                    while (etapa <= 3);
                }

                // A loss or own-consumption entry asks to confirm the sale's net total instead of
                // the client sale. Representatives and crediário payments skip the client
                // confirmation.
                if (RegistrandoOperacaoPerdaOuConsumoProprio)
                {
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Confirma o lançamento de Consumo Próprio no valor de {0:c}?", VendaAtual.ValorTotalLiquido), TiposMensagem.Pergunta, true))
                        return false;
                }
                else
                {
                    if (!ehRepresentante && formaPgto.Classe == ClassesFormaPagamento.NotaPrazo && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Confirma a venda a prazo para o cliente {0}?", VendaAtual.Cliente.Nome), TiposMensagem.Pergunta, true))
                        return false;
                }

                // The requisição records the on-account debt against the sale's caixa and client,
                // with today's date and the possibly adjusted amount. The plate is stored without
                // hyphens, so "ABC-1234" becomes "ABC1234".
                requisicao = new Data.Requisicao();
                requisicao.EmpresaId = Sistema.IdEmpresa;
                requisicao.DataMovimento = VendaAtual.Caixa.DataMovimento;
                requisicao.DataInclusao = DateTime.Today;
                requisicao.NumeroPDV = VendaAtual.Caixa.NumeroPDV;
                requisicao.Valor = valorPgto;
                requisicao.Situacao = SituacoesNotaPrazo.EmAberto;
                requisicao.Cliente = VendaAtual.Cliente as Data.Cliente;
                requisicao.Conveniado = VendaAtual.Conveniado;

                if (!Util.IsNullOrTrimEmpty(VendaAtual.PlacaVeiculo))
                    requisicao.Placa = VendaAtual.PlacaVeiculo.Replace("-", "").Trim();

                if (formaPgto.Classe == ClassesFormaPagamento.Crediario)
                    requisicao.Parcelas = parcelas;
            }
            else if (formaPgto.Classe == ClassesFormaPagamento.CartaFrete)
            {
                // Each freight letter from the dialog is stamped with the last caixa's movement
                // date and turno, an open status, the company and the terminal. Vehicle, driver,
                // mileage and hour-meter data are copied only from a started sale.
                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarDadosCartaFrete(valorPgto);
                if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                    return false;

                cartasFrete = new List<Data.CartaFrete>();
                foreach (Data.CartaFrete cf in retorno.Conteudo as List<Data.CartaFrete>)
                {
                    cf.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                    cf.Turno = Sistema.UltimoCaixa.Turno;
                    cf.Situacao = SituacoesNotaPrazo.EmAberto;
                    cf.EmpresaId = Sistema.IdEmpresa;
                    cf.NumeroPDV = Sistema.NumeroTerminal;

                    if (VendaAtual != null && VendaAtual.Iniciada)
                    {
                        cf.Placa = VendaAtual.PlacaVeiculo;
                        cf.Marca = VendaAtual.MarcaVeiculo;
                        cf.Motorista = VendaAtual.Motorista;
                        cf.KM = VendaAtual.Kilometragem;
                        cf.Horimetro = VendaAtual.Horimetro;
                    }
                    cartasFrete.Add(cf);
                }
            }

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.LogRestrito, "Vai adicionar o pagamento à operação");
            // The payment is attached to the first active operation in the same order used
            // throughout: sale, receipt, settlement, then swap. All class-specific holders are
            // passed, with the unused ones null.
            if (VendaAtual.Iniciada)
                Pagamento.AdicionarPagamento(VendaAtual, formaPgto, condicaoPgto, valorPgto, listCheques, detPgtoCartao, requisicao, cartasFrete);
            else if (ReceitaAtual != null)
                Pagamento.AdicionarPagamento(ReceitaAtual, formaPgto, condicaoPgto, valorPgto, listCheques, detPgtoCartao, requisicao, cartasFrete);
            else if (QuitacaoAtual != null)
                Pagamento.AdicionarPagamento(QuitacaoAtual, formaPgto, condicaoPgto, valorPgto, listCheques, detPgtoCartao, requisicao, cartasFrete);
            else if (TrocaFormasPgtoAtual != null)
                Pagamento.AdicionarPagamento(TrocaFormasPgtoAtual, formaPgto, condicaoPgto, valorPgto, listCheques, detPgtoCartao, requisicao, cartasFrete);

            CacheDados.gravaLogPaa("Retornando pagamento realizado");

            return true;
        }
    }
}
