/*
 * Builds a menu of actions for the row selected in the recent-entries grid and then runs the one
 * the operator picks. The options depend on what the row holds (a sale, a credit/advance, or a
 * revenue entry), the screen mode, system flags and the state of the sale's fiscal documents. Menu
 * and dispatch are linked only by the numeric id of each ItemListaOpcoes. One id can carry several
 * labels, such as the different reprint texts under id 1, and a case may branch again on the row's
 * data. Most actions re-fetch the sale by Id, put it back on the row and refresh the labels,
 * counters and row notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes;
using Ookii.Dialogs.Wpf;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaUltimosLancamentos : UserControl
    {
        #region Eventos dos Controles

        /// <summary>
        /// Fills itensLista from nested eligibility checks, shows nothing but a warning when the
        /// list is empty, and otherwise shows the list and switches on the chosen Id. Every label
        /// added under a given id must be something the matching case below can handle for that
        /// row.
        /// </summary>
        private void buttonOpcoes_Click(object sender, RoutedEventArgs e)
        {
            //Abre a lista de opções para o item selecionado, caso exista algo a ser feito
            List<ItemListaOpcoes> itensLista = new List<ItemListaOpcoes>();
            // The row is read as LancamentoGenerico; any other item type, or no selection, gives
            // null and falls through to the "no options" message.
            LancamentoGenerico lancamentoSelecionado = dataGridUltimosLancamentos.SelectedItem as LancamentoGenerico;
            RetornoComunicacaoUsuario ret;

            // A row with a sale takes precedence: the credit/advance and revenue branches are only
            // tried when Venda is null.
            if (lancamentoSelecionado != null && lancamentoSelecionado.Venda != null)
            {
                // In the sales-history mode only view, reprint and e-mail are offered, and only
                // outside the PDA app. The remaining modes use the fiscal-document options in the
                // else branch.
                if (ModoFuncionamentoTela == ModosFuncionamentoTelaLancamentos.HistoricoVendas)
                {
                    if (!CacheDados.ExecutandoAplicativoPDA)
                    {
                        // DadosObtidosPFWin blocks all three history options, as do a cancelled or
                        // blocked sale and consultation mode.
                        if (!DadosObtidosPFWin && lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Cancelada &&
                            lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Bloqueada && !Sistema.ModoConsulta)
                        {
                            itensLista.Add(new ItemListaOpcoes(8, "Visualização do cupom (na tela)"));
                        }

                        // Reprint additionally needs a connected printer and a client version
                        // other than VersaoClientePadraoNacional.
                        if (!DadosObtidosPFWin && !Sistema.VersaoClientePadraoNacional && Sistema.ExisteImpressoraConectada &&
                            lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Cancelada && lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Bloqueada
                            && !Sistema.ModoConsulta)
                        {

                            itensLista.Add(new ItemListaOpcoes(1, "Reimpressão do comprovante"));
                        }

                        // The e-mail option (id 15) changes its label by document type. NFC-e, CF
                        // and NF-e get one, and any other type gets none in this mode. All three
                        // also require e-mail sending to be configured.
                        if (!DadosObtidosPFWin && lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Cancelada && lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Bloqueada
                            && !Sistema.ModoConsulta)
                        {
                            if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                            {
                                if (Sistema.EnvioEmailConfigurado)
                                {
                                    itensLista.Add(new ItemListaOpcoes(15, "Envio do comprovante (Danfe) por e-mail"));
                                }
                            }
                            else if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CF)
                            {
                                if (Sistema.EnvioEmailConfigurado)
                                {
                                    itensLista.Add(new ItemListaOpcoes(15, "Envio do extrato por e-mail"));
                                }
                            }
                            else if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe)
                            {
                                if (Sistema.EnvioEmailConfigurado)
                                {
                                    itensLista.Add(new ItemListaOpcoes(15, "Envio do comprovante por e-mail"));
                                }
                            }
                        }
                    }
                }
                else
                {
                    //N.F.S-e
                    if (Sistema.NFSeAtiva)
                    {
                        //Caso a venda poder receber uma emissão de RPS
                        if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                        {
                            // The NFS-e branch offers either a status refresh or a resend, never
                            // both. The first branch is taken while the RPS is registered (with or
                            // without errors) or its cancellation is pending or registered with
                            // errors.
                            Data.NFSe rps = lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFSe;

                            // Example: an RPS whose processing is Rejeitado and whose cancellation
                            // is in its original state skips this test. For a finalized sale it
                            // reaches the resend branch below.
                            if (rps.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Registrado || rps.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.RegistradoComErros 
                                || rps.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.RegistradoComErros|| rps.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.AguardandoRetorno)
                            {
                                itensLista.Add(new ItemListaOpcoes(4, "Atualização da situação do RPS"));
                            }
                            else if (rps.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Rejeitado && lancamentoSelecionado.Venda.Situacao == SituacoesVenda.Finalizada)
                            {
                                // Id 4 is also used for the NFC-e rejected-note action. Case 4
                                // tells them apart by TipoDocumentoFiscal.
                                itensLista.Add(new ItemListaOpcoes(4, "Reenvio do documento para autorização"));
                                // Id 12 is added alongside id 4 only when the business rule allows
                                // a new RPS number. Both ids lead to reenviarRPSRejeitado and
                                // differ only in its flag.
                                if (Business.NFSe.PermitirTrocarNumeroRPSRejeitado())
                                    itensLista.Add(new ItemListaOpcoes(12, "Reenvio do documento para autorização (trocar número)"));
                            }
                        }
                    }

                    //N.F.C-e
                    if (Sistema.NFCeAtiva)
                    {
                        //Caso a venda poder receber uma emissão de NFC-e
                        if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                        {
                            // The else-if chain picks a single NFC-e action. A note still in
                            // transit (Enviada, Recebida, ErroComConsulta) gets a refresh, and
                            // that wins even if its cancellation or generation state would also
                            // qualify.
                            Data.NFCe nota = lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFCe;

                            if (nota.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.Enviada || nota.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.Recebida ||
                                nota.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.ErroComConsulta)
                            {
                                itensLista.Add(new ItemListaOpcoes(10, "Atualização da situação da NFC-e"));
                            }
                            else if (lancamentoSelecionado.Venda.Situacao == SituacoesVenda.Cancelada && nota.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.RejeitadaComErro)
                            {
                                // A cancellation resend is offered only when the sale is already
                                // cancelled and the cancellation authorization came back
                                // RejeitadaComErro.
                                itensLista.Add(new ItemListaOpcoes(11, "Reenvio do cancelamento da NFC-e"));
                            }
                            else if (nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Rejeitada && lancamentoSelecionado.Venda.Situacao == SituacoesVenda.Finalizada)
                            {
                                // The two labels under id 4 lead to the same code: case 4 calls
                                // SubstituirNotaRejeitada for any NFC-e, whichever label was
                                // shown.
                                if (CacheDados.EmitirNFCePeloMIDe)
                                    itensLista.Add(new ItemListaOpcoes(4, "Reenvio do documento para autorização"));
                                else
                                    itensLista.Add(new ItemListaOpcoes(4, "Substituição do documento"));
                            }
                        }
                    }

                    // The NF-e options apply only when the sale has a NotaFiscal. Id 14 (status
                    // query) is added for any such note, authorized or not.
                    if (Sistema.NFeAtiva)
                    {
                        if (lancamentoSelecionado.Venda.NotaFiscal != null)
                        {
                            // An authorized note, or consultation mode, skips straight to id 14.
                            if (lancamentoSelecionado.Venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Autorizada && !Sistema.ModoConsulta)
                            {
                                // A missing profile value counts as "N", so the NaoImpressa path
                                // below stays closed unless the profile explicitly holds "S" (any
                                // case).
                                string bla = Perfil.RecuperarConteudoPerfilEmpresa(PerfilEmpresaRetaguarda.PermitirDesmarcarIgnorarNaoImpressaoNFePdv) ?? "N";

                                //Se a venda foi finalizada e é passível de emissão de nota caso a N.F no P.Win esteja emitida de forma síncrona e a nfs-e esteja Negada
                                if (lancamentoSelecionado.Venda.Situacao == SituacoesVenda.Finalizada && (lancamentoSelecionado.Venda.NotaFiscal.StatusPFWin == StatusNfPfWin.Negada ||
                                    (lancamentoSelecionado.Venda.NotaFiscal.StatusPFWin == StatusNfPfWin.NaoImpressa && bla.Equals("S", StringComparison.OrdinalIgnoreCase))))
                                {
                                    // The label tells the operator whether an existing refused
                                    // note will be removed first. Case 13 applies the same Negada
                                    // test to decide whether to cancel or exclude before issuing.
                                    if (lancamentoSelecionado.Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Negada)
                                        itensLista.Add(new ItemListaOpcoes(13, "Emissão de nova NF-e"));
                                    else
                                        itensLista.Add(new ItemListaOpcoes(13, "Exclusão da NF-e recusada e emissão de nova NF-e"));
                                }
                                else
                                {
                                    //Não permite a emissão da nota de uma venda cancelada ou com nota autorizada
                                    if (lancamentoSelecionado.Venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Negada)
                                    {
                                        //Caso a venda poder receber uma nota, ela estiver negada E as configs do cliente não estiveram trafegando sempre para negada
                                        if (lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Cancelada && lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Bloqueada)
                                            itensLista.Add(new ItemListaOpcoes(2, "Reimpressão do DANFE"));

                                        // Cancellation (id 3) is withheld for CFe sales even when
                                        // the note is not Negada.
                                        if (lancamentoSelecionado.Venda.TipoDocumentoFiscal != TiposDocumentoFiscal.CFe)
                                            itensLista.Add(new ItemListaOpcoes(3, "Cancelamento da NF-e"));
                                    }
                                }
                            }

                            itensLista.Add(new ItemListaOpcoes(14, "Consulta da situação da NF-e"));
                        }
                    }

                    // The screen for documents in an alert state shows only the fiscal fixes
                    // above. Linking, viewing, reprint, payment query, customer change,
                    // cancellation and vouchers are added only in the other modes.
                    if (ModoFuncionamentoTela != ModosFuncionamentoTelaLancamentos.GerenciamentoDocumentosFiscaisEmSituacaoAlerta)
                    {
                        // Linking a sale to an NF-e is possible for NF-e and CF sales, and for
                        // NFC-e only when the business rule allows it. Sales with service items
                        // never get it.
                        if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe || lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CF
                             || (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe && Business.NFCe.PermiteAcobertarNFCe))
                        {
                            //Caso a venda poder receber uma nota
                            if (lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Cancelada && lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Bloqueada &&
                                !Business.Venda.VerificarSeVendaContemItensServico(lancamentoSelecionado.Venda) && !Sistema.ModoConsulta)
                            {
                                // Without a note the option is a first link. With an Autorizada or
                                // Negada note it is a link to a new NF-e. Any other note state
                                // adds nothing, so a note still in process cannot be replaced from
                                // here.
                                if (lancamentoSelecionado.Venda.NotaFiscal == null)
                                    itensLista.Add(new ItemListaOpcoes(5, "Vinculação da venda a uma NF-e"));
                                else if (lancamentoSelecionado.Venda.NotaFiscal != null && (lancamentoSelecionado.Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Autorizada ||
                                         lancamentoSelecionado.Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Negada))
                                    itensLista.Add(new ItemListaOpcoes(5, "Vinculação da venda a uma nova NF-e"));
                            }
                        }

                        //Quando não é venda de funcionário e não ta cancelada
                        if (lancamentoSelecionado.Venda.TipoVenda != TiposVenda.VendaDeFuncionario && lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Cancelada
                            && lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Bloqueada && !Sistema.ModoConsulta)
                        {
                            // The on-screen view is offered for every sale type except employee
                            // sales.
                            itensLista.Add(new ItemListaOpcoes(8, "Visualização do cupom (na tela)"));
                        }

                        if (lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Cancelada && lancamentoSelecionado.Venda.Situacao != SituacoesVenda.Bloqueada &&
                            !Sistema.ModoConsulta)
                        {
                            // Employee sales get only a plain reprint and never the e-mail option.
                            // The other branches pick reprint and e-mail labels by document type.
                            if (lancamentoSelecionado.Venda.TipoVenda == TiposVenda.VendaDeFuncionario)
                            {
                                if (Sistema.ExisteImpressoraConectada)
                                    itensLista.Add(new ItemListaOpcoes(1, "Reimpressão do comprovante"));
                            }
                            else if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                            {
                                if (Sistema.ExisteImpressoraConectada)
                                    itensLista.Add(new ItemListaOpcoes(1, "Reimpressão do comprovante (Danfe)"));

                                if (Sistema.EnvioEmailConfigurado)
                                    itensLista.Add(new ItemListaOpcoes(15, "Envio do comprovante (Danfe) por e-mail"));
                            }
                            else if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CF)
                            {
                                if (Sistema.ExisteImpressoraConectada)
                                    itensLista.Add(new ItemListaOpcoes(1, "Reimpressão do extrato"));

                                if (Sistema.EnvioEmailConfigurado)
                                    itensLista.Add(new ItemListaOpcoes(15, "Envio do extrato por e-mail"));
                            }
                            else if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                            {
                                // A cast is done for each property read. Reprint is offered only
                                // when the RPS was not rejected and its cancellation status is
                                // the original one, awaiting reply or registered with errors.
                                if (Sistema.ExisteImpressoraConectada && ((lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFSe).SituacaoProcessamentoRPS != SituacoesProcessamentoRPS.Rejeitado
                                    && ((lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFSe).SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.SituacaoOriginal
                                        || (lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFSe).SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.AguardandoRetorno
                                        || (lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFSe).SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.RegistradoComErros)))
                                {
                                    //So nao imprime aqui (de acordo com versao aprovada da especificacao) caso a situacao do cancelamento seja Confirmado, que sera impresso na reimpressao normal do documento
                                    itensLista.Add(new ItemListaOpcoes(1, "Reimpressão do comprovante"));
                                }
                            }
                            else
                            {
                                // This last branch covers every document type not matched above.
                                // It uses the same client-version restriction as the history mode.
                                if (!Sistema.VersaoClientePadraoNacional && Sistema.ExisteImpressoraConectada)
                                    itensLista.Add(new ItemListaOpcoes(1, "Reimpressão do cupom"));

                                if (Sistema.EnvioEmailConfigurado)
                                    itensLista.Add(new ItemListaOpcoes(15, "Envio do comprovante por e-mail"));
                            }
                        }

                        //Caso a configuração do gerenciador de cartão esteja para o QRBeltaro, dá a opção da consulta ao serviço
                        if (Sistema.QRBeltaroInicializado)
                           itensLista.Add(new ItemListaOpcoes(16, "Consultar pagamento QRBeltaro"));

                        //Venda de NF: se for NFCe precisa da hora para cancelar. Se for NFe tem que ser chamado na abertura do caixa
                        if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe && lancamentoSelecionado.Venda.Situacao == SituacoesVenda.Finalizada &&
                            Business.PDV.ContemPagamentoNotaPrazo(lancamentoSelecionado.Venda.Pagamentos.ToList()) && !Sistema.ModoConsulta && lancamentoSelecionado.Venda.TipoVenda != TiposVenda.VendaDeFuncionario)
                        {
                            itensLista.Add(new ItemListaOpcoes(6, "Troca de cliente da venda a prazo"));
                        }

                        //Se for uma venda que gerou documento fiscal possível de cancelamento (ou seja, NÃO é de NFe)
                        if (lancamentoSelecionado.Venda.TipoDocumentoFiscal != TiposDocumentoFiscal.NFe && lancamentoSelecionado.Venda.Situacao == SituacoesVenda.Finalizada)
                        {
                            if (lancamentoSelecionado.Venda.NotaFiscal != null)
                            {
                                // docEmissao is "2" or "1" by document type. While a loss or
                                // own-consumption operation is being registered, it is instead the
                                // text of that nature-of-operation id. It then matches "2" only if
                                // that id's text is exactly "2".
                                string docEmissao;
                                if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                                    docEmissao = Sistema.IDNaturezaOperacaoPerdaOuConsumoProprio.ToString();
                                else
                                    docEmissao = lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe || lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CF || lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe ? "2" : "1";

                                if (docEmissao == "2")
                                {
                                    // With docEmissao "2", a linked note must be authorized or
                                    // refused, in either Situacao or StatusPFWin, before
                                    // cancellation is offered. Notes in other states block it.
                                    if (lancamentoSelecionado.Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Autorizada || lancamentoSelecionado.Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Negada
                                         || lancamentoSelecionado.Venda.NotaFiscal.StatusPFWin == StatusNfPfWin.Negada)
                                        itensLista.Add(new ItemListaOpcoes(9, "Cancelamento da " + (lancamentoSelecionado.Venda.TipoVenda == TiposVenda.VendaDeFuncionario ? "operação" : "venda")));
                                }
                                else
                                    itensLista.Add(new ItemListaOpcoes(9, "Cancelamento da " + (lancamentoSelecionado.Venda.TipoVenda == TiposVenda.VendaDeFuncionario ? "operação" : "venda")));
                            }
                            else
                                itensLista.Add(new ItemListaOpcoes(9, "Cancelamento da " + (lancamentoSelecionado.Venda.TipoVenda == TiposVenda.VendaDeFuncionario ? "operação" : "venda")));
                        }

                        //Qdo a venda estiver finalizada, vai mostrando as opções dos ValesPromocao
                        if (lancamentoSelecionado.Venda.Situacao == SituacoesVenda.Finalizada && !Sistema.ModoConsulta && Sistema.ExisteImpressoraConectada)
                        {
                            // The promotion lookup runs once per screen instance. The two fields
                            // cache its answer, and later clicks reuse it without querying again.
                            if (!verificouPromocoesAtivas)
                            {
                                existemPromocoesAtivas = Business.Promocao.VerificarExistenciaPromocaoAtiva();
                                verificouPromocoesAtivas = true;
                            }

                            if (existemPromocoesAtivas)
                                itensLista.Add(new ItemListaOpcoes(7, "Impressão do(s) vale(s)"));
                        }
                    }
                }
            }
            else if (lancamentoSelecionado != null && lancamentoSelecionado.Haver != null && (lancamentoSelecionado.Haver.Tipo == TiposHaverAdiantamento.Haver || Util.IsNullOrEmpty(lancamentoSelecionado.Haver.ItensTroco)
                     || (lancamentoSelecionado.Haver.ItensTroco.Count == 1 && lancamentoSelecionado.Haver.ItensTroco.ElementAt(0).FormaTroco == FormasTroco.ContaCorrentePDV)))
            {
                itensLista.Add(new ItemListaOpcoes(1, "Impressão do Relatório Gerencial com os detalhes do " + (lancamentoSelecionado.Haver.Tipo == TiposHaverAdiantamento.Haver ? "Haver" : "Adiantamento")));
            }
            else if (lancamentoSelecionado != null && lancamentoSelecionado.Receita != null)
            {
                //Caso a venda seja de recarga de celular, cria a opção para imprimir os comprovantes não fiscais das recargas ligadas a venda de recarga de celular
                if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IntegracaoRecargaCelular)) > 0)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando detalhes da receita");
                    // The recharges are stored on the row's Receita. Case 1 then reads
                    // RecargasCelular from it, so this lookup must run before the menu is shown.
                    lancamentoSelecionado.Receita.RecargasCelular = Business.RecargaCelular.RecuperarRecargasCelularVinculadasReceita(lancamentoSelecionado.Receita);
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    if (!Util.IsNullOrEmpty(lancamentoSelecionado.Receita.RecargasCelular))
                    {
                        // Example: two recharges give "Impressão dos detalhes das recargas de
                        // celulares". One gives "Impressão dos detalhes da recarga de celular".
                        bool plural = lancamentoSelecionado.Receita.RecargasCelular.Count > 1;
                        itensLista.Add(new ItemListaOpcoes(1, string.Format("Impressão dos detalhes da{0} recarga{0} de celular{1}", plural ? "s" : string.Empty, plural ? "es" : string.Empty)));
                    }
                }
            }

            // An empty list covers every unmatched case, including no selection, and the handler
            // ends after the warning.
            if (Util.IsNullOrEmpty(itensLista))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem opções disponíveis para esse lançamento.", TiposMensagem.Atencao);
            }
            else
            {
                // Only a Cancelado result ends the handler here. Any other result is treated as a
                // selection, and its Conteudo is read as ItemListaOpcoes.
                ret = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Selecione a opção desejada:", itensLista, true, false);

                if (ret.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
                    return;

                switch ((ret.Conteudo as ItemListaOpcoes).Id)
                {
                    // Id 1 serves sales, credits/advances and recharges. The branches test the row
                    // in the same order as the menu builder, so the branch taken matches the label
                    // that was shown.
                    case 1://Reimpressão dos documentos
                    {
                        Data.Venda venda = null;

                        // In history mode with DadosObtidosPFWin the sale is fetched through the
                        // PFWin-specific method instead of by Id. That combination cannot come
                        // from the history menu itself, whose options all require
                        // DadosObtidosPFWin to be false.
                        if (ModoFuncionamentoTela == ModosFuncionamentoTelaLancamentos.HistoricoVendas && DadosObtidosPFWin)
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando venda");
                            venda = Business.Venda.RecuperarEnderecoClienteConveniadoVendaSelectDiretoPFWin(lancamentoSelecionado.Venda);
                            Business.Venda.ReimprimirCupom(venda, false, false);
                        }
                        else if (lancamentoSelecionado != null && lancamentoSelecionado.Venda != null)
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando " + (lancamentoSelecionado.Venda.TipoVenda == TiposVenda.VendaDeFuncionario ? "operação" : "venda"));
                            venda = Business.Venda.RecuperarPorId(lancamentoSelecionado.Venda.Id);

                            if (lancamentoSelecionado.Venda.TipoVenda == TiposVenda.VendaDeFuncionario)
                            {
                                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante");
                                // Finds the newest loss or own-consumption record tied to this
                                // sale, meaning the highest Id, and passes it with the re-fetched
                                // sale to the receipt printer. SingleOrDefault gives null when no
                                // record exists.
                                PerdaConsumoProprio crit = Sistema.Sessao.QueryOver<PerdaConsumoProprio>()
                                                                .Where(p => p.RegistroVendaRespectivo == lancamentoSelecionado.Venda)
                                                                .OrderBy(p => p.Id).Desc
                                                                .Take(1).SingleOrDefault();

                                Business.PDV.ImprimirComprovantesOperacaoPerdaOuConsumoProprio(venda, crit);
                            }
                            else
                            {
                                Business.Venda.ReimprimirCupom(venda, false, false);
                            }

                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        }
                        else if (lancamentoSelecionado != null && lancamentoSelecionado.Haver != null)
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial");
                            Business.Caixa.ImprimirRelatorioGerencialHaverAdiantamento(lancamentoSelecionado.Haver);
                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        }
                        else if (lancamentoSelecionado != null && lancamentoSelecionado.Receita != null && !Util.IsNullOrEmpty(lancamentoSelecionado.Receita.RecargasCelular))
                        {
                            Business.RecargaCelular.ImprimirRelatoriosGerenciaisRecargasCelulares(lancamentoSelecionado.Receita);
                        }

                        //Dá continuidade a mesma tela, caso o operador tenha escolhido esse item do menu
                        return;
                    }
                    case 2:
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Solicitando reimpressão do DANFE");
                        // The DANFE is printed from the note reloaded by Id, not from the copy
                        // held on the row.
                        NFModelo1 nota = Business.Venda.RecuperarNfModelo1PorId(lancamentoSelecionado.Venda.NotaFiscal.Id);
                        bool sucesso;
                        // The operation name is passed as text. Whatever message comes back is
                        // shown as is, and an empty one shows nothing.
                        string retorno = NotaFiscalEletronica.RealizarOperacaoNFe(nota, "imprimir_danfe", out sucesso);

                        if (!Util.IsNullOrEmpty(retorno))
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retorno);

                        break;
                    }
                    case 3:
                        // The false flag is the one difference from the call made for id 13 and
                        // for a Negada note under id 9.
                        solicitarCancelamentoOuExclusaoNFe(lancamentoSelecionado, false);
                        break;
                    // Id 4 branches on document type because the builder used it for both the
                    // NFS-e resend and the NFC-e replacement.
                    case 4:
                    {
                        //Caso a venda poder receber uma nova emissão e neste caso o número do RPS tenha que ser atualizado
                        if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                        {
                            //O número do RPS é atualizado no NFSe.GenerateData caso seja para emissão ou para cancelamento, porém sobreescrevendo o NUMRPS que está na nota
                            reenviarRPSRejeitado(lancamentoSelecionado, false);
                        }
                        else if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                        {

                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Solicitando a emissão de novo documento");
                            // The sale is reloaded before the replacement so that
                            // SubstituirNotaRejeitada works on current data. The reloaded object
                            // replaces the one on the row.
                            lancamentoSelecionado.Venda = Business.Venda.RecuperarPorId(lancamentoSelecionado.Venda.Id);

                            string errosEmissao;

                            bool sucesso = Business.NFCe.SubstituirNotaRejeitada(lancamentoSelecionado.Venda, out errosEmissao);

                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            // On success the alert list, the NFC-e status text, the row's number
                            // and status notifications and the document counter are all refreshed.
                            // These use the sale now on the row.
                            if (sucesso)
                            {
                                Business.NFCe.AtualizarListaPublicaIDsNotasEmSituacaoAlerta();
                                mostrarTextoSituacaoNFCeVenda(lancamentoSelecionado.Venda);
                                lancamentoSelecionado.NotificarAlteracaoNumeroDocumento();
                                lancamentoSelecionado.NotificarAlteracaoSituacaoDocumento();
                                atualizarFraseContagemDocumentos();

                                Data.NFCe nota = lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFCe;

                                // Success here only means a new document was produced. If that
                                // document was rejected too, the operator sees the reason, or
                                // "Desconhecido" when none was given.
                                if (nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Rejeitada)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A emissão do documento foi rejeitada." +
                                                                                       "\r\n\r\nMotivo: " + (nota.DescricaoMotivoRejeicao ?? "Desconhecido"),
                                                                                       TiposMensagem.Erro);
                                }
                            }
                            else
                            {
                                // The error details are appended only when they are not blank.
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro na emissão do documento" +
                                                                                   (Util.IsNullOrTrimEmpty(errosEmissao) ? string.Empty : "\r\n\r\n" + errosEmissao),
                                                                                   TiposMensagem.Erro);
                            }
                        }

                        break;
                    }
                    case 5:
                        // solicitarEmissaoNFe returning false ends the handler. Since nothing
                        // follows the switch, this has the same effect as the break.
                        if (!solicitarEmissaoNFe(lancamentoSelecionado))
                            return;

                        break;
                    case 6:
                    {
                        // Unlike most cases this uses RecuperarVenda rather than RecuperarPorId,
                        // and the fetched sale is what the customer-change screen edits.
                        Data.Venda venda = Business.Venda.RecuperarVenda(lancamentoSelecionado.Venda.Id);
                        string mensagemErro;

                        // A refusal with no message ends silently. Otherwise the message is shown
                        // as information before returning.
                        if (!Business.Cliente.VerificarPossibilidadeTrocaClienteVenda(venda, out mensagemErro))
                        {
                            if (!Util.IsNullOrTrimEmpty(mensagemErro))
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Informacao);

                            return;
                        }

                        ret = CacheDados.ComunicacaoUsuario.ApresentarTelaTrocaCliente(venda);

                        // Only an OK result replaces the row's sale with the one returned by the
                        // change screen.
                        if (ret.Resultado == TiposRetornoComunicacaoUsuario.OK)
                        {
                            lancamentoSelecionado.Venda = ret.Conteudo as Data.Venda;
                            // The remembered details row is reset to -1 before
                            // atualizarDadosLancamentoTela(false) runs.
                            ultimaLinhaDetalhesApresentados = -1;
                            atualizarDadosLancamentoTela(false);
                        }
                        break;
                    }
                    case 7:
                    {
                        Data.Venda venda = Business.Venda.RecuperarVenda(lancamentoSelecionado.Venda.Id);
                        // The true flag goes to the voucher printer together with the freshly
                        // loaded sale.
                        Business.Promocao.TratarImpressaoValesPromocoes(venda, true);
                        break;
                    }
                    case 8:
                    {
                        Data.Venda venda = null;
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando venda");
                        // The on-screen view uses the sale reloaded by Id, not the row's copy.
                        venda = Business.Venda.RecuperarPorId(lancamentoSelecionado.Venda.Id);
                        Business.Venda.ApresentarEspelhoCupomFiscal(venda);
                        break;
                    }
                    case 9:
                        // The sale is reloaded and written back to the row, so the checks below
                        // see its current state rather than the state the menu was built from.
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando " + (lancamentoSelecionado.Venda.TipoVenda == TiposVenda.VendaDeFuncionario ? "operação" : "venda"));
                        lancamentoSelecionado.Venda = Business.Venda.RecuperarPorId(lancamentoSelecionado.Venda.Id);

                        if (lancamentoSelecionado.Venda.TipoVenda == TiposVenda.VendaDeFuncionario)
                        {
                            // A blocked employee sale is switched to Finalizada in memory before
                            // validation. Other sale types keep their reloaded state.
                            if (lancamentoSelecionado.Venda.Situacao == SituacoesVenda.Bloqueada)
                                lancamentoSelecionado.Venda.Situacao = SituacoesVenda.Finalizada;
                        }

                        if (Business.Venda.ValidarPossibilidadeCancelarDocumentoFiscal(lancamentoSelecionado.Venda))
                        {
                            //Entra aqui caso esteja escondendo o grid para poder-se visualizar a nota através da atualização da situação
                            //que existem opções de configuração que impossibilitam isso com a tela aberta
                            EventoSairClick.Invoke();
                            CancelouVenda = Business.Venda.EfetuarCancelamentoVenda(lancamentoSelecionado.Venda, true, null);
                        }

                        // This check does not depend on the one above. A sale whose note has
                        // StatusPFWin Negada goes through the NF-e cancel/exclude flow as well,
                        // and can fire the exit event a second time.
                        if (lancamentoSelecionado.Venda.NotaFiscal != null && lancamentoSelecionado.Venda.NotaFiscal.StatusPFWin == StatusNfPfWin.Negada)
                        {
                            EventoSairClick.Invoke();

                            solicitarCancelamentoOuExclusaoNFe(lancamentoSelecionado, true);
                        }
                        break;
                    case 10:
                        // The builder adds id 10 only inside the NFC-e branch. The NF-e path below
                        // is therefore reached only if a sale of another type arrives here.
                        if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando situação da NFC-e");
                            lancamentoSelecionado.Venda = Business.Venda.RecuperarPorId(lancamentoSelecionado.Venda.Id);

                            bool houveErro;
                            string retornoConsultaMIDe;

                            Data.NFCe nota = lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFCe;
                            // The generation state is copied before the refresh so the code can
                            // tell whether the server reported anything new.
                            SituacoesAutorizacaoGeracaoNFCe situacaoOriginalAutorizacaoGeracao = nota.SituacaoAutorizacaoGeracao;
                            bool situacaoNaoModificada = false;

                            // CacheDados.EmitirNFCePeloMIDe picks which refresh method is called,
                            // and the document either returns replaces the one on the sale. Both
                            // report an error flag and a message.
                            if (CacheDados.EmitirNFCePeloMIDe)
                                lancamentoSelecionado.Venda.DocumentoFiscal = Business.NFCe.AtualizarSituacaoNotaAtravesConsultaMIDe(lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFCe, true, out houveErro, out retornoConsultaMIDe);
                            else
                                lancamentoSelecionado.Venda.DocumentoFiscal = Business.NFCe.AtualizarSituacaoNotaAtravesConsultaInvoicy(lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFCe, out houveErro, out retornoConsultaMIDe, atualizacaoAtravesTelaUltimosLancamentos: true);

                            // The state is compared through the nota reference taken before the
                            // call. "Unchanged" is reported only when there was no error and the
                            // two values match.
                            if (!houveErro && nota.SituacaoAutorizacaoGeracao == situacaoOriginalAutorizacaoGeracao)
                                situacaoNaoModificada = true;

                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            // When there is no error the screen is refreshed whether or not
                            // anything changed. The "try again later" note is added only when the
                            // state stayed the same.
                            if (!houveErro)
                            {
                                mostrarTextoSituacaoNFCeVenda(lancamentoSelecionado.Venda);
                                Business.NFCe.AtualizarListaPublicaIDsNotasEmSituacaoAlerta();
                                lancamentoSelecionado.NotificarAlteracaoSituacaoDocumento();
                                atualizarFraseContagemDocumentos();

                                if (situacaoNaoModificada)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A situação do documento continua inalterada no servidor." +
                                                                                       "\r\nConsulte novamente mais tarde.",
                                                                                       TiposMensagem.Atencao, "NFC-e");
                            }
                            else
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro na atualização da situação da NFC-e" +
                                                                            (Util.IsNullOrTrimEmpty(retornoConsultaMIDe) ? string.Empty : "\r\n\r\n" + retornoConsultaMIDe),
                                                                            TiposMensagem.Erro);
                            }
                        }
                        else
                        //Tipo de nota é NF-e, pq está num if mais acima
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando situação da NF-e");
                            // The note is reloaded by Id and queried with the "get" operation. The
                            // screen texts are updated only when a message came back and the note
                            // is Autorizada.
                            NFModelo1 nota = Business.Venda.RecuperarNfModelo1PorId(lancamentoSelecionado.Venda.NotaFiscal.Id);
                            bool sucesso;
                            string retorno = NotaFiscalEletronica.RealizarOperacaoNFe(nota, "get", out sucesso);

                            if (!Util.IsNullOrEmpty(retorno))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retorno, TiposMensagem.Informacao);

                                if (nota.Situacao == SituacoesNotaFiscal.Autorizada)
                                {
                                    textBlockNfEmitida.Text = definirTextoSituacaoNFVenda(nota);
                                    textBlockNfEmitida.Visibility = Visibility.Visible;

                                    textBlockChaveAcessoNFe.Text = "Chave de acesso: " + nota.ChaveAcessoNFe;
                                    textBlockChaveAcessoNFe.Visibility = Visibility.Visible;

                                    // The return-message line stays visible unless StatusPFWin is
                                    // EmitidaCorretamente. Its text is set either way.
                                    if (nota.StatusPFWin != StatusNfPfWin.EmitidaCorretamente)
                                        textBlockNfMsgRetorno.Visibility = Visibility.Visible;
                                    else
                                        textBlockNfMsgRetorno.Visibility = Visibility.Collapsed;

                                    textBlockNfMsgRetorno.Text = nota.MsgRetornoNfPFWin;

                                    lancamentoSelecionado.NotificarAlteracaoNF();
                                }
                            }
                        }
                        break;
                    case 11:
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Reenviando cancelamento da NFC-e");
                        lancamentoSelecionado.Venda = Business.Venda.RecuperarPorId(lancamentoSelecionado.Venda.Id);

                        string errosCancelamento;
                        bool houveErroGeralCancelamento;

                        // The cancellation is resent on the reloaded sale. A failure with blank
                        // details shows no message.
                        if (!Business.NFCe.CancelarNFCe(lancamentoSelecionado.Venda, true, out houveErroGeralCancelamento, out errosCancelamento))
                        {
                            if (!Util.IsNullOrTrimEmpty(errosCancelamento))
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível cancelar a NFC-e." +
                                                                                   (Util.IsNullOrTrimEmpty(errosCancelamento) ? string.Empty : "\r\n\r\nDetalhes: " + errosCancelamento),
                                                                                    TiposMensagem.Erro);
                        }

                        // The NFC-e status text is refreshed after any result, success or failure,
                        // before the status indicator is hidden.
                        mostrarTextoSituacaoNFCeVenda(lancamentoSelecionado.Venda);

                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                        break;
                    case 12://Reenvio do RPS com troca do número
                        // Same path as id 4 for NFS-e, but with the flag that asks for a new RPS
                        // number.
                        reenviarRPSRejeitado(lancamentoSelecionado, true);
                        break;
                    case 13:
                        //Caso a situação da nota seja negada o cancelamento não pode ocorrer
                        if (lancamentoSelecionado.Venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Negada)
                        {
                            string retConfigApagarNotaCriaOutra = Perfil.RecuperarConteudoPerfilEmpresa(PerfilEmpresaRetaguarda.PermitirApagarNotaCriarOutraPDV);

                            if (!Util.IsNullOrEmpty(retConfigApagarNotaCriaOutra) && retConfigApagarNotaCriaOutra.ToUpper().Equals("S"))
                            {
                                TrataNotaRecusada(lancamentoSelecionado);
                            }
                            else
                            {
                                solicitarCancelamentoOuExclusaoNFe(lancamentoSelecionado, true);
                            }
                        }


                        // Situacao is read again after the step above, so a note that the step
                        // left as Negada goes straight to a new emission in the same click. A note
                        // that was Negada from the start skips the step and is only reissued.
                        if (lancamentoSelecionado.Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Negada)
                        {
                            //Caso a venda poder receber uma nota, ela estiver negada
                            if (!solicitarEmissaoNFe(lancamentoSelecionado))
                            {
                                return;
                            }
                        }

                        break;
                    case 14:
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando situação da NF-e");
                        // Like the NF-e path of id 10, but the texts are updated for any state,
                        // not only Autorizada.
                        NFModelo1 nota2 = Business.Venda.RecuperarNfModelo1PorId(lancamentoSelecionado.Venda.NotaFiscal.Id);
                        bool sucesso2;
                        string retorno2 = NotaFiscalEletronica.RealizarOperacaoNFe(nota2, "get", out sucesso2);

                        if (!Util.IsNullOrEmpty(retorno2))
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retorno2, TiposMensagem.Informacao);

                            //Insere na venda a mesma informação que a N.F está conhecendo naquele momento (não trafega situação de finalizando)
                            lancamentoSelecionado.Venda.NotaFiscal.Situacao = nota2.Situacao;
                            lancamentoSelecionado.Venda.NotaFiscal.StatusPFWin = nota2.StatusPFWin;

                            textBlockNfEmitida.Text = definirTextoSituacaoNFVenda(nota2);
                            textBlockNfEmitida.Visibility = Visibility.Visible;

                            textBlockChaveAcessoNFe.Text = "Chave de acesso: " + nota2.ChaveAcessoNFe;
                            textBlockChaveAcessoNFe.Visibility = Visibility.Visible;

                            if (nota2.StatusPFWin != StatusNfPfWin.EmitidaCorretamente)
                                textBlockNfMsgRetorno.Visibility = Visibility.Visible;
                            else
                                textBlockNfMsgRetorno.Visibility = Visibility.Collapsed;

                            textBlockNfMsgRetorno.Text = nota2.MsgRetornoNfPFWin;

                            lancamentoSelecionado.NotificarAlteracaoNF();
                        }
                        break;
                    case 15:
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando dados da venda");
                        // The sale is reloaded before sending so the receipt reflects current
                        // data. The e-mail result is stored on the sale, and the last-send text is
                        // refreshed from it.
                        lancamentoSelecionado.Venda = Business.Venda.RecuperarPorId(lancamentoSelecionado.Venda.Id);

                        Data.EnvioEmail email = Business.Venda.EnviarEmailComprovanteVenda(lancamentoSelecionado.Venda, null, false, true);
                        lancamentoSelecionado.Venda.DadosBasicosUltimoEnvioEmailComprovante = email;
                        atualizarTextoSituacaoUltimoEmailEnviado(lancamentoSelecionado);

                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                        break;
                    case 16:
                    {
                        //Faz uma consulta sobre a situação do pagamento e grava atualizações na tabela de cartão (caso tenha mudado alguma informação)
                        Data.Venda venda = Business.Venda.RecuperarVenda(lancamentoSelecionado.Venda.Id);

                        string NSUHost = "";
                        int detPgtoId = 0;

                        foreach (var pgto in venda.Pagamentos)
                        {
                            if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.GerenciadorId == 19)
                            {
                                NSUHost = pgto.DetalhePgtoCartao.NSUHost;
                                detPgtoId = pgto.DetalhePgtoCartao.Id;

                                ConsultaSituacaoPgtoQRBeltaroResponse objRetornoConsultaSituacao = null;

                                // The card detail is reloaded from the session by its Id. The
                                // update is therefore saved on the persisted record rather than on
                                // the copy held by the payment.
                                var detPgto = Sistema.Sessao.QueryOver<DetalhePagamentoCartao>()
                                .Where(d => d.Id == detPgtoId)
                                .Take(1).SingleOrDefault();

                                ResultadoMetodo retorno = QrBeltaro.ConsultaSituacaoPagamentoQRBeltaro(NSUHost);

                                // A failed query leaves the record unchanged, and the loop moves
                                // on to the next payment.
                                if (retorno.Sucesso) 
                                {
                                    objRetornoConsultaSituacao = retorno.Resultado as ConsultaSituacaoPgtoQRBeltaroResponse;
                                    detPgto.SituacaoPgtoQRBeltaro = objRetornoConsultaSituacao.Dados.PaymentStatus.Name;
                                    Business.DAO.Salvar(detPgto);
                                }
                            }
                        }

                        // After all payments are processed the entry data and the payments grid
                        // are refreshed once, so saved status names appear on screen.
                        atualizarDadosLancamentoTela(true);
                        dataGridPagamentosLancamento.Items.Refresh();
                        break;
                    }

                }

            }
        }
        #endregion

    }

}
