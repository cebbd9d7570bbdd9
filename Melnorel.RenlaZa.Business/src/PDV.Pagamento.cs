/*
 * Records one payment against whichever operation is active in PDV. The candidates, checked in
 * this order, are the started sale (VendaAtual), the receipt (ReceitaAtual), the settlement
 * (QuitacaoAtual) and the payment-form swap (TrocaFormasPgtoAtual). RealizarPagamento first runs
 * the general checks: finalization identity, user and operation permissions, the value ceiling and
 * a one-time fiscal integrator query. It then branches on the payment form's Classe and collects
 * the extra data that form needs: card detail, cheques, a requisition with crediário parcels, or
 * freight letters. Any refusal shows a message and returns false. When all checks pass, the
 * gathered objects and the possibly adjusted value go to Pagamento.AdicionarPagamento for the
 * active operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Iesi.Collections.Generic;


namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        #region Pagamentos

        /// <summary>
        /// Returns true only after the payment has been handed to Pagamento.AdicionarPagamento.
        /// Every early exit returns false, usually after a message to the user. The value argument
        /// can be rewritten along the way: the MFE call takes it by ref, and TEF results replace it
        /// with the authorized amount. The later steps therefore always use the adjusted value.
        /// </summary>
        public static bool RealizarPagamento(Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, PagamentoEfetuadoSistemaIntegrado pgtoSistemaIntegrado, Double valorPgto, bool verificarPermissaoPagamento)
        {
            // A sale payment that covers the remaining balance finishes the sale, so the
            // responsible employee must be identified first. For example, with SaldoAPagar 50.00,
            // a payment of 50.00 or more triggers the check, while 30.00 does not.
            if(VendaAtual.Iniciada && VendaAtual.TipoVenda == TiposVenda.Venda && valorPgto >= VendaAtual.SaldoAPagar && !Funcionario.ValidarIdentificacaoFuncionarioResponsavelFinalizacaoVenda())
                return false;

            // This check runs for every operation type. The per-user check below only runs for
            // certain sale types.
            if(!VerificarPermissaoOutrasFormasPagto(formaPgto.Classe))
                return false;

            // The per-user permission check is skipped while the automatic fiscal coupon is
            // printing, and it is also skipped for receipts, settlements and swaps.
            if(VendaAtual.Iniciada && !CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF)
            {
                if(VendaAtual.TipoVenda == TiposVenda.Venda ||
                    VendaAtual.TipoVenda == TiposVenda.ConsumoProprio ||
                    VendaAtual.TipoVenda == TiposVenda.Perda ||
                    VendaAtual.TipoVenda == TiposVenda.NFPaulista ||
                    VendaAtual.TipoVenda == TiposVenda.NFPaulistaDesconto)
                {
                    if(!Usuario.ValidarPermissaoUsuarioAtual_FormaPagamento(formaPgto.Classe))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Forma de pagamento não permitida para o usuário atual ({0})", Sistema.UsuarioAtual.Login), TiposMensagem.Alerta);
                        return false;
                    }
                }
            }

            // Only the objects that match the chosen payment class get filled in below. The rest
            // stay null and are passed to AdicionarPagamento as null.
            DetalhePagamentoCartao detalhePgtoCartao = null;
            List<Data.Cheque> cheques = null;
            Data.Requisicao requisicao = null;
            List<Data.CartaFrete> cartas = null;

            // An ordered set keeps the crediário parcels in the order they were split. It is only
            // attached to the requisition when the class is Crediario.
            Iesi.Collections.Generic.ISet<ParcelaCrediario> parcelasCrediario = new OrderedSet<ParcelaCrediario>();

            // The caller can turn off this operation-level check through
            // verificarPermissaoPagamento. The user-level check above still applies in that case.
            if(verificarPermissaoPagamento && !PermitirFormaPagamentoOperacao(formaPgto.Classe))
                return false;

            // The ceiling is inclusive: 999999.99 is accepted and 1000000.00 is rejected.
            if(valorPgto > 999999.99)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Valor de pagamento inválido", TiposMensagem.Alerta);
                return false;
            }

            // The fiscal integrator is queried at most once per sale.
            // ConsultouIntegradorFiscalVenda is set only after a successful query, so a failure
            // leaves it false and the query is tried again on the next payment.
            if(Sistema.IntegradorFiscalAtivo)
            {
                if(!ConsultouIntegradorFiscalVenda)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando Integrador Fiscal");
                    var resultadoConsultaIntegrador = ComunicacaoSAT.ConsultarIntegradorFiscalMFE();
                    if(!resultadoConsultaIntegrador.Sucesso)
                    {
                        // The status indicator is hidden on both the failure path and the success
                        // path, so it never stays on screen after the query.
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultadoConsultaIntegrador.Mensagem, TiposMensagem.Alerta);
                        return false;
                    }
                    ConsultouIntegradorFiscalVenda = true;
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }
            }

            // A payment already made in an integrated system takes priority over the class
            // branches below. Only its card detail is built, and none of the class-specific checks
            // run.
            if(pgtoSistemaIntegrado != null)
            {
                detalhePgtoCartao = Pagamento.CriarDetalhePgtoCartaoReferenteSistemaIntegrado(pgtoSistemaIntegrado.CodigoSistemaIntegrado, pgtoSistemaIntegrado.NSU);

                if(detalhePgtoCartao == null)
                    return false;
            }
            else if(formaPgto.Classe == ClassesFormaPagamento.Dinheiro)
            {
                // During a swap, cash must cover the whole swap amount on its own. For example,
                // with a swap total of 80.00, a cash entry of 50.00 is refused and 80.00 is
                // accepted.
                if(TrocaFormasPgtoAtual != null && valorPgto < TrocaFormasPgtoAtual.ValorTotal)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Na troca de formas de pagamento, a entrada de dinheiro não pode acontecer em conjunto com outras formas de pagamento.\r\n\r\nPortanto, para fazer uma troca recebendo dinheiro, faça a troca no valor exato do dinheiro recebido.");
                    return false;
                }
            }
            else if(formaPgto.Classe == ClassesFormaPagamento.CartaoPOS)
            {
                // Card POS payments are refused here when the active swap does not allow a card.
                if(TrocaFormasPgtoAtual != null && !Pagamento.VerificarPossibilidadeTrocaFormaPagamentoCartao())
                    return false;

                Data.Cartao cartao = null;
                string codigoAutorizacao = null;
                string nsuHost = null;
                // The parcel count starts at 1. It changes only if the MFE result or the parcel
                // prompt sets it.
                Int16 parcelas = 1;

                // A blank detail is created first. It is replaced by the MFE result when the
                // integrator is active, and then filled with card, TEF type and parcels below.
                detalhePgtoCartao = new DetalhePagamentoCartao();

                if(Sistema.IntegradorFiscalAtivo)
                {
                    // EnviarPagamentoMFE takes valorPgto by ref, so the card selection and
                    // everything after it use the value the integrator returned.
                    var resultadoMFE = ComunicacaoSAT.EnviarPagamentoMFE(VendaAtual, ref valorPgto, formaPgto.Classe);
                    if(!resultadoMFE.Sucesso)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultadoMFE.Mensagem);
                        return false;
                    }
                    detalhePgtoCartao = resultadoMFE.Resultado as DetalhePagamentoCartao;
                    parcelas = detalhePgtoCartao.NumeroParcelas;
                }
                
                // When consolidated POS values are set, no card is selected and no parcel or
                // permission check runs here. The card stays null, and TipoPagamentoTEF falls back
                // to Padrao.
                if(!Sistema.InformarValoresConsolidadosPagamentosPOS)
                {
                    // SelecionarCartaoLista also returns the authorization code and host NSU the
                    // operator typed. A null card means the operator cancelled the selection.
                    cartao = Cartao.SelecionarCartaoLista("Deseja realmente cancelar o pagamento com cartão?", null, true, 0, valorPgto, out codigoAutorizacao, true, out nsuHost);
                    if(cartao == null)
                        return false;

                    if(TrocaFormasPgtoAtual != null && !Pagamento.ValidarTrocaFormaPagamentoCartao(cartao))
                        return false;

                    // The parcel prompt only appears when the integrator is off. With the
                    // integrator active, the parcel count comes from the MFE result instead.
                    if(cartao.TipoOperacao == TiposCartao.Parcelado && !Sistema.IntegradorFiscalAtivo)
                    {
                        RetornoComunicacaoUsuario retornoParcelas;

                        Boolean flag = false;
                        // The prompt repeats until it returns Sucesso or the operator confirms the
                        // cancellation. Answering no to the cancel question sets flag and asks for
                        // the parcels again.
                        do
                        {
                            flag = false;
                            retornoParcelas = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Pagamento com Cartão POS", "Informe o número de parcelas", false, 0, 1, 24, 1, 2, true, false, 1, false);
                            if(retornoParcelas.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                            {
                                if(CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o pagamento com cartão?", TiposMensagem.Pergunta))
                                    return false;
                                else
                                    flag = true;
                            }
                        }
                        while(flag);

                        if(retornoParcelas.Resultado != TiposRetornoComunicacaoUsuario.Sucesso || retornoParcelas.Conteudo == null)
                            return false;

                        // The typed content is converted through its string form to Int16 and
                        // becomes the parcel count stored in the card detail.
                        parcelas = retornoParcelas.Conteudo.ToString().ToInt16();
                    }

                    // Parcelado maps to Parcelado and Debito maps to Debito. Any other operation
                    // type is validated as Padrao.
                    TiposPagamentoTEF tipoPagamentoCartao = cartao.TipoOperacao == TiposCartao.Parcelado ? TiposPagamentoTEF.Parcelado : cartao.TipoOperacao == TiposCartao.Debito ? TiposPagamentoTEF.Debito : TiposPagamentoTEF.Padrao;
                    if(!Pagamento.ValidarPermissaoPagamentoCartao(TiposTEF.Embedded, tipoPagamentoCartao, parcelas))
                        return false;
                }

                // These fields are set on every POS path, and they overwrite any card, TEF type or
                // parcel count that came from the MFE result.
                detalhePgtoCartao.Cartao = cartao;
                detalhePgtoCartao.TipoTEF = TiposTEF.Embedded;
                detalhePgtoCartao.NumeroParcelas = parcelas;
                detalhePgtoCartao.CartaoDefinitivoIdentificado = true;
                detalhePgtoCartao.TipoPagamentoTEF = cartao != null ? Cartao.ConverterTipoCartaoEmTipoPagamentoTEF(cartao.TipoOperacao) : TiposPagamentoTEF.Padrao;

                // The values typed during card selection fill the authorization code and host NSU
                // only when the MFE result left them blank. A code supplied by MFE is kept.
                if(detalhePgtoCartao.CodigoAutorizacao.IsNullOrTrimEmpty() && !codigoAutorizacao.IsNullOrTrimEmpty())
                    detalhePgtoCartao.CodigoAutorizacao = codigoAutorizacao;
                if(detalhePgtoCartao.NSUHost.IsNullOrTrimEmpty() && !nsuHost.IsNullOrTrimEmpty())
                    detalhePgtoCartao.NSUHost = nsuHost;

            }
            else if(formaPgto.Classe == ClassesFormaPagamento.CartaoTEF)
            {
                DetalhePagamentoCartao detalhePagtoCartaoMFE = null;

                // There must be at least one registered card tied to a TEF manager before any TEF
                // transaction is attempted.
                if(Cartao.RecuperarQuantidadeCartoes(true, false) <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem cartões cadastrados ou os cartões não estão associados ao Gerenciador correto.\r\nCadastre o cartão corretamente no " + Util.RetaguardaNome + " ou selecione outra forma de pagamento.", TiposMensagem.Informacao);
                    return false;
                }

                if(!TEF.VerificarExistenciaAlgumTEFIniciado())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O TEF não foi inicializado corretamente", TiposMensagem.Informacao);
                    return false;
                }

                if(TrocaFormasPgtoAtual != null && !Pagamento.VerificarPossibilidadeTrocaFormaPagamentoCartao())
                    return false;

                bool tefPadraoIdentificado = false;

                // A null manager means none was selected, and the payment is abandoned without a
                // message.
                GerenciadorTEF gerenciadorTEFUtilizado = TEF.SelecionarGerenciadorTEF();
                if(gerenciadorTEFUtilizado == null)
                    return false;


                // ccf is the operation's document counter passed to the TEF transaction. For a
                // sale it is NumeroCOO, or the sale Id when NumeroCOO is not positive, and the ECF
                // is not queried.
                Int32 ccf = 0;
                if(VendaAtual.Iniciada)
                {
                    ccf = VendaAtual.NumeroCOO;
                    if(ccf <= 0)
                        ccf = VendaAtual.Id;

                    // For a sale with the integrator active, the payment is sent to MFE before the
                    // TEF transaction. valorPgto may change as a result, and the returned detail
                    // is kept for its reference ids.
                    if(Sistema.IntegradorFiscalAtivo)
                    {
                        var resultadoMFE = ComunicacaoSAT.EnviarPagamentoMFE(VendaAtual, ref valorPgto, formaPgto.Classe);
                        if(!resultadoMFE.Sucesso)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultadoMFE.Mensagem);
                            return false;
                        }
                        detalhePagtoCartaoMFE = resultadoMFE.Resultado as DetalhePagamentoCartao;
                    }
                }
                else if(ReceitaAtual != null)
                {
                    ccf = ReceitaAtual.NumeroCOO;
                    if(ccf <= 0)
                    {
                        // When the operation has no COO yet, the ECF counter is read and the next
                        // number is used. For example, a counter of 1234 gives ccf 1235. A counter
                        // of 0 falls back to the operation Id, and a failed read stops the
                        // payment.
                        if(!ComunicacaoECF.ObterContadorOrdemOperacao(ref ccf))
                            return false;

                        if(ccf > 0)
                            ccf = ccf + 1;
                        else
                            ccf = ReceitaAtual.Id;
                    }
                }
                else if(QuitacaoAtual != null)
                {
                    ccf = QuitacaoAtual.NumeroCOO;
                    if(ccf <= 0)
                    {
                        if(!ComunicacaoECF.ObterContadorOrdemOperacao(ref ccf))
                            return false;

                        if(ccf > 0)
                            ccf = ccf + 1;
                        else
                            ccf = QuitacaoAtual.Id;
                    }
                }
                else if(TrocaFormasPgtoAtual != null)
                {
                    ccf = TrocaFormasPgtoAtual.NumeroCOO;
                    if(ccf <= 0)
                    {
                        if(!ComunicacaoECF.ObterContadorOrdemOperacao(ref ccf))
                            return false;

                        if(ccf > 0)
                            ccf = ccf + 1;
                        else
                            ccf = TrocaFormasPgtoAtual.Id;
                    }
                }



                // The rest of the card flow branches on the selected manager's communication type.
                // Each branch must leave detalhePgtoCartao set, or return false.
                if(gerenciadorTEFUtilizado.TipoComunicacaoTEF == TiposComunicacaoTEF.CliSiTefDLL)
                {
                    // Each TEF communication type except Seicon needs its own license service
                    // before it can run.
                    if(!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.ExecucaoMetodosDLLCliSiTef))
                        return false;

                    TransacaoCliSiTef transacao = null;
                    // Only the sale branch passes the operation object, and the others pass null.
                    // The date passed is the operation's CPU start time.
                    if(VendaAtual.Iniciada)
                        tefPadraoIdentificado = realizarTransacaoCliSiTef(ccf, VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual, valorPgto, ref transacao);
                    else if(ReceitaAtual != null)
                        tefPadraoIdentificado = realizarTransacaoCliSiTef(ccf, ReceitaAtual.DataHoraCPU, null, valorPgto, ref transacao);
                    else if(QuitacaoAtual != null)
                        tefPadraoIdentificado = realizarTransacaoCliSiTef(ccf, QuitacaoAtual.DataHoraCPU, null, valorPgto, ref transacao);
                    else if(TrocaFormasPgtoAtual != null)
                        tefPadraoIdentificado = realizarTransacaoCliSiTef(ccf, TrocaFormasPgtoAtual.DataHoraCPU, null, valorPgto, ref transacao);

                    // A false result or a null transaction means nothing was authorized, so there
                    // is nothing to undo here.
                    if(!tefPadraoIdentificado || transacao == null)
                        return false;

                    // The transaction set is linked to the same operation that received the
                    // payment, using the same priority order.
                    if(VendaAtual.Iniciada)
                        ConjuntoTransacoesCliSiTef.Venda = VendaAtual;
                    else if(ReceitaAtual != null)
                        ConjuntoTransacoesCliSiTef.Receita = ReceitaAtual;
                    else if(QuitacaoAtual != null)
                        ConjuntoTransacoesCliSiTef.Quitacao = QuitacaoAtual;
                    else if(TrocaFormasPgtoAtual != null)
                        ConjuntoTransacoesCliSiTef.TrocaFormasPgto = TrocaFormasPgtoAtual;

                    // A transaction that carries a cheque authentication code is recorded under
                    // the default cheque payment form instead of the card form.
                    if(!transacao.CodigoAutenticacaoCheque.IsNullOrTrimEmpty())
                        formaPgto = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cheque);

                    // When the authorized amount is lower than requested and no discount was
                    // reported, the difference is treated as a discount. For example, 100.00
                    // requested and 95.00 authorized gives ValorDesconto 5.00, valorPgto becomes
                    // 95.00, and a 5.00 subtotal discount is applied to the sale.
                    if(transacao.ValorDesconto == 0 && transacao.Valor < valorPgto)
                        transacao.ValorDesconto = Math.Round(valorPgto - transacao.Valor, 2);

                    valorPgto = transacao.Valor;
                    if(transacao.ValorDesconto > 0)
                    {
                        if(VendaAtual.Iniciada)
                            Venda.ConcederDescontoSubtotal(VendaAtual, transacao.ValorDesconto, false);
                        else
                        {
                            // A discount is only allowed on a sale. Because the card transaction
                            // already happened, tratarFalhaPagamentoSiTef is called before
                            // returning.
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse pagamento com cartão gerou um desconto oferecido pela administradora. Porém, descontos são permitidos apenas em operações de venda.\r\nPor favor, selecione outra forma de pagamento.", TiposMensagem.Alerta);
                            tratarFalhaPagamentoSiTef();
                            return false;
                        }
                    }


                    // The permission check runs after the transaction, so a refusal also goes
                    // through tratarFalhaPagamentoSiTef.
                    if(!Pagamento.ValidarPermissaoPagamentoCartao(TiposTEF.CliSiTef, transacao.TipoPagamentoTEF, transacao.NumeroParcelas))
                    {
                        tratarFalhaPagamentoSiTef();
                        return false;
                    }

                    bool cartaoDefinitivoIdentificado = false;
                    bool precisouTentarNovamente = false;
                    bool tentarNovamente = false;
                    bool cancelar = false;
                    Data.Cartao cartaoIdentificado = null;
                    // The flags are reset on each pass. The loop repeats only when a swap rejects
                    // the identified card and the identification reported that it needed another
                    // attempt.
                    do
                    {
                        cartaoDefinitivoIdentificado = false;
                        precisouTentarNovamente = false;
                        tentarNovamente = false;
                        cancelar = false;

                        cartaoIdentificado = Cartao.IdentificarCartaoUtilizadoTEF(transacao, false, out cartaoDefinitivoIdentificado, out precisouTentarNovamente);

                        if(TrocaFormasPgtoAtual != null && cartaoIdentificado != null && cartaoDefinitivoIdentificado)
                            if(!Pagamento.ValidarTrocaFormaPagamentoCartao(cartaoIdentificado))
                            {
                                cancelar = true;
                                tentarNovamente = precisouTentarNovamente;
                            }
                    } while(tentarNovamente);

                    // Either no card matched the transaction or the swap rejected it. In both
                    // cases the transaction is undone through tratarFalhaPagamentoSiTef.
                    if(cartaoIdentificado == null || cancelar)
                    {
                        if(cartaoIdentificado == null)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado o cartão padrão do sistema.\r\nO pagamento será cancelado.", TiposMensagem.Informacao);

                        tratarFalhaPagamentoSiTef();
                        return false;
                    }

                    // The detail is built from the transaction and the identified card.
                    // CartaoDefinitivoIdentificado records whether the match was definitive.
                    detalhePgtoCartao = new DetalhePagamentoCartao(transacao, cartaoIdentificado, TiposTEF.CliSiTef, null);
                    detalhePgtoCartao.CartaoDefinitivoIdentificado = cartaoDefinitivoIdentificado;
                }
                else if(gerenciadorTEFUtilizado.TipoComunicacaoTEF == TiposComunicacaoTEF.TEFDiscado)
                {
                    if(!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.TEFDiscado))
                        return false;

                    // The payments already on the active operation are copied to a list so they
                    // can be checked for earlier cheques.
                    List<Data.Pagamento> pagamentosOperacao = null;
                    if(VendaAtual.Iniciada)
                        pagamentosOperacao = VendaAtual.Pagamentos.ToList();
                    else if(ReceitaAtual != null)
                        pagamentosOperacao = ReceitaAtual.Pagamentos.ToList();
                    else if(QuitacaoAtual != null)
                        pagamentosOperacao = QuitacaoAtual.Pagamentos.ToList();
                    else if(TrocaFormasPgtoAtual != null)
                        pagamentosOperacao = TrocaFormasPgtoAtual.Pagamentos.ToList();

                    bool existiuPgtoComChequeIdentificado = false;
                    // A card payment is refused when the operation already holds a cheque payment
                    // and ConsultaChequeTEF.cfg exists in the executable folder. Without that
                    // file, earlier cheques do not block the card.
                    foreach(var pgto in pagamentosOperacao)
                        if(pgto.FormaPagamento.Classe == ClassesFormaPagamento.Cheque && System.IO.File.Exists(System.IO.Path.Combine(Util.PastaExecutavel, "ConsultaChequeTEF.cfg")))
                            existiuPgtoComChequeIdentificado = true;

                    if(existiuPgtoComChequeIdentificado)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível realizar pagamentos com cheque e cartão na mesma " + (VendaAtual.Iniciada ? "venda" : "operação"), TiposMensagem.Advertencia);
                        return false;
                    }

                    // Both the activation check and the usage check below must pass before any
                    // transaction is started with the TEFDiscado manager.
                    if(!TEF.VerificarAtivacaoGerenciador(gerenciadorTEFUtilizado.GerenciadorTEFDiscadoCorrespondente, true))
                    {
                        return false;
                    }

                    string mensagemErro;
                    if(!TEF.VerificarPossibilidadeUtilizacaoGerenciador(gerenciadorTEFUtilizado.GerenciadorTEFDiscadoCorrespondente, valorPgto, VendaAtual, ReceitaAtual, out mensagemErro))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível efetuar esse pagamento:\r\n\r\n" + mensagemErro, TiposMensagem.Advertencia);
                        return false;
                    }

                    // The window is darkened while the transaction runs and restored right after,
                    // before the result is examined, so a null result does not leave it dark.
                    CacheDados.ComunicacaoUsuario.EscurecerJanela(true);
                    var transacaoResult = TEF.RealizarTransacaoCompraTEFDiscado(gerenciadorTEFUtilizado.GerenciadorTEFDiscadoCorrespondente, valorPgto, ccf, VendaAtual, ReceitaAtual);
                    CacheDados.ComunicacaoUsuario.DesfazerEscurecerJanela(true);
                    if(transacaoResult == null)
                    {
                        return false;
                    }
                    TransacaoTEFDiscado transacao = transacaoResult;
                    // The TEF screen message is shown whether or not the transaction was
                    // authorized.
                    TEF.ApresentarMensagemTelaTEFDiscado(transacao);
                    if(!transacao.Autorizada)
                    {
                        return false;
                    }

                    // Unlike the CliSiTefDLL branch, the discount here is subtracted from the
                    // requested value. For example, 100.00 with a 5.00 discount records 95.00.
                    // Outside a sale, the transaction is undone instead.
                    if(transacao.ValorDesconto > 0)
                    {
                        if(VendaAtual.Iniciada)
                        {
                            valorPgto = Math.Round(valorPgto - transacao.ValorDesconto, 2);
                            Venda.ConcederDescontoSubtotal(VendaAtual, transacao.ValorDesconto, false);
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse pagamento com cartão gerou um desconto oferecido pela administradora. Porém, descontos são permitidos apenas em operações de venda.\r\nPor favor, selecione outra forma de pagamento.", TiposMensagem.Alerta);
                            TEF.DesfazerTransacoesTEFDiscado(gerenciadorTEFUtilizado.GerenciadorTEFDiscadoCorrespondente, false);
                            return false;
                        }
                    }

                    Data.Cartao cartaoIdentificado = null;
                    bool cartaoDefinitivoIdentificado = true;
                    bool precisouTentarNovamente = false;
                    bool cancelar = false;
                    // The loop runs again in two cases: the operator declines to cancel a payment
                    // that cannot be reversed, or a swap rejected the card while a preferred
                    // payment mode was reported. Any other failure undoes the transactions and
                    // sets cancelar.
                    do
                    {
                        precisouTentarNovamente = false;
                        cancelar = false;

                        bool modalidadePagamentoPreferencial;
                        cartaoIdentificado = Cartao.IdentificarCartaoUtilizadoTEF(transacao, out modalidadePagamentoPreferencial);

                        bool apresentarMensagemCartaoPadraoNaoEncontrado = false;

                        if(TrocaFormasPgtoAtual != null && cartaoIdentificado != null && cartaoDefinitivoIdentificado)
                            if(!Pagamento.ValidarTrocaFormaPagamentoCartao(cartaoIdentificado))
                            {
                                apresentarMensagemCartaoPadraoNaoEncontrado = true;
                            }

                        if(cartaoIdentificado == null || apresentarMensagemCartaoPadraoNaoEncontrado)
                        {
                            // When no card matches and the manager's CodigoInterno is 6, the
                            // prompt tells the operator the payment cannot be reversed with the
                            // card administrator. Confirming the cancellation writes the event to
                            // both logs and the audit trail.
                            if(cartaoIdentificado == null && gerenciadorTEFUtilizado.GerenciadorTEFDiscadoCorrespondente.CodigoInterno == 6)
                            {
                                if(CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! O pagamento com " + gerenciadorTEFUtilizado.GerenciadorTEFDiscadoCorrespondente.Nome + " já foi efetuado e não pode ser cancelado junto à administradora do cartão.\r\n\r\nDeseja mesmo assim cancelar o pagamento no sistema?\r\n\r\nO pagamento já efetuado NÃO será estornado no cartão do cliente!", TiposMensagem.Alerta, false))
                                {
                                    cancelar = true;

                                    string strAvisoErro2 = "ATENÇÃO! Usuário cancelou o pagamento com " + gerenciadorTEFUtilizado.GerenciadorTEFDiscadoCorrespondente.Nome + ", mesmo sendo avisado que a transação não seria estornada no TEF";
                                    Util.GerarLog(TiposLog.PagamentoTEF, strAvisoErro2);
                                    Util.GerarLog(TiposLog.Geral, strAvisoErro2);
                                    Auditoria.Registrar(strAvisoErro2, OperacoesTrilhaAuditoria.PagamentoTEF);
                                }
                                else
                                    precisouTentarNovamente = true;
                            }
                            else
                            {
                                // For other managers, a swap rejection with a preferred payment
                                // mode retries the identification. Any other mismatch undoes the
                                // TEF transactions.
                                if(apresentarMensagemCartaoPadraoNaoEncontrado && modalidadePagamentoPreferencial)
                                {
                                    precisouTentarNovamente = true;
                                }
                                else
                                {
                                    TEF.DesfazerTransacoesTEFDiscado(gerenciadorTEFUtilizado.GerenciadorTEFDiscadoCorrespondente, false);
                                    cancelar = true;
                                }
                            }
                        }
                    } while(precisouTentarNovamente);

                    // The manager with CodigoInterno 6 skips this permission check. For all other
                    // managers, a refusal undoes the transactions before the method returns.
                    if(gerenciadorTEFUtilizado.GerenciadorTEFDiscadoCorrespondente.CodigoInterno != 6)
                    {
                        if(!Pagamento.ValidarPermissaoPagamentoCartao(TiposTEF.TEFDiscado, transacao.TipoPagamentoTEF, transacao.NumeroParcelas))
                        {
                            TEF.DesfazerTransacoesTEFDiscado(gerenciadorTEFUtilizado.GerenciadorTEFDiscadoCorrespondente, false);

                            cancelar = true;
                        }
                    }

                    if(cancelar)
                        return false;

                    // This constructor takes the TEFDiscado transaction as its fourth argument,
                    // where the CliSiTefDLL branch passes its transaction first.
                    detalhePgtoCartao = new DetalhePagamentoCartao(null, cartaoIdentificado, TiposTEF.TEFDiscado, transacao);
                    detalhePgtoCartao.CartaoDefinitivoIdentificado = cartaoDefinitivoIdentificado;
                }
                else if(gerenciadorTEFUtilizado.TipoComunicacaoTEF == TiposComunicacaoTEF.Seicon)
                {
                    // The responsible employee comes from the sale's opening attendant, or from
                    // the receipt's employee. When neither gives one, the current till's
                    // responsible person is used.
                    Melnorel.RenlaZa.Data.Funcionario responsavel = null;
                    if(VendaAtual.Iniciada)
                        responsavel = Venda.ObterAtendenteResponsavelAberturaVenda(VendaAtual, true);
                    else if(ReceitaAtual != null)
                        responsavel = ReceitaAtual.Funcionario;

                    if(responsavel == null)
                        responsavel = Sistema.UltimoCaixa.ResponsavelAtual;

                    // The Seicon branch needs a registered Seicon manager with a positive Id and
                    // an active card linked to it before the transaction runs.
                    if(CacheDados.GerenciadorTEFSeicon == null || CacheDados.GerenciadorTEFSeicon.Id <= 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado o cadastro do gerenciador Seicon.\r\nPor favor, entre em contato com a Melnorel.", TiposMensagem.Alerta);
                        return false;
                    }

                    Data.Cartao cartaoIdentificado = Cartao.RecuperarCartaoVinculadoSistemaPagamentoIntegrado(CacheDados.GerenciadorTEFSeicon.Id);
                    if(cartaoIdentificado == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado nenhum cartão cadastrado ativo vinculado ao gerenciador Seicon.\r\nPor favor, revise o cadastro de cartões no PFWin.", TiposMensagem.Alerta);
                        return false;
                    }

                    // A null result or an unapproved result abandons the payment. Nothing is
                    // undone on this path.
                    var transacaoRetorno = TEF.RealizarTransacaoSeicon(TiposTransacaoSeicon.Venda, valorPgto, ccf, responsavel);
                    if(transacaoRetorno == null || !transacaoRetorno.TransacaoAprovada)
                        return false;

                    detalhePgtoCartao = new DetalhePagamentoCartao(null, cartaoIdentificado, TiposTEF.CliSiTef, null, transacaoRetorno);
                    detalhePgtoCartao.CartaoDefinitivoIdentificado = true;
                    detalhePgtoCartao.Cartao = cartaoIdentificado;
                }
                else if(gerenciadorTEFUtilizado.TipoComunicacaoTEF == TiposComunicacaoTEF.DTEF)
                {
                    if(!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.DTEF))
                        return false;

                    // The DTEF branch follows the same steps as the CliSiTefDLL branch. It uses
                    // its own transaction set and calls tratarFalhaPagamentoDTEF before any exit
                    // that happens after the transaction.
                    TransacaoDTEF transacaoDTEF = null;
                    if(VendaAtual.Iniciada)
                        tefPadraoIdentificado = realizarTransacaoDTEF(ccf, VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual, valorPgto, ref transacaoDTEF);
                    else if(ReceitaAtual != null)
                        tefPadraoIdentificado = realizarTransacaoDTEF(ccf, ReceitaAtual.DataHoraCPU, null, valorPgto, ref transacaoDTEF);
                    else if(QuitacaoAtual != null)
                        tefPadraoIdentificado = realizarTransacaoDTEF(ccf, QuitacaoAtual.DataHoraCPU, null, valorPgto, ref transacaoDTEF);
                    else if(TrocaFormasPgtoAtual != null)
                        tefPadraoIdentificado = realizarTransacaoDTEF(ccf, TrocaFormasPgtoAtual.DataHoraCPU, null, valorPgto, ref transacaoDTEF);

                    if(!tefPadraoIdentificado || transacaoDTEF == null)
                        return false;

                    if(VendaAtual.Iniciada)
                        ConjuntoTransacoesDTEF.Venda = VendaAtual;
                    else if(ReceitaAtual != null)
                        ConjuntoTransacoesDTEF.Receita = ReceitaAtual;
                    else if(QuitacaoAtual != null)
                        ConjuntoTransacoesDTEF.Quitacao = QuitacaoAtual;
                    else if(TrocaFormasPgtoAtual != null)
                        ConjuntoTransacoesDTEF.TrocaFormasPgto = TrocaFormasPgtoAtual;

                    if(!transacaoDTEF.CodigoAutenticacaoCheque.IsNullOrTrimEmpty())
                        formaPgto = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cheque);

                    // The authorized amount replaces the requested one, and any shortfall becomes
                    // a subtotal discount, exactly as in the CliSiTefDLL branch.
                    if(transacaoDTEF.ValorDesconto == 0 && transacaoDTEF.Valor < valorPgto)
                        transacaoDTEF.ValorDesconto = Math.Round(valorPgto - transacaoDTEF.Valor, 2);

                    valorPgto = transacaoDTEF.Valor;
                    if(transacaoDTEF.ValorDesconto > 0)
                    {
                        if(VendaAtual.Iniciada)
                            Venda.ConcederDescontoSubtotal(VendaAtual, transacaoDTEF.ValorDesconto, false);
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse pagamento com cartão gerou um desconto oferecido pela administradora. Porém, descontos são permitidos apenas em operações de venda.\r\nPor favor, selecione outra forma de pagamento.", TiposMensagem.Alerta);
                            tratarFalhaPagamentoDTEF();
                            return false;
                        }
                    }


                    if(!Pagamento.ValidarPermissaoPagamentoCartao(TiposTEF.CliSiTef, transacaoDTEF.TipoPagamentoTEF, transacaoDTEF.NumeroParcelas))
                    {
                        tratarFalhaPagamentoDTEF();
                        return false;
                    }

                    bool cartaoDefinitivoIdentificado = false;
                    bool precisouTentarNovamente = false;
                    bool tentarNovamente = false;
                    bool cancelar = false;
                    Data.Cartao cartaoIdentificado = null;
                    do
                    {
                        cartaoDefinitivoIdentificado = false;
                        precisouTentarNovamente = false;
                        tentarNovamente = false;
                        cancelar = false;

                        cartaoIdentificado = Cartao.IdentificarCartaoUtilizadoTEF(transacaoDTEF, false, out cartaoDefinitivoIdentificado, out precisouTentarNovamente);

                        if(TrocaFormasPgtoAtual != null && cartaoIdentificado != null && cartaoDefinitivoIdentificado)
                            if(!Pagamento.ValidarTrocaFormaPagamentoCartao(cartaoIdentificado))
                            {
                                cancelar = true;
                                tentarNovamente = precisouTentarNovamente;
                            }
                    } while(tentarNovamente);

                    if(cartaoIdentificado == null || cancelar)
                    {
                        if(cartaoIdentificado == null)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado o cartão padrão do sistema.\r\nO pagamento será cancelado.", TiposMensagem.Informacao);

                        tratarFalhaPagamentoDTEF();
                        return false;
                    }

                    detalhePgtoCartao = new DetalhePagamentoCartao(transacaoDTEF, cartaoIdentificado);
                    detalhePgtoCartao.CartaoDefinitivoIdentificado = cartaoDefinitivoIdentificado;
                }
                else
                {
                    // An unrecognized communication type is logged and then thrown. This is the
                    // only exit from the method that neither returns true nor returns false.
                    string strMensagemErro = "Tipo de TEF desconhecido: " + gerenciadorTEFUtilizado.TipoComunicacaoTEF.ToString();
                    Util.GerarLog(TiposLog.Geral, "ERRO: " + strMensagemErro);
                    throw new Exception(strMensagemErro);
                }



                // When the integrator is active and an MFE detail was returned earlier, its client
                // reference id and SEFAZ payment id are copied onto the final card detail,
                // whichever TEF branch built it.
                if(Sistema.IntegradorFiscalAtivo)
                {
                    if(detalhePagtoCartaoMFE != null)
                    {
                        detalhePgtoCartao.IDReferenciaClientMIDe = detalhePagtoCartaoMFE.IDReferenciaClientMIDe;
                        detalhePgtoCartao.IDPagamentoSefazMFE = detalhePagtoCartaoMFE.IDPagamentoSefazMFE;
                    }
                }
            }
            else if(formaPgto.Classe == ClassesFormaPagamento.Cheque)
            {
                // The cheque selection is validated first. The cheque data then comes either from
                // a TEF cheque query or from manual entry.
                if(!tratarSelecaoFormaPgtoCheque(VendaAtual, valorPgto))
                    return false;

                // The TEF cheque query is used only when TEFDiscado is initialized and
                // ConsultaChequeTEF.cfg exists. Otherwise the operator types in the cheque
                // details.
                if(Sistema.TEFDiscadoInicializado && System.IO.File.Exists(System.IO.Path.Combine(Util.PastaExecutavel, "ConsultaChequeTEF.cfg")))
                {
                    bool existiuPgtoComCartaoIdentificado = false;
                    bool existiuPgtoComChequeIdentificado = false;

                    List<Data.Pagamento> pagamentosOperacao = null;
                    if(VendaAtual.Iniciada)
                        pagamentosOperacao = VendaAtual.Pagamentos.ToList();
                    else if(ReceitaAtual != null)
                        pagamentosOperacao = ReceitaAtual.Pagamentos.ToList();
                    else if(QuitacaoAtual != null)
                        pagamentosOperacao = QuitacaoAtual.Pagamentos.ToList();
                    else if(TrocaFormasPgtoAtual != null)
                        pagamentosOperacao = TrocaFormasPgtoAtual.Pagamentos.ToList();

                    // A TEF query cheque is refused when the operation already has a TEFDiscado
                    // card payment or another cheque. The card test is checked first for each
                    // payment.
                    foreach(var pgto in pagamentosOperacao)
                        if(pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFDiscado)
                            existiuPgtoComCartaoIdentificado = true;
                        else if(pgto.FormaPagamento.Classe == ClassesFormaPagamento.Cheque && System.IO.File.Exists(System.IO.Path.Combine(Util.PastaExecutavel, "ConsultaChequeTEF.cfg")))
                            existiuPgtoComChequeIdentificado = true;

                    if(existiuPgtoComCartaoIdentificado)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível realizar pagamentos com cheque e cartão na mesma " + (VendaAtual.Iniciada ? "venda" : "operação"), TiposMensagem.Advertencia);
                        return false;
                    }

                    if(existiuPgtoComChequeIdentificado)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível realizar dois pagamentos com cheque na mesma " + (VendaAtual.Iniciada ? "venda" : "operação"), TiposMensagem.Advertencia);
                        return false;
                    }


                    GerenciadorTEFDiscado gerenciadorTEFUtilizado = TEF.DefinirGerenciadorTEFDiscadoUtilizado();
                    if(gerenciadorTEFUtilizado == null)
                        return false;


                    // The COO of the active operation is used when it is positive. Otherwise the
                    // ECF counter plus one is used, so a counter of 0 gives 1. This branch never
                    // falls back to the operation Id.
                    Int32 ccf = 0;
                    if(VendaAtual.Iniciada)
                        ccf = VendaAtual.NumeroCOO;
                    else if(ReceitaAtual != null)
                        ccf = ReceitaAtual.NumeroCOO;
                    else if(QuitacaoAtual != null)
                        ccf = QuitacaoAtual.NumeroCOO;
                    else if(TrocaFormasPgtoAtual != null)
                        ccf = TrocaFormasPgtoAtual.NumeroCOO;

                    if(ccf <= 0)
                    {
                        if(!ComunicacaoECF.ObterContadorOrdemOperacao(ref ccf))
                            return false;

                        ccf = ccf + 1;
                    }

                    if(!TEF.VerificarAtivacaoGerenciador(gerenciadorTEFUtilizado, true))
                    {
                        return false;
                    }

                    CacheDados.ComunicacaoUsuario.EscurecerJanela(true);
                    TransacaoTEFDiscado transacao = TEF.RealizarTransacaoConsultaChequeTEFDiscado(gerenciadorTEFUtilizado, valorPgto, ccf);
                    CacheDados.ComunicacaoUsuario.DesfazerEscurecerJanela(true);
                    if(transacao == null)
                        return false;

                    TEF.ApresentarMensagemTelaTEFDiscado(transacao);
                    if(!transacao.Autorizada)
                        return false;

                    // The bank code from the transaction is looked up as an Int32 id. An unknown
                    // bank undoes the TEF transaction before returning.
                    Data.Banco banco = Banco.RecuperarPorId(transacao.Banco.ToInt32());
                    if(banco == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Banco desconhecido: {0}", transacao.Banco), TiposMensagem.Informacao);
                        TEF.DesfazerTransacoesTEFDiscado(gerenciadorTEFUtilizado, false);
                        return false;
                    }

                    // The queried cheque is marked as consulted through TEF with the Retido
                    // status. It is dated with the current till's movement date and tagged with
                    // its terminal and shift.
                    Data.Cheque cheque = new Data.Cheque();
                    cheque.ConsultadoAtravesTEF = true;
                    cheque.Banco = banco;
                    // The bank fields are converted through ToInt64 before being stringified, so
                    // leading zeros are not kept. SubstringEx is then applied with 6, 10 and 8.
                    cheque.Agencia = transacao.Agencia.ToInt64().ToString().SubstringEx(6);
                    cheque.ContaCorrente = transacao.ContaCorrente.ToInt64().ToString().SubstringEx(10);
                    cheque.DataDeposito = transacao.DataCheque;
                    cheque.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                    cheque.NumeroCheque = transacao.NumeroCheque.ToInt64().ToString().SubstringEx(8);
                    cheque.NumeroPDV = Sistema.UltimoCaixa.NumeroPDV;
                    cheque.Turno = Sistema.UltimoCaixa.Turno;
                    cheque.Valor = transacao.Valor;
                    cheque.Situacao = SituacoesCheque.Retido;
                    cheque.CPF_CNPJ_Titular = transacao.CPF_CNPJ_Cheque;
                    cheque.IdEmpresa = Sistema.IdEmpresa;
                    // The responsible person's CPF/CNPJ is filled only for a started sale whose
                    // person has a non-blank document number.
                    if(VendaAtual.Iniciada && VendaAtual.ObterPessoaVenda != null && !VendaAtual.ObterPessoaVenda.NumeroCPFCNPJ.IsNullOrTrimEmpty())
                        cheque.CPF_CNPJ_Responsavel = VendaAtual.ObterPessoaVenda.NumeroCPFCNPJ;


                    cheques = new List<Data.Cheque>();
                    cheques.Add(cheque);
                }
                else
                {
                    // Manual entry returns the list of cheques for the given condition and value.
                    // A null or empty list means the entry was abandoned.
                    cheques = Cheque.SolicitarDadosCheques(condicaoPgto, valorPgto);
                    if(cheques.IsNullOrEmpty())
                        return false;
                }

                // Both the queried path and the manual path end with the check that the client may
                // use cheques.
                if(!Cheque.ValidarPermissaoClienteUtilizacaoCheque(cheques))
                    return false;
            }
            else if(formaPgto.Classe == ClassesFormaPagamento.NotaPrazo || formaPgto.Classe == ClassesFormaPagamento.Crediario)
            {
                // Nota a Prazo must cover the whole net sale total. For example, 60.00 against a
                // 100.00 total is refused. Crediário can be partial.
                if(valorPgto < VendaAtual.ValorTotalLiquido && formaPgto.Classe == ClassesFormaPagamento.NotaPrazo)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido efetuar pagamento parcial com Nota a Prazo", TiposMensagem.Informacao);
                    return false;
                }

                if(!Cliente.VerificarSeVendaPossuiClientePrazo(VendaAtual, false))
                    return false;

                // A positive value in this profile turns on the credit authorization check. The
                // value is passed through as its argument, and the sale's remaining balance and
                // current payments are included.
                Int32 tecladoAlfanumerico = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TecladoAlfanumericoHabilitadoSolicitarAno).ToInt32();

                if(tecladoAlfanumerico > 0 && !Cliente.VerificarAutorizacaoUtilizacaoCredito(TiposCredito.NotaPrazo, tecladoAlfanumerico, VendaAtual.SaldoAPagar, VendaAtual, null, null, VendaAtual.Pagamentos.ToList()))
                    return false;

                bool clientePodeComprarPrazo;
                // clientePodeComprarPrazo is used later, to decide whether a Nota a Prazo sale
                // asks for confirmation.
                if(!Cliente.ValidarSubtipoPagamentoPrazo(VendaAtual.Cliente as Data.Cliente, out clientePodeComprarPrazo))
                    return false;

                if(formaPgto.Classe == ClassesFormaPagamento.Crediario)
                {
                    // Defaults are one parcel every 30 days. These are the initial values shown in
                    // the prompts.
                    Int32 numeroParcelas = 1, periodicidade = 30;
                    short stage = 1;
                    RetornoComunicacaoUsuario resultado = null;
                    // Separate parcel limits apply depending on whether the sale contains fuel
                    // items. The limit that matches the sale is the one enforced below.
                    Int32 limiteMaximoParcelasCredNF = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LimiteMaximoParcelasCredNF).ToInt32();
                    Int32 limiteMaximoParcelasCredNFCombustivel = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LimiteMaximoParcelasCredNFCombustivel).ToInt32();
                    Boolean vendaContemItensCombustivel = Venda.VerificarSeVendaContemItensCombustivel(VendaAtual);
                    if(vendaContemItensCombustivel && limiteMaximoParcelasCredNFCombustivel == 0) //não permite crediário
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Crediário não permitido nas vendas de combustível.", TiposMensagem.Advertencia);
                        return false;
                    }
                    else if(!vendaContemItensCombustivel && limiteMaximoParcelasCredNF == 0) //não permite crediário
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Crediário não permitido nas vendas de produto/serviço.", TiposMensagem.Advertencia);
                        return false;
                    }
                    // The loop walks through three stages: parcel count, days between parcels, and
                    // parcel split. It ends when stage passes 3. Atras steps back one stage, and
                    // an invalid entry keeps the current stage.
                    do
                    {
                        if(stage == 1)
                        {
                            resultado = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Crediário", "Número de parcelas", false, 0, 1, 12, 1, 2, false, false, numeroParcelas, false);

                            if(resultado.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                            {
                                numeroParcelas = Convert.ToInt32((resultado.Conteudo));

                                // A count above the applicable limit only shows a message and
                                // stays on stage 1. For example, with a limit of 6, entering 8
                                // asks again.
                                if(vendaContemItensCombustivel && numeroParcelas > limiteMaximoParcelasCredNFCombustivel)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Número de parcelas maior que o permitido para vendas de combustível (máximo de {0} parcelas).",
                                        limiteMaximoParcelasCredNFCombustivel), TiposMensagem.Advertencia);
                                else if(!vendaContemItensCombustivel && numeroParcelas > limiteMaximoParcelasCredNF)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Número de parcelas maior que o permitido (máximo de {0} parcelas).", limiteMaximoParcelasCredNF), TiposMensagem.Advertencia);
                                else if(numeroParcelas <= 0)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Número de parcelas inválido.", TiposMensagem.Advertencia);
                                else
                                    stage += 1;
                            }
                        }

                        if(stage == 2)
                        {
                            resultado = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Crediário", "Dias entre as parcelas", false, 0, 1, 30, 1, 2, false, true, periodicidade, false);
                            if(resultado.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                            {
                                periodicidade = Convert.ToInt32((resultado.Conteudo));
                                // The periodicity must fall between 1 and 30 days inclusive, or
                                // stage 2 is repeated.
                                if(periodicidade <= 0 || periodicidade > 30)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Periodicidade inválida. Por favor, informe um valor entre 1 e 30.");
                                }
                                else
                                    stage += 1;
                            }
                            else if(resultado.Resultado == TiposRetornoComunicacaoUsuario.Atras)
                                stage -= 1;
                        }

                        if(stage == 3)
                        {
                            // The split screen returns the parcels for the value, count and
                            // periodicity. Each parcel is stamped with the company, set to open,
                            // and rounded to two decimals before being added to the set.
                            resultado = CacheDados.ComunicacaoUsuario.SolicitarDesdobramentoParcelasCrediario(valorPgto, numeroParcelas, periodicidade);
                            if(resultado.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                            {
                                stage += 1;

                                foreach(var parcela in resultado.Conteudo as List<ParcelaCrediario>)
                                {
                                    parcela.EmpresaId = Sistema.Empresa.Id;
                                    parcela.Situacao = SituacoesNotaPrazo.Aberta;
                                    parcela.Valor = Math.Round(parcela.Valor, 2);
                                    parcelasCrediario.Add(parcela);
                                }
                            }
                            else
                            {
                                // A failed split goes back to stage 2. Resultado is forced to
                                // Atras so the cancel question below is not asked.
                                stage -= 1;
                                resultado.Resultado = TiposRetornoComunicacaoUsuario.Atras;
                            }
                        }

                        // Cancelar in stage 1 or 2 asks for confirmation. Answering no repeats the
                        // same stage.
                        if(resultado.Resultado == TiposRetornoComunicacaoUsuario.Cancelar
                            && CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o pagamento em Crediário?", TiposMensagem.Pergunta))
                            return false;
                    } while(stage <= 3);
                }

                // Perda/consumo próprio operations confirm the net total instead of the prazo
                // confirmation.
                if(RegistrandoOperacaoPerdaOuConsumoProprio)
                {
                    if(!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Confirma o lançamento de Consumo Próprio no valor de " + VendaAtual.ValorTotalLiquido.ToString("c") + "?", TiposMensagem.Pergunta, true))
                        return false;
                }
                else
                {
                    // The prazo confirmation is asked only for Nota a Prazo when
                    // ValidarSubtipoPagamentoPrazo reported that the client cannot buy on credit.
                    if(!clientePodeComprarPrazo && formaPgto.Classe == ClassesFormaPagamento.NotaPrazo && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Confirma a venda a prazo para o cliente " + VendaAtual.Cliente.Nome + "?", TiposMensagem.Pergunta, true))
                        return false;
                }

                // The requisition is built for both Nota a Prazo and Crediário, using the sale's
                // till, client and conveniado and the final payment value.
                requisicao = new Melnorel.RenlaZa.Data.Requisicao();
                requisicao.EmpresaId = Sistema.IdEmpresa;
                requisicao.DataMovimento = VendaAtual.Caixa.DataMovimento;
                requisicao.DataInclusao = DateTime.Today;
                requisicao.NumeroPDV = VendaAtual.Caixa.NumeroPDV;
                requisicao.Valor = valorPgto;
                requisicao.Situacao = SituacoesNotaPrazo.Aberta;
                requisicao.Cliente = VendaAtual.Cliente as Data.Cliente;
                requisicao.Conveniado = VendaAtual.Conveniado;

                if(!VendaAtual.PlacaVeiculo.IsNullOrTrimEmpty())
                {
                    // Hyphens are removed from the vehicle plate and surrounding spaces are
                    // trimmed before storing it.
                    requisicao.Placa = VendaAtual.PlacaVeiculo.Replace("-", "").Trim();
                }

                if(formaPgto.Classe == ClassesFormaPagamento.Crediario)
                    requisicao.Parcelas = parcelasCrediario;


            }
            else if(formaPgto.Classe == ClassesFormaPagamento.CartaFrete)
            {
                // A non-success result from the freight letter screen abandons the payment.
                RetornoComunicacaoUsuario retornoCartasFrete = CacheDados.ComunicacaoUsuario.SolicitarDadosCartaFrete(valorPgto);

                if(retornoCartasFrete.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                    return false;

                cartas = new List<Data.CartaFrete>();

                // Each letter is stamped with the till's movement date and shift, open status, the
                // company and the terminal number. Vehicle data from the sale is copied only when
                // a sale is started.
                foreach(var carta in retornoCartasFrete.Conteudo as List<Data.CartaFrete>)
                {
                    carta.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                    carta.Turno = Sistema.UltimoCaixa.Turno;
                    carta.Situacao = SituacoesNotaPrazo.Aberta;
                    carta.EmpresaId = Sistema.IdEmpresa;
                    carta.NumeroPDV = Sistema.NumeroTerminal;
                    if(VendaAtual != null && VendaAtual.Iniciada)
                    {
                        carta.Placa = VendaAtual.PlacaVeiculo;
                        carta.Marca = VendaAtual.MarcaVeiculo;
                        carta.Motorista = VendaAtual.Motorista;
                        carta.KM = VendaAtual.Kilometragem;
                    }
                    cartas.Add(carta);
                }
            }

            if(Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Geral, "Vai adicionar o pagamento à operação");

            // The payment goes to the first active operation, using the same priority order as
            // every branch above. If none of the four is active, nothing is added and true is
            // still returned.
            if(VendaAtual.Iniciada)
                Pagamento.AdicionarPagamento(VendaAtual, formaPgto, condicaoPgto, valorPgto, cheques, detalhePgtoCartao, requisicao, cartas);
            else if(ReceitaAtual != null)
                Pagamento.AdicionarPagamento(ReceitaAtual, formaPgto, condicaoPgto, valorPgto, cheques, detalhePgtoCartao, requisicao, cartas);
            else if(QuitacaoAtual != null)
                Pagamento.AdicionarPagamento(QuitacaoAtual, formaPgto, condicaoPgto, valorPgto, cheques, detalhePgtoCartao, requisicao, cartas);
            else if(TrocaFormasPgtoAtual != null)
                Pagamento.AdicionarPagamento(TrocaFormasPgtoAtual, formaPgto, condicaoPgto, valorPgto, cheques, detalhePgtoCartao, requisicao, cartas);

            return true;
        }



        #endregion
    }
}
