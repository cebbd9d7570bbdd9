/*
 * Handles the sale screen's events and the helpers it starts in the background. Two low-priority
 * background threads set up the invoice helpers and refresh their alert messages, and each
 * releases its own database connection when it ends. Magnetic card reads go to the
 * customer/vehicle panel, the sale panel or the tab panel, in that order. The item-entry handler
 * checks quantity, unit price and total, switching the screen to the next field to fill before it
 * sells the item. Reopening a tab requires an attendant, then loads the tab's items as the current
 * sale.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Collections.Generic;

#region Melnorel 

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;

using CrystalDecisions.CrystalReports.Engine;
using System.Windows.Media;
using Bico = Melnorel.RenlaZa.Data.Bico;
using NFCe = Melnorel.RenlaZa.Data.NFCe;
using NFSe = Melnorel.RenlaZa.Data.NFSe;
#endregion

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    public partial class PDV : BaseWindow
    {
        #region Métodos de Iniciação Assíncrona

        /// <summary>
        /// Executa a inicialização assíncrona dos controles auxiliares de NFC-e
        /// </summary>
        private void executarInicializacaoAssincronaControlesAuxiliaresNFCe()
        {
            // Background, so the thread never keeps the process alive on exit; lowest priority, so
            // the setup competes as little as possible with the screen's own work.
            threadInicializacaoAssincronaControlesAuxiliaresNFCe = new Thread(iniciarControlesAuxiliaresNFCe);
            threadInicializacaoAssincronaControlesAuxiliaresNFCe.IsBackground = true;

            threadInicializacaoAssincronaControlesAuxiliaresNFCe.Priority = ThreadPriority.Lowest;
            threadInicializacaoAssincronaControlesAuxiliaresNFCe.Start();
        }

        private void iniciarControlesAuxiliaresNFCe()
        {
            // Logs the managed thread id at start and end so the two entries of this run can be
            // paired in the log.
            Util.GerarLog(TiposLog.Principal, "Inicializada thread de criação de controles auxiliares de NFC-e: ID " + Thread.CurrentThread.ManagedThreadId.ToString());

            CacheDados.ForcarLazyLoad = true;

            // Any failure is only logged, so a broken helper setup never ends the thread early and
            // the connection cleanup below always runs.
            try
            {
                Business.NFCe.IniciarControlesAuxiliares();
                atualizarMensagemAlertaSituacaoNFCe();
                atualizarMensagemAlertaValidadeCertificadoDigitalInvoiCy();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.NFCe, "ERRO na inicialização dos controles auxiliares de NFC-e: " + Util.GetExceptionDetails(ex));
            }

            // When each thread has its own database connection, this thread's connection is
            // dropped before the thread ends.
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                Sistema.Conexao.RemoverConexaoReferenteThreadAtual();

            Util.GerarLog(TiposLog.Principal, "Encerrando thread de criação de controles auxiliares de NFC-e: ID " + Thread.CurrentThread.ManagedThreadId.ToString());
        }

        /// <summary>
        /// Executa a inicialização assíncrona dos controles auxiliares de NFS-e
        /// </summary>
        private void executarInicializacaoAssincronaControlesAuxiliaresNFSe()
        {
            // Started the same way as the other invoice thread: background and lowest priority,
            // with no wait for it to finish.
            threadInicializacaoAssincronaControlesAuxiliaresNFSe = new Thread(iniciarControlesAuxiliaresNFSe);
            threadInicializacaoAssincronaControlesAuxiliaresNFSe.IsBackground = true;

            threadInicializacaoAssincronaControlesAuxiliaresNFSe.Priority = ThreadPriority.Lowest;
            threadInicializacaoAssincronaControlesAuxiliaresNFSe.Start();
        }

        private void iniciarControlesAuxiliaresNFSe()
        {
            Util.GerarLog(TiposLog.Principal, "Inicializada thread de criação de controles auxiliares de NFS-e: ID " + Thread.CurrentThread.ManagedThreadId.ToString());

            CacheDados.ForcarLazyLoad = true;

            try
            {
                Business.NFSe.IniciarControlesAuxiliares();
                atualizarMensagemAlertaSituacaoRPS();
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the sale screen keeps working without
                // these helpers.
                Util.GerarLog(TiposLog.Erros, "ERRO na inicialização dos controles auxiliares de NFS-e: " + Util.GetExceptionDetails(ex));
            }

            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                Sistema.Conexao.RemoverConexaoReferenteThreadAtual();

            Util.GerarLog(TiposLog.Principal, "Encerrando thread de criação de controles auxiliares de NFS-e: ID " + Thread.CurrentThread.ManagedThreadId.ToString());
        }

        #endregion

        /// <summary>
        /// Runs on every card read; a read that arrives while this window is not the active one is
        /// ignored.
        /// </summary>
        private void TelaPDV_EventoInformarLeituraCartaoMagnetico(string codigoCartao)
        {
            if (!IsActive)
                return; 

            // The customer/vehicle panel has first claim on the read; it returns Nenhum when it
            // does not want one.
            TiposEntidadePesquisada tiposEntidadePainelClienteConveniadoVeiculo = TelaPDV.PainelClienteConveniadoVeiculo.AceitarLeituraCartaoMagnetico();

            if (tiposEntidadePainelClienteConveniadoVeiculo != TiposEntidadePesquisada.Nenhum)
            {
                // The card code is passed as if typed and confirmed with Enter, so it follows the
                // same search path as keyboard input.
                PainelClienteConveniadoVeiculo_LocalizarEntidade(this, new LocalizarEntidadeEventArgs
                {
                    TipoEntidade = tiposEntidadePainelClienteConveniadoVeiculo,
                    Texto = codigoCartao,
                    Tecla = Key.Return
                });
            }
            else
            {
                // In the PDV application the sale panel gets the read next; if it takes it, the
                // handler stops here.
                if (CacheDados.ExecutandoAplicativoPDV)
                {
                    if (TelaPDV.PainelVenda.AceitarLeituraCartaoMagnetico())
                    {
                        PainelVenda_LocalizarEntidadeItemVenda(this, new LocalizarProdutoEventArgs
                        {
                            Texto = codigoCartao,
                            Tecla = Key.Return
                        });

                        return;
                    }
                }

                // In the PDA application the tab panel handles the code itself; a read that no
                // panel accepts is dropped.
                if (CacheDados.ExecutandoAplicativoPDA)
                {
                    if (TelaPDV.PainelPreConta.TratarLeituraCartaoMagnetico(codigoCartao))
                        return;
                }
            }
        }

        private void verificarRetaguardaPreparadaDeOlhoNoImposto()
        {
            // Only the PDV application restructures the tax-rate data.
            if (!CacheDados.ExecutandoAplicativoPDV)
                return;

            // The migration method is passed in as a delegate, so the business layer decides
            // whether and when the tables are copied.
            AliquotasImpostoTotal.DelegateMetodoMigrarAliquotas metodoMigrarAliquotas = AliquotasImpostoTotal_MigrarAliquotas;
            AliquotasImpostoTotal.ReestruturarDadosLeiDeOlhoNoImposto(metodoMigrarAliquotas);
        }

        private bool AliquotasImpostoTotal_MigrarAliquotas()
        {
            // Collects the replication error count; both copy calls add to it by reference.
            int qtdErros = 0;

            Replicador.Business.Replicador.IniciarRegistroConexaoAtual(Sistema.Sessao, Sistema.Conexao);
            Replicador.Business.Replicador.ProgressoReplicacaoInicial += Replicador_ProgressoReplicacaoInicial;
            
            // The second table is copied only when the first copy had no errors, and the method
            // reports success only when the final count is zero.
            Replicador.Business.Replicador.ReplicarTabelaPFWin("PERFIL_IBPT", "PERFIL_IBPT", ref qtdErros, false);

            if (qtdErros == 0)
                Replicador.Business.Replicador.ReplicarTabelaPFWin("ALIQUOTAS_IBPT", "ALIQUOTAS_IBPT", ref qtdErros, false);

            return qtdErros == 0;
        }

        private void PreConta_EventoApresentarPainelItensVendidos()
        {
            // In the PAA application the sold-items panel is left as it is.
            if (!CacheDados.ExecutandoAplicativoPAA)
                TelaPDV.AtualizarPainelItensVendidos();
        }

        /// <summary>
        /// Recupera uma ficha pré-conta
        /// </summary>
        private void PainelPreConta_RecuperarFicha(DadosFichaEncontrada dadosFicha)
        {
            // The same tab object is read through both ficha and dadosFicha.Ficha below.
            Data.FichaPreConta ficha = dadosFicha.Ficha;

            // Em caso de atendente nulo, continuar pedindo
            // isso porque geralmente estoura outra janela por cima desta tela 
            // e assim que fecha, chama a próxima rotina
            do
            {
                // When the profile is "s" and the tab already has items and a responsible
                // employee, that employee becomes the attendant without asking.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExigirFuncionarioSemLeituraNaTelaIdentificação) == "s")
                {
                    if (ficha.PreConta != null && dadosFicha.Ficha.PreConta.Itens.Count > 0 && ficha.PreConta.FuncionarioResponsavel != null)
                        concluirSelecaoAtendente(ficha.PreConta.FuncionarioResponsavel);
                }

                // Otherwise the operator is asked to identify the attendant.
                if (Business.PDV.DadosProximoItemVenda.Atendente == null)
                    solicitarIdentificacaoAtendente();

                if (Business.PDV.DadosProximoItemVenda.Atendente == null)
                {
                    // If the attendant is still missing, the operator chooses: Yes cancels the
                    // edit and flags the tab to return to its previous state; No repeats the loop.
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("A identificação do atendente é obrigatória.\r\n\r\nDeseja cancelar a edição dessa ficha?", TiposMensagem.PedidoConfirmacao))
                    {
                        dadosFicha.RetornarSituacaoAnteriorFicha = true;
                        return;
                    }
                }
            } while (Business.PDV.DadosProximoItemVenda.Atendente == null);

            if (CacheDados.ExecutandoAplicativoPDA)
                Business.PreConta.AtualizarDadosUltimoCaixaAberto();

            // The state of the tab when it was found decides the screen mode at the end.
            SituacoesFichaPreConta situacaoFichaEncontrada = dadosFicha.SituacaoFichaEncontrada;

            if (ficha.PreConta != null)
            {
                // A tab that already holds sale data is turned into a sale and loaded into both
                // the business layer and the screen, so its items continue as the current sale.
                Business.PreConta.ValidarEquivalenciaPropriedadesPreContaVenda();

                Data.Venda venda = Business.Venda.RecuperarVendaFromPreConta(ficha);

                Business.PDV.RecuperarVenda(venda);
                TelaPDV.RecuperarVenda(venda);

                // With lazy loading, the tab data is removed from the NHibernate session after the
                // copy, so the session stops tracking it.
                if (DAO.LazyLoad)
                    Sistema.Sessao.Evict(ficha.PreConta);
            }

            Business.PDV.FichaEmEdicao = ficha;
            // Records how many valid items the tab had before this edit began.
            Business.PDV.QtdItensValidosPreContaAntesEdicao = Business.FichaPreConta.ObterQuantidadeItensValidosPreConta(ficha);

            // A production-queue note is added only for a tab in the Iniciada state and only when
            // the production-queue printer profile is "s".
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConfigurarImpressoraLogicaFilaProducao) == "s" && situacaoFichaEncontrada == SituacoesFichaPreConta.Iniciada)
                FilaProducao.IncluirObservacaoPreConta();

            TelaPDV.AlterarInformacaoFichaEmEdicao(ficha);
            TelaPDV.PainelPreConta.Visibility = Visibility.Collapsed;
            
            // A tab in the Iniciada state opens in start-of-operation mode; any other state waits
            // for the next item.
            if (situacaoFichaEncontrada == SituacoesFichaPreConta.Iniciada)
                TelaPDV.ModoInicioOperacao();
            else
                TelaPDV.ModoAguardandoItemVenda(true);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Método utilizado quando detecta duplo enter no campo de código de produto
        /// </summary>
        private void painelVenda_EventoDuploEnterCampoCodigoItem()
        {
            // The PDA application ignores a double Enter.
            if (CacheDados.ExecutandoAplicativoPDA)
                return;

            // A started sale whose items are none of them in the Vendido state is cancelled
            // instead of going on to payment.
            if (Business.PDV.VendaAtual.Iniciada && !Util.IsNullOrEmpty(Business.PDV.VendaAtual.Itens))
            {
                bool existeItensVendidos = false;
                foreach (ItemVenda itemVendido in Business.PDV.VendaAtual.Itens)
                {
                    if (itemVendido.Situacao == SituacoesItemVenda.Vendido)
                    {
                        existeItensVendidos = true;
                        break;
                    }
                }

                if (!existeItensVendidos)
                {
                    // The false argument is passed on to CancelarUltimaVenda, and the handler
                    // returns without opening a menu.
                    CancelarUltimaVenda(false);
                    return;
                }
            }

            // Otherwise the double Enter acts like choosing the closing menu: the
            // loss/own-consumption one while that operation is being recorded, else the normal
            // sale one.
            if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                PainelMenuPrincipal_MenuClick(this, new MenuClickEventArgs(Menus.PerdaOuConsumoProprio));
            else
                PainelMenuPrincipal_MenuClick(this, new MenuClickEventArgs(Menus.RegistrarVenda));
        }

        /// <summary>
        /// Prepara a tela principal de pagamento para operação de cancelamento TEF
        /// </summary>
        public void PrepararTelaCancelamentoTEF()
        {
            // Opens the payment screen titled for terminal cancellation, passing 0 and nulls for
            // the remaining arguments.
            TelaPDV.ApresentarTelaPagamento(false, null, 0, true, false, null, null, "TEF - Cancelamento", null);
        }
        
        /// <summary>
        /// Delegate do TEF - Apresenta uma mensagem na tela
        /// </summary>
        /// <param name="mensagem">Mensagem</param>
        /// <param name="tipo">Tipo de mensagem</param>
        /// <param name="limparOutraMsg">Limpar outra mensagem de tipo diferente, caso exista</param>
        public void ApresentarMensagemTela(string mensagem, TiposMensagemTela tipo, bool limparOutraMsg)
        {
            // Progress messages go to a separate wait window; the screen's own message line is
            // cleared first so two messages never show at once.
            if (tipo == TiposMensagemTela.Progresso)
            {
                TelaPDV.LimparMensagemTela();
                AguardarProgresso.Exibir(this, "TEF", mensagem);
            }
            else
                TelaPDV.ApresentarMensagemTela(mensagem, (tipo == TiposMensagemTela.Alerta), limparOutraMsg);
        }

        /// <summary>
        /// Delegate do TEF - Limpa a mensagem da tela (de qualquer tipo)
        /// </summary>
        public void LimparMensagemTela()
        {
            // Clears both places a message can be shown: the wait window and the message line.
            AguardarProgresso.Ocultar();
            TelaPDV.LimparMensagemTela();
        }

        /// <summary>
        /// Delegate do TEF - Apresenta uma imagem na tela
        /// </summary>
        /// <param name="imagem">Imagem</param>
        public void ApresentarImagemTela(System.Drawing.Bitmap imagem)
        {
            // Forwards the bitmap from the payment terminal to the screen unchanged.
            TelaPDV.ApresentarImagemTela(imagem);
        }

        /// <summary>
        /// Delegate do TEF - Apresenta uma lista de logotipos das wallets da QRBeltaro
        /// </summary>
        /// <param name="linksLogotipos">URLs dos logotipos</param>
        public void ApresentarLogotiposWalletsQRBeltaro(List<string> linksLogotipos)
        {
            // Forwards the logo addresses to the screen unchanged.
            TelaPDV.ApresentarLogotiposWalletsQRBeltaro(linksLogotipos);
        }

        /// <summary>
        /// Called each time the operator confirms quantity, unit price or total of the item being
        /// entered; it either moves the screen to another field and returns, or validates and sells
        /// the item.
        /// </summary>
        private void PainelVenda_InformouDadosItem(object sender, InformouDadosItemEventArgs e)
        {
            string msgValidacao = string.Empty;

            bool validacaoOK = true;

            // Stays 0 unless the item is a nozzle (Bico); it is the key for the per-fuel profile
            // values.
            int idProdutoFinalCombustivel = 0;

            // The unit-price checks set this; Alerta lets the operator override a failure,
            // Bloqueadora does not.
            TipoInconsistencia inconsistencia = TipoInconsistencia.Bloqueadora;

            // The nozzle's tank supplies the fuel; when the tank has no fuel set, the tank's
            // product id is used instead.
            if (e.TipoEntidadeItemVenda == TiposEntidadeItemVenda.Bico)
                idProdutoFinalCombustivel = ((e.EntidadeItemVenda as Bico).Tanque.Combustivel != null ? (e.EntidadeItemVenda as Bico).Tanque.Combustivel.Id : (e.EntidadeItemVenda as Bico).Tanque.Produto.Id);

            if (e.DadoItemInformado == CamposItemVenda.Quantidade)
            {
                // A nozzle with zero quantity means the operator will give a value instead: if a
                // per-fuel maximum amount or maximum quantity is set, and this is neither a
                // calibration nor a loss/own-consumption entry, the unit price is asked for;
                // otherwise the total.
                if (e.TipoEntidadeItemVenda == TiposEntidadeItemVenda.Bico && e.Quantidade == 0)
                {
                    if ((Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.ValorMaximoReaisAbastecimento, idProdutoFinalCombustivel)) > 0 || Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.QuantidadeMaximaAbastecimento, idProdutoFinalCombustivel)) > 0) && TelaPDV.Situacao != SituacoesTelaPDV.RegistrandoAfericao && !Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                        TelaPDV.ModoAlteracaoPrecoUnitario();
                    else
                        TelaPDV.ModoAlteracaoValorTotalItem();

                    return;
                }

                // For every other item the quantity is validated; on failure validacaoOK stays
                // false and the handler falls through to show the message.
                validacaoOK = Business.PDV.ValidarQuantidadeItemVenda(e.TipoEntidadeItemVenda, e.EntidadeItemVenda, e.Quantidade, false, out msgValidacao);

                if (validacaoOK)
                {
                    if (e.TipoEntidadeItemVenda == TiposEntidadeItemVenda.Produto)
                    {
                        if (CacheDados.ExecutandoAplicativoPDV)
                        {
                            // In the PDV application a product whose unit price may be changed
                            // stops here so the operator can type the price.
                            if (Business.PDV.AlterarPrecoUnitarioProduto(e.PrecoEspecial))
                            {
                                TelaPDV.ModoAlteracaoPrecoUnitario();
                                return;
                            }
                        }

                        if (CacheDados.ExecutandoAplicativoPDA)
                        {
                            // In the PDA application the price field is offered only when a
                            // minimum or maximum unit price is set, the tab profile allows price
                            // editing, and the item has no special price.
                            bool valorMaximoEMinimoPDAPreenchidos = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMaximoUnitarioItemVendaPDA)) > 0 ||
                                                                    Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMinimoUnitarioItemVendaPDA)) > 0;

                            if (valorMaximoEMinimoPDAPreenchidos && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarEdicaoPrecoUnitarioPDAFichaPreConta) == "s" && !e.PrecoEspecial)
                            {
                                TelaPDV.ModoAlteracaoPrecoUnitario();
                                return;
                            }
                        }
                    }
                    else if (e.TipoEntidadeItemVenda == TiposEntidadeItemVenda.Combustivel && !Sistema.VersaoClientePadraoNacional && !e.PrecoEspecial)
                    {
                        if (CacheDados.ExecutandoAplicativoPDV)
                        {
                            bool valorMaximoEMinimoPDVPreenchidos = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMaximoUnitarioItemVendaPDV)) > 0 ||
                                                                    Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMinimoUnitarioItemVendaPDV)) > 0;

                            if (valorMaximoEMinimoPDVPreenchidos && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirAlterarPrecoUnitarioItensVenda) == "s" && !e.PrecoEspecial)
                            {
                                TelaPDV.ModoAlteracaoPrecoUnitario();
                                return;
                            }
                        }

                        if (CacheDados.ExecutandoAplicativoPDA)
                        {
                            bool valorMaximoEMinimoPDAPreenchidos = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMaximoUnitarioCombustivelPDA)) > 0 ||
                                                                    Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMinimoUnitarioCombustivelPDA)) > 0;

                            if (valorMaximoEMinimoPDAPreenchidos && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarEdicaoPrecoUnitarioPDAFichaPreConta) == "s" && !e.PrecoEspecial)
                            {
                                TelaPDV.ModoAlteracaoPrecoUnitario();
                                return;
                            }
                        }
                    }
                }
            }
            else if (e.DadoItemInformado == CamposItemVenda.PrecoUnitario)
            {
                // The entered price is checked against the cost price; an Alerta failure is shown
                // as a Yes/No question, and Yes accepts the price.
                validacaoOK = Business.PDV.ValidarPrecoUnitarioItemVenda(e.TipoEntidadeItemVenda, e.EntidadeItemVenda, e.PrecoUnitario, e.PrecoCusto, out msgValidacao, out inconsistencia);

                if (!validacaoOK  && inconsistencia == TipoInconsistencia.Alerta)
                {
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgValidacao, TiposMensagem.Atencao))
                        validacaoOK = true;
                }

                if (validacaoOK)
                {
                    TiposDescontoAcrescimo areaValorDescontoAcrescimoItem = TiposDescontoAcrescimo.Zero;
                    // The change from the original price is rounded to 3 places and split into
                    // type and amount: original 5.499, entered 5.29 gives a 0.209 discount;
                    // entered 5.60 gives -0.101, stored as a 0.101 increase.
                    double valorDescontoAcrescimoItem = Math.Round(e.PrecoUnitarioOriginal - e.PrecoUnitario, 3);

                    if (valorDescontoAcrescimoItem > 0)
                        areaValorDescontoAcrescimoItem = TiposDescontoAcrescimo.Desconto;
                    else if (valorDescontoAcrescimoItem < 0)
                    {
                        areaValorDescontoAcrescimoItem = TiposDescontoAcrescimo.Acrescimo;
                        valorDescontoAcrescimoItem *= -1;
                    }

                    validacaoOK = Business.PDV.ValidarDescontoAcrescimoItemVenda(e.TipoEntidadeItemVenda, e.EntidadeItemVenda, e.PrecoUnitarioOriginal, areaValorDescontoAcrescimoItem,
                                                                         valorDescontoAcrescimoItem, out msgValidacao);

                    // When that check passes, the item is written to the screen with the new price
                    // and its discount or increase.
                    if (validacaoOK)
                        TelaPDV.AtribuirItemVenda(e.TipoEntidadeItemVenda, e.EntidadeItemVenda, e.Quantidade, e.PrecoUnitario, e.PrecoCusto, areaValorDescontoAcrescimoItem,
                                                   valorDescontoAcrescimoItem, TelaPDV.PainelVenda.PrecoUnitarioFaturamento, e.ModoIdentificacao);
                }

                // For a nozzle, a valid price is followed by the total field, and the item is not
                // sold yet.
                if (validacaoOK && e.TipoEntidadeItemVenda == TiposEntidadeItemVenda.Bico)
                {
                    TelaPDV.ModoAlteracaoValorTotalItem();
                    return;
                }
            }

            // This step runs when the total was entered, or when the earlier checks passed.
            if (e.DadoItemInformado == CamposItemVenda.ValorTotal || validacaoOK)
            {
                // A nozzle with a zero total returns to the quantity field, so the nozzle flow
                // moves between quantity and total until one of them is filled.
                if (e.DadoItemInformado == CamposItemVenda.ValorTotal && e.TipoEntidadeItemVenda == TiposEntidadeItemVenda.Bico && e.ValorTotal == 0)
                {
                    TelaPDV.ModoAlteracaoQuantidade();
                    return;
                }

                // With no total given, the total is checked from quantity and unit price;
                // otherwise the given total itself is checked.
                if (e.ValorTotal <= 0 && e.DadoItemInformado != CamposItemVenda.ValorTotal)
                    validacaoOK = Business.PDV.ValidarValorTotalItemVenda(e.TipoEntidadeItemVenda, e.EntidadeItemVenda, e.Quantidade, e.PrecoUnitario, out msgValidacao);
                else
                    validacaoOK = Business.PDV.ValidarValorTotalItemVenda(e.TipoEntidadeItemVenda, e.EntidadeItemVenda, e.ValorTotal, out msgValidacao);

                // Caso operador esteja informando o valor total do item, ajusta o preço unitário para não haver diferença menor do que 1 centavo
                if (validacaoOK && e.TipoEntidadeItemVenda == TiposEntidadeItemVenda.Combustivel && e.DadoItemInformado == CamposItemVenda.ValorTotal)
                {
                    // Finds the highest two-place price whose truncated total does not exceed the
                    // entered total. For 50.00 over 12.345: 50/12.345 truncates to 4.05, giving
                    // 49.99; the loop raises it to 4.06, giving 50.12; that is over 50.00, so 4.05
                    // is kept.
                    double precoUnitarioTruncado = Util.TruncarValor(e.ValorTotal / e.Quantidade, 2);

                    while (Util.TruncarValor(precoUnitarioTruncado * e.Quantidade, 2) < e.ValorTotal)
                    {
                        precoUnitarioTruncado = Math.Round(precoUnitarioTruncado + 0.01, 2);
                    }

                    if (Util.TruncarValor(precoUnitarioTruncado * e.Quantidade, 2) > e.ValorTotal)
                        precoUnitarioTruncado = Math.Round(precoUnitarioTruncado - 0.01, 2);

                    // The adjusted price is checked again, with the same Yes/No override for an
                    // Alerta failure.
                    validacaoOK = Business.PDV.ValidarPrecoUnitarioItemVenda(e.TipoEntidadeItemVenda, e.EntidadeItemVenda, precoUnitarioTruncado, e.PrecoCusto, out msgValidacao, out inconsistencia);

                    if (!validacaoOK && inconsistencia == TipoInconsistencia.Alerta)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgValidacao, TiposMensagem.Atencao))
                            validacaoOK = true;
                    }

                    if (validacaoOK)
                    {
                        TelaPDV.PainelVenda.AlterarPrecoUnitarioOriginal(precoUnitarioTruncado);

                        // A calibration entry is stored as a calibration item; any other entry
                        // keeps the discount or increase already on the panel.
                        if (TelaPDV.Situacao == SituacoesTelaPDV.RegistrandoAfericao)
                            TelaPDV.AtribuirItemAfericao(e.TipoEntidadeItemVenda, e.EntidadeItemVenda, e.Quantidade, precoUnitarioTruncado);
                        else
                            TelaPDV.AtribuirItemVenda(e.TipoEntidadeItemVenda, e.EntidadeItemVenda, e.Quantidade, precoUnitarioTruncado, e.PrecoCusto, TelaPDV.PainelVenda.TipoDescontoAcrescimoItem,
                                                       TelaPDV.PainelVenda.ValorDescontoAcrescimoItem, TelaPDV.PainelVenda.PrecoUnitarioFaturamento, e.ModoIdentificacao);
                    }
                }
            }

            if (validacaoOK)
            {
                // While the item is sold the sale panel is disabled and redrawn, so a disabled WPF
                // control takes no input; afterwards it is enabled again and focus goes back to
                // the field that had it.
                UIElement elementoFocado = UIFunctions.GetFocusedElement(TelaPDV.PainelVenda);

                if (elementoFocado != null)
                {
                    TelaPDV.PainelVenda.IsEnabled = false;
                    UIFunctions.ForcarAtualizacaoTela(TelaPDV.PainelVenda);
                }

                venderItem(e.TipoEntidadeItemVenda, e.EntidadeItemVenda, TelaPDV.PainelVenda.PrecoUnitarioFaturamento, TelaPDV.PainelVenda.PercentualImpostoCombustivel, e.ModoIdentificacao);

                if (elementoFocado != null)
                {
                    TelaPDV.PainelVenda.IsEnabled = true;
                    FocusHelper.Focus(elementoFocado);
                }
            }
            else
            {
                // A failed check with no message (for example, a declined Yes/No question) shows
                // nothing.
                if (!Util.IsNullOrTrimEmpty(msgValidacao))
                   CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgValidacao, TiposMensagem.Atencao);
            }
        }

        void PainelClienteConveniadoVeiculo_FinalizouDadosVeiculo(object sender, PainelClienteConveniadoVeiculo.InformarDadosVeiculoEventArgs e)
        {
            // Stores plate, make, driver name, km and hour meter for the current sale, then
            // refreshes the balance fields and waits for an item.
            Business.PDV.AtribuirDadosInformadosVeiculo(e.Placa, e.Marca, e.NomeCondutor, e.KM, e.Horimetro);

            TelaPDV.AtualizarCamposSaldoFrequencia();
            TelaPDV.ModoAguardandoItemVenda(true);

            // When tabs exist, outside the PDA application, the open tabs of this customer or
            // vehicle are looked up.
            if (Sistema.ExistemFichasCadastradas && !CacheDados.ExecutandoAplicativoPDA)
                procurarFichasAbertasClienteConveniadoVeiculo();
        }

    }
}
