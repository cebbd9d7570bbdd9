/*
 * Runs the start-up and recovery steps of the point-of-sale window and lets the operator settle a
 * customer's open tabs. realizarVerificacaoCompletaECF starts the fiscal printer and checks its
 * status, authorization, certification and clock. It then stores in the shared field
 * cupomFiscalAbertoECFNaInicializacao whether a coupon was left open. tratarVendaPendente reads
 * that field, so it depends on the check having run first, and uses it to resume the last saved
 * sale or cancel it in the printer, the database or both. Failed checks clear ecf_OK and fill
 * mensagemFalhaECF, leaving the system for queries only. AbrirCaixa validates the terminal before
 * showing the till-opening dialog, whose Closed handler continues the flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.Data.Interfaces;
using Cartao = Melnorel.RenlaZa.Data.Cartao;
using Cheque = Melnorel.RenlaZa.Data.Cheque;
using Conveniado = Melnorel.RenlaZa.Data.Conveniado;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;


namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for PDV.xaml
    /// </summary>
    public partial class PDV : BaseWindow
    {
        /// <summary>
        /// Finds open tabs for the current sale's customer, conveniado or plate, keeps only those
        /// whose pre-account matches the sale, and shows them in a selection grid. Each tab the
        /// operator picks is settled through tratarBaixaFichaPreConta by its number.
        /// </summary>
        private void procurarFichasAbertasClienteConveniadoVeiculo()
        {
            // The search runs only when the sale has a customer with a positive Id, or a plate
            // that is still non-blank once hyphens are removed. For example, "ABC-1234" is
            // searched as "ABC1234", while a plate of just "-" becomes empty and, with no
            // customer, skips the search.
            if (!(Business.PDV.VendaAtual.Cliente == null || Business.PDV.VendaAtual.Cliente.Id <= 0) || !Util.IsNullOrTrimEmpty(Business.PDV.VendaAtual.PlacaVeiculo.Replace("-", "")))
            {
                List<Data.FichaPreConta> lstFichasPreConta = Business.FichaPreConta.RecuperarFichasDeClienteConveniadoPlaca(Business.PDV.VendaAtual.Cliente as Data.Cliente, Business.PDV.VendaAtual.Conveniado, Business.PDV.VendaAtual.PlacaVeiculo.Replace("-", ""));
                // The method returns without showing anything when the lookup finds no tabs.
                if (Util.IsNullOrEmpty(lstFichasPreConta))
                    return;

                List<Data.FichaPreConta> lstFichasPreContaFiltradasPreConta = new List<Data.FichaPreConta>();

                // The lookup can return tabs that do not fully match the sale. This filter keeps
                // only tabs whose PreConta matches the sale's customer, conveniado and vehicle, so
                // the grid never offers someone else's tab.
                foreach (Data.FichaPreConta fichaPreConta in lstFichasPreConta)
                {
                    if (Business.Venda.CompararClienteConveniadoVeiculoVendaPreConta(Business.PDV.VendaAtual, fichaPreConta.PreConta))
                        lstFichasPreContaFiltradasPreConta.Add(fichaPreConta);
                }

                lstFichasPreConta = lstFichasPreContaFiltradasPreConta;

                // If the filter removed every tab, the grid is never shown.
                if (Util.IsNullOrEmpty(lstFichasPreConta))
                    return;

                // Columns bind by property path, so "PreConta.ValorTotalLiquido" reads the total
                // of the nested pre-account rather than a property of the tab itself.
                List<ColunaGridSelecao> lstColunas = new List<ColunaGridSelecao>();

                lstColunas.Add(new ColunaGridSelecao("Id", "Ficha", 60, TiposCampoPesquisa.Numerico));
                lstColunas.Add(new ColunaGridSelecao("PreConta.DataHoraInicioOperacaoCPU", "Data/Hora", 120, TiposCampoPesquisa.DataHora));
                lstColunas.Add(new ColunaGridSelecao("PreConta.ValorTotalLiquido", "Valor (R$)", 80, TiposCampoPesquisa.ValorMonetario, 2));

                // This flag is passed to the grid as its last argument and is the inverse of
                // Sistema.VersaoClientePadraoNacional. When it is true, the code below reads the
                // grid result as a list of several selections.
                bool clientePadraoNacional = !Sistema.VersaoClientePadraoNacional;

                string mensagem;

                if (lstFichasPreConta.Count > 1)
                {
                    // {1} appends "(is)" to "qual" only when several tabs may be selected; for
                    // example, 3 tabs with the flag on read "Existem 3 pré-contas ... qual(is)".
                    mensagem = string.Format("Existem {0} pré-contas em aberto para esse cliente.\r\nSelecione qual{1} deseja baixar agora, ou pressione 'Cancelar' para manter todas em aberto.", lstFichasPreConta.Count, clientePadraoNacional ? "(is)" : string.Empty);
                }
                else
                {
                    mensagem = "Existe uma pré-conta em aberto para esse cliente, que pode ser baixada neste momento.\r\nPressione 'OK' para baixá-la agora ou 'Cancelar' para mantê-la em aberto.";
                    // With a single tab, multiple selection is switched off, so the grid returns
                    // one FichaPreConta instead of a list.
                    clientePadraoNacional = false;
                }

                List<Data.FichaPreConta> lstFichasPreContaSelecionadas = null;
                bool repetir;
                // The dialog repeats only when OK is pressed with nothing selected. Cancel or any
                // other result leaves lstFichasPreContaSelecionadas null, so no tab is settled.
                do
                {
                    repetir = false;
                    RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Pré-Contas em Aberto", lstColunas, lstFichasPreConta, mensagem, clientePadraoNacional);
                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                    {
                        // In multi-select mode the grid content is a list of objects, which is
                        // cast element by element to FichaPreConta. In single mode the one
                        // returned object is wrapped in a list so both cases share the loop below.
                        if (clientePadraoNacional)
                            lstFichasPreContaSelecionadas = (retorno.Conteudo as IList<object>).Cast<Data.FichaPreConta>().ToList();
                        else
                            lstFichasPreContaSelecionadas = new List<Data.FichaPreConta>() { retorno.Conteudo as Data.FichaPreConta };

                        if (Util.IsNullOrEmpty(lstFichasPreContaSelecionadas))
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma pré-conta foi selecionada", TiposMensagem.Alerta);
                            repetir = true;
                        }
                    }
                } while (repetir);

                // Null here means the operator cancelled; every tab in a non-null list is settled.
                if (lstFichasPreContaSelecionadas != null)
                {
                    // Each tab is passed by its Id with consultaPorNumero true, so
                    // tratarBaixaFichaPreConta prefixes "/"; for example, Id 57 becomes "/57".
                    foreach (var fichaPreConta in lstFichasPreContaSelecionadas)
                        tratarBaixaFichaPreConta(fichaPreConta.Id.ToString(), true);
                }
            }
        }

        /// <summary>
        /// procurarBaixarFichaPreConta locates the tab and reports whether it should be settled and
        /// in which situation. The tab's situation is then applied through
        /// Business.PreConta.RetornarSituacaoFicha only when a tab came back and baixar is true.
        /// The tab found is returned even when it was not settled; null means none was found.
        /// </summary>
        private Data.FichaPreConta tratarBaixaFichaPreConta(string codigoFicha, bool consultaPorNumero)
        {
            // A leading "/" marks a lookup by number. The check avoids doubling the prefix when
            // the caller already passed "/57".
            if (consultaPorNumero && !codigoFicha.StartsWith("/"))
                codigoFicha = "/" + codigoFicha;

            bool baixar;
            SituacoesFichaPreConta situacaoFicha;
            Data.FichaPreConta fichaPreConta;
            procurarBaixarFichaPreConta(codigoFicha, consultaPorNumero, out fichaPreConta, out baixar, out situacaoFicha);
            if (fichaPreConta != null && baixar)
                Business.PreConta.RetornarSituacaoFicha(fichaPreConta, situacaoFicha);

            return fichaPreConta;
        }

        /// <summary>
        /// Forwards the window's shutdown request unchanged, so the finalizarSistema flag decides
        /// how far encerrarPDV goes.
        /// </summary>
        private void PDV_eventoSolicitacaoEncerramento(bool finalizarSistema)
        {
            encerrarPDV(finalizarSistema);
        }


        /// <summary>
        /// Handles fiscal printer message events. The message type is mapped to an icon, and the
        /// icon then chooses which text and detail are shown and logged. The method is static, so
        /// it uses no instance state of the window.
        /// </summary>
        public static void ComunicacaoECF_EventoErroECF(TiposMensagemRetornoECF tipoMensagem, string mensagemRetorno, string retornoDetalhado, string mensagemFalhaRotina)
        {
            // Asterisk stays for every type other than Advertencia and Erro, and those types take
            // the non-error path below.
            MessageBoxImage icone = MessageBoxImage.Asterisk;
            switch (tipoMensagem)
            {
                case TiposMensagemRetornoECF.Advertencia:
                    icone = MessageBoxImage.Exclamation;
                    break;
                case TiposMensagemRetornoECF.Erro:
                    icone = MessageBoxImage.Hand;
                    break;
            }

            string mensagem;
            string detalhe = string.Empty;
            TiposMensagem tipo = TiposMensagem.Erro;

            // Only Erro (Hand) shows mensagemFalhaRotina, with the printer's detailed reply as
            // detail when it is not blank. For example, Advertencia maps to Exclamation, so it
            // shows mensagemRetorno as ConfirmacaoAutomacado with an empty detail.
            if (icone == MessageBoxImage.Hand)
            {
                mensagem = mensagemFalhaRotina;
                if (!string.IsNullOrWhiteSpace(retornoDetalhado))
                    detalhe = "Retorno da impressora: " + retornoDetalhado;
            }
            else
            {
                mensagem = mensagemRetorno;
                tipo = TiposMensagem.ConfirmacaoAutomacado;
            }

            // The progress indicator is hidden before the modal message, because ShowDialog blocks
            // until the operator closes the message.
            AguardarProgresso.Ocultar();
            MensagemDetalhe msgErroECF = new MensagemDetalhe(mensagem, detalhe, tipo);
            msgErroECF.ShowActivated = true;
            msgErroECF.Topmost = true;
            // The message is owned by the currently active window and set Topmost, so it opens in
            // front of whatever the operator is using.
            msgErroECF.Owner = UIFunctions.ObterJanelaAtiva();
            msgErroECF.ShowDialog();

            // Logging happens after the dialog closes. Detail starts as an empty string, so "NULO"
            // appears only when the chosen message itself was null.
            Util.GerarLog(TiposLog.ErroPDV, "Apresentou mensagem: " + (mensagem ?? "NULO") + "\r\nDetalhes: " + (detalhe ?? "NULO"));
        }

        /// <summary>
        /// Verifica estado do ECF e trata documento pendente se houver
        /// </summary>
        private bool realizarVerificacaoCompletaECF()
        {
            bool emergencia = false;

            // The method returns true when all checks pass, when the printer runs as console, and
            // also after an emergency shutdown. It returns false when start-up should go on
            // without fiscal functions.
            ResultadoMetodo resultado = ComunicacaoECF.InicializarECF(out emergencia);

            // An emergency condition shows its message as an alert, ends the whole system through
            // encerrarPDV(true) and returns true.
            if (emergencia)
            {
                //apresenta msg erro
                if (!Util.IsNullOrTrimEmpty(resultado.Mensagem))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, TiposMensagem.Alerta);
                //encerra
                encerrarPDV(true);
                return true;
            }
            else if (!resultado.Sucesso)
            {
                //aprenseta msg erro
                if (!Util.IsNullOrTrimEmpty(resultado.Mensagem))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, TiposMensagem.Erro);

                // A plain start-up failure only shows the message and returns false. It leaves
                // ecf_OK and mensagemFalhaECF untouched.
                return false;
            }

            // In console mode no printer status is checked. cupomFiscalAbertoECFNaInicializacao is
            // therefore not set by this method, and tratarVendaPendente decides from the database
            // alone.
            if (ComunicacaoECF.Console)
                return true;


            string mensagemRetorno;

            //verifica estado da ecf
            bool retornoComunicacao = false;
            bool retornoTerminou = false;
            bool retornoSemPapel = false;

            // The three flags are filled through ref parameters. The returned object is kept so
            // the paper case can pass it to TratarRetornoECFObjeto.
            object retornoVISECF = ComunicacaoECF.VerificarStatusECF(ref retornoComunicacao, ref retornoTerminou, ref retornoSemPapel);

            string mensagem = string.Empty;

            // A communication failure takes priority over retornoTerminou when the text is chosen.
            // The message is shown here directly, so mensagemFalhaECF is left empty.
            if (retornoComunicacao || retornoTerminou)
            {
                if (retornoComunicacao)
                    mensagem = "Não foi possível estabelecer comunicação com o ECF. O sistema será \nexecutado apenas para consulta de informações, com todas as funções fiscais desativadas";
                else if (retornoTerminou)
                    mensagem = "A impressora fiscal está sem papel. O sistema será executado apenas \npara consulta de informações, com todas as funções fiscais desativadas";

                AguardarProgresso.Ocultar();

                MensagemDetalhe msgErroECF = new MensagemDetalhe(mensagem, string.Empty, TiposMensagem.Erro);
                msgErroECF.Owner = UIFunctions.ObterJanelaAtiva();
                msgErroECF.ShowDialog();

                ecf_OK = false;
                mensagemFalhaECF = string.Empty;
                return false;
            }
            else if (retornoSemPapel)
            {
                // TratarRetornoECFObjeto receives the raw status with a fallback message. Only a
                // false result disables fiscal functions; true continues with the remaining
                // checks.
                bool resultadoSemPapel = ComunicacaoECF.TratarRetornoECFObjeto(retornoVISECF, "Houve um problema com a impressora fiscal.\r\nO sistema será executado apenas para consulta de informações.", false);

                if (!resultadoSemPapel)
                {
                    ecf_OK = false;
                    mensagemFalhaECF = string.Empty;
                    return false;
                }
            }

            //verifica caso de autorização do ECF está desativada
            if (!Business.Fiscal.ValidarAutorizacaoECFConectado(out mensagemRetorno))
            {
                ecf_OK = false;
                // The line break is added only when the returned text is not blank; for example,
                // "X" gives "X\r\nO sistema será executado...", while an empty return starts
                // directly with "O sistema".
                mensagemFalhaECF = mensagemRetorno + (Util.IsNullOrTrimEmpty(mensagemRetorno) ? string.Empty : "\r\n") + "O sistema será executado apenas para consulta de informações.\r\nEntre em contato com o suporte técnico.";
                return false;
            }

            //verifica se o equipamento esta listado como certificado
            if (!Business.Fiscal.ValidarECFListadoCertificado(Sistema.NumeroSerieECFUtilizado, out mensagemRetorno))
            {
                ecf_OK = false;
                // Same composition as for authorization, but without the support-contact sentence.
                mensagemFalhaECF = mensagemRetorno + (Util.IsNullOrTrimEmpty(mensagemRetorno) ? string.Empty : "\r\n") + "O sistema será executado apenas para consulta de informações.";
                return false;
            }

            bool erroComunicacao;

            // erroComunicacao separates a communication failure, which gets a message, from a
            // clock mismatch, which leaves mensagemFalhaECF empty.
            if (!Business.Fiscal.ValidarDiferencaDataHoraEcfComputador(out erroComunicacao))
            {
                mensagemFalhaECF = string.Empty;
                if (erroComunicacao)
                    mensagemFalhaECF = "Erro de comunicação com o ECF. O sistema será executado apenas \npara consulta de informações, com todas as funções fiscais desativadas";

                ecf_OK = false;
                return false;
            }

            //verifica se houve alguma redução anterior pendente
            //esse metodo nao vai abortar a inicializacao do PDV em nenhuma hipotese
            ComunicacaoECF.ResolverRZPendente();

            // Called with false, this records in the shared field whether a coupon is open.
            // tratarVendaPendente later calls it with true to cancel. A failure here returns false
            // without changing ecf_OK.
            if (!ComunicacaoECF.TratarDocumentoAberto(false, out cupomFiscalAbertoECFNaInicializacao))
                return false;

            // The open-coupon flag is passed on, so the printer data is read knowing whether a
            // coupon is pending.
            if (!ComunicacaoECF.ObterDadosECF(cupomFiscalAbertoECFNaInicializacao))
            {
                ecf_OK = false;
                mensagemFalhaECF = "Erro de comunicação com o ECF. O sistema será executado apenas \npara consulta de informações, com todas as funções fiscais desativadas";
                return false;
            }

            // Sistema.InicializacaoECF is set only once every earlier check has passed.
            Sistema.InicializacaoECF = true;

            bool foiFeitaRetaguarda;
            List<int> complementosEnviados;
            ComunicacaoECF.GravarDadosUltimaReducaoZ(true, true, out foiFeitaRetaguarda, out complementosEnviados);

            // The synchronization check runs only when the last-reduction step did no back-office
            // work and no coupon was open at start-up.
            if (!foiFeitaRetaguarda && !cupomFiscalAbertoECFNaInicializacao)
                ComunicacaoECF.VerificarSincronismoDados();

            return true;
        }

        /// <summary>
        /// Compares the last saved sale with the open-coupon flag and chooses one outcome: resume
        /// the sale (returns true), cancel it, or do nothing. cancelarSomenteNoBD drives the
        /// printer cancellation (logged as "Vai cancelar no ECF"), cancelarNoECFeNoBD drives the
        /// database cancellation, and cancelarVenda means resume.
        /// </summary>
        private bool tratarVendaPendente()
        {
            bool cancelarSomenteNoBD = false;
            bool cancelarNoECFeNoBD = false;
            bool cancelarVenda = false;
            bool cupomFiscalAberto = cupomFiscalAbertoECFNaInicializacao;
            bool cupomCancelarEstavaEncerrado = false;
            Data.Venda vendaSalva = null;

            try
            {
                vendaSalva = Business.Venda.RecuperarUltimaVenda();

                // Sales from the SistemaRegrasPontuacao integrator leave every flag false, so
                // nothing is resumed or cancelled.
                if (vendaSalva != null && vendaSalva.IntegradorPreConta == IntegradoresPreConta.SistemaRegrasPontuacao)
                {
                    //não faz nada
                }
                else if (vendaSalva != null && vendaSalva.TipoVenda != TiposVenda.Orcamento && vendaSalva.Situacao == SituacoesVenda.Aberta)
                {
                    // Any open sale that is not an Orcamento is cancelled in both printer and
                    // database without being compared with the printer.
                    cancelarSomenteNoBD = true;
                    cancelarNoECFeNoBD = true;
                    cancelarVenda = false;
                }
                else if (vendaSalva != null && Business.Sistema.NFCeAtiva && vendaSalva.Situacao == SituacoesVenda.Aberta && !(vendaSalva.IntegradorPreConta == IntegradoresPreConta.SistemaRegrasPontuacao))
                {
                    // Reached by an open Orcamento sale when NFCe is active. Only the database
                    // cancellation runs.
                    cancelarSomenteNoBD = false;
                    cancelarNoECFeNoBD = true;
                    cancelarVenda = false;
                }
                else
                {
                    // Other open sales were handled above, so vendaAberta can only be true here
                    // for an open Orcamento with NFCe inactive.
                    bool vendaAberta = false;
                    if (vendaSalva != null && vendaSalva.Situacao == SituacoesVenda.Aberta)
                        vendaAberta = true;

                    if (ComunicacaoECF.Console && vendaAberta)
                    {
                        // In console mode an open sale is resumed without asking the printer
                        // anything.
                        cancelarVenda = true;
                    }
                    else if (cupomFiscalAberto || vendaAberta)
                    {
                        if (cupomFiscalAberto && !vendaAberta)
                        {
                            //Existe uma venda aberta no ECF e não existe no banco: Cancela no ECF.
                            cancelarSomenteNoBD = true;
                        }
                        else if (!cupomFiscalAberto && vendaAberta)
                        {
                            //Existe uma venda aberta no banco e não existe no ECF: Cancela no banco.
                            cancelarNoECFeNoBD = true;
                            //se aconteceu esse caso também pode ser o caso do cliente ter fechado a venda e nao der tempo de atualizar a venda no banco
                            int cooECF = 0;
                            // If the printer's current COO and serial equal the saved sale's, the
                            // coupon was already closed in the printer before the database was
                            // updated. The last coupon is then cancelled as well; for example,
                            // sale COO 1520 and printer COO 1520 set both flags.
                            if (ComunicacaoECF.ObterContadorOrdemOperacao(ref cooECF))
                            {
                                if (vendaSalva.ECF != null && vendaSalva.ECF.NumeroSerie == ComunicacaoECF.DadosECFAtual.NumeroSerie && vendaSalva.NumeroCOO == cooECF)
                                {
                                    //cancela fiscal e bando pois o caminho é o mesmo por conta da venda fechada
                                    cancelarSomenteNoBD = true;
                                    cupomCancelarEstavaEncerrado = true;
                                }
                            }
                        }
                        else if (cupomFiscalAberto && vendaAberta)
                        {
                            bool erroECF = false;
                            string documentoAberto = ComunicacaoECF.VerificarSituacaoCupomFiscal(ref erroECF);

                            if (!erroECF)
                            {
                                // A status text containing "|SUBTOTALIZADO|" cancels in both
                                // places without comparing totals.
                                if (documentoAberto.Contains("|SUBTOTALIZADO|"))
                                {
                                    //Se estiver subtotalizado, finaliza no bacno e cancela no ECF.
                                    cancelarSomenteNoBD = true;
                                    cancelarNoECFeNoBD = true;
                                }
                                else
                                {
                                    erroECF = false;
                                    double subtotalCupomEcf = ComunicacaoECF.ObterSubtotalCupomAberto(ref erroECF);
                                    if (!erroECF)
                                    {
                                        ////Existe uma venda aberta no ECF e no banco: Verifica se os valores totais são iguais e se for, continua.
                                        int cooECF = 0;
                                        erroECF = !ComunicacaoECF.ObterContadorOrdemOperacao(ref cooECF);
                                        if (!erroECF)
                                        {
                                            // The sale is resumed only when serial, COO, CRO and
                                            // net total all match. For example, a sale total of
                                            // 45.90 against a printer subtotal of 45.90 with the
                                            // same COO and CRO is resumed, while any difference
                                            // cancels both.
                                            if (vendaSalva.ECF == null || vendaSalva.ECF.NumeroSerie != ComunicacaoECF.DadosECFAtual.NumeroSerie || vendaSalva.NumeroCOO != cooECF || ComunicacaoECF.DadosECFAtual.ContadorReinicioOperacao != vendaSalva.NumeroCRO || vendaSalva.ValorTotalLiquido != subtotalCupomEcf)
                                            {
                                                //Venda no ECF ou no banco estão diferentes (em COO, total ou CRO): Cancela no ECF e no banco.
                                                cancelarSomenteNoBD = true;
                                                cancelarNoECFeNoBD = true;
                                            }
                                            else
                                            {
                                                //Venda no ECF e no banco estão iguais: Continua operação na venda atual.
                                                cancelarVenda = true;
                                            }
                                        }
                                    }
                                }
                            }

                            // erroECF is reused across every printer query above, so a failure at
                            // any step cancels in both places.
                            if (erroECF)
                            {
                                //Se ocorrer um erro ao comparar as informações, cancela no ECF e no banco.
                                cancelarNoECFeNoBD = true;
                                cancelarSomenteNoBD = true;
                            }
                        }
                    }
                }

                if (cancelarVenda)
                {
                    //Carregar os itens da venda no PDV, se tiver algum cancelado remover.
                    if (vendaSalva.IsPAA.GetValueOrDefault(false) && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! O PDV pode afetar uma venda pendente no Autoatendimento.\n\nSe a mesma venda for iniciada no PDV e depois cancelada enquanto ainda estiver em processamento no Autoatendimento, o abastecimento continuará vinculado ao cartão do cliente, podendo causar cobrança indevida.\n\nDeseja continuar e abrir a venda pendente neste PDV?", TiposMensagem.Pergunta))
                    {
                        return false;
                    }

                    // The sale is restored in the business layer first. Credit balances are
                    // refreshed only for payment types that are not blocked, and only for a
                    // customer or conveniado with a positive Id or a vehicle with a plate.
                    Business.PDV.RecuperarVenda(vendaSalva);

                    if (!vendaSalva.BloquearPagamentoCreditoPrazo)
                    {
                        if (vendaSalva.Cliente != null && vendaSalva.Cliente.Id > 0)
                        {
                            vendaSalva.Cliente.SaldoCreditoPrazo = Business.Cliente.ConsultarSaldoAtualCreditoNotasPrazo(TiposEntidadeCredito.Cliente, vendaSalva.Cliente);
                            vendaSalva.Cliente.SaldoCreditoPrazoConsultado = true;
                        }

                        if (vendaSalva.Conveniado != null && vendaSalva.Conveniado.Id > 0)
                        {
                            vendaSalva.Conveniado.SaldoCreditoPrazo = Business.Cliente.ConsultarSaldoAtualCreditoNotasPrazo(TiposEntidadeCredito.Conveniado, vendaSalva.Conveniado);
                            vendaSalva.Conveniado.SaldoCreditoPrazoConsultado = true;
                        }

                        if (vendaSalva.Veiculo != null && !Util.IsNullOrTrimEmpty(vendaSalva.Veiculo.Placa))
                            vendaSalva.Veiculo.SaldoCreditoPrazo = Business.Cliente.ConsultarSaldoAtualCreditoNotasPrazo(TiposEntidadeCredito.Veiculo, vendaSalva.Veiculo);
                    }

                    if (!vendaSalva.BloquearPagamentoCreditoCheque)
                    {

                        if (vendaSalva.Cliente != null && vendaSalva.Cliente.Id > 0)
                        {
                            Pessoa pessoa = vendaSalva.Cliente;
                            // RecuperarChequesPendentesESaldo takes a ref Pessoa, so a local is
                            // passed and written back. For the conveniado it is cast back with
                            // "as".
                            Business.Cheque.RecuperarChequesPendentesESaldo(ref pessoa);
                            vendaSalva.Cliente = pessoa;
                        }
                        if (vendaSalva.Conveniado != null && vendaSalva.Conveniado.Id > 0)
                        {
                            Pessoa pessoa = vendaSalva.Conveniado;
                            Business.Cheque.RecuperarChequesPendentesESaldo(ref pessoa);
                            vendaSalva.Conveniado = pessoa as Conveniado;
                        }
                    }

                    // The window receives the sale only after its balances and pending cheques
                    // have been refreshed.
                    this.TelaPDV.RecuperarVenda(vendaSalva);

                    Util.GerarLog(TiposLog.Caixa, "Venda recuperada após queda do sistema. ID = " + vendaSalva.Id);
                    if (ComunicacaoECF.Console)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Existe uma venda em andamento.\r\nOs itens foram recuperados para que possa ser dado prosseguimento à venda.");
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Existe um cupom fiscal aberto na impressora fiscal.\r\nA venda foi recuperada para que possa ser dado prosseguimento a ela.");

                    // Loyalty-program data is recovered last, after the operator has acknowledged
                    // the recovery message.
                    Business.GerenciadorProgramasFidelidade.RecuperarDadosProgramaFidelidadeKmv(vendaSalva);

                    return true;
                }
                else
                {
                    if (cancelarNoECFeNoBD || cancelarSomenteNoBD)
                        Util.GerarLog(TiposLog.Caixa, "Cancelando venda após queda do sistema. ID = " + (vendaSalva == null ? "NULL" : vendaSalva.Id.ToString()));

                    if (cancelarSomenteNoBD)
                    {
                        Util.GerarLog(TiposLog.Caixa, "Vai cancelar no ECF");
                        // When the coupon had already been closed, the last coupon is cancelled
                        // instead. A failure here is only logged, and database cancellation still
                        // follows.
                        if (cupomCancelarEstavaEncerrado)
                        {
                            if (ComunicacaoECF.CancelarUltimoCupomFiscal())
                                Util.GerarLog(TiposLog.Caixa, "Cancelamento no ECF OK (cancelou cupom que já estava encerrado pois um erro impediu a finalização da venda no ECF");
                            else
                                Util.GerarLog(TiposLog.Caixa, "Falha no cancelamento do cupom no ECF! Veja o log da comunicação com o ECF para maiores detalhes!");
                        }
                        else
                        {
                            // Called with true, this cancels the open document. A failure tells
                            // the operator, ends the PDV with encerrarPDV(false) and returns
                            // before any database cancellation.
                            if (ComunicacaoECF.TratarDocumentoAberto(true, out cupomFiscalAberto))
                            {
                                Util.GerarLog(TiposLog.Caixa, "Cancelamento no ECF OK");
                            }
                            else
                            {
                                Util.GerarLog(TiposLog.Caixa, "Falha no cancelamento no ECF");

                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível cancelar o cupom na impressora fiscal.\r\nO sistema será encerrado.", TiposMensagem.Erro);
                                encerrarPDV(false);
                                return false;
                            }
                        }
                    }

                    if (cancelarNoECFeNoBD)
                    {
                        Util.GerarLog(TiposLog.Caixa, "Vai cancelar no BD");
                        if (vendaSalva != null)
                        {
                            try
                            {
                                // Errors while cancelling in the database are logged and
                                // swallowed, so start-up carries on.
                                Business.Venda.Cancelar(vendaSalva);
                                Util.GerarLog(TiposLog.Caixa, "Cancelamento no BD OK");
                            }
                            catch (Exception ex)
                            {
                                Util.GerarLog(TiposLog.Caixa, "Erro ao tentar cancelar venda que não pôde ser recuperada após queda do sistema: " + Util.GetExceptionDetails(ex));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during detection or recovery is logged, and the method ends by
                // returning false.
                Util.GerarLog(TiposLog.Caixa, "Erro ao tentar recuperar venda após queda do sistema: " + Util.GetExceptionDetails(ex));
                cancelarVenda = false;
                cancelarNoECFeNoBD = true;
                cancelarSomenteNoBD = true;
            }

            // False tells the caller that no sale was resumed.
            return false;
        }

        /// <summary>
        /// Inicia a rotina para abrir o caixa do PDV
        /// </summary>
        private void AbrirCaixa()
        {
            // The window waits until the licence check passes; a failed check switches it to
            // closed mode and stops.
            this.TelaPDV.ModoAguardando();

            if (!Sistema.ValidarLicencaUsoTerminal())
            {
                this.TelaPDV.ModoFechado();
                return;
            }

            // When an automatic update is found, encerrarPDV(true) is called.
            if (Business.Sistema.VerificarAtualizacaoAutomatica(false, true))
                encerrarPDV(true);

            if (Sistema.ModoConsulta || CacheDados.ExecutandoAplicativoPDA)
                entradaDadosCaixa_Closed(this, null);
            else
            {
                if (CacheDados.ExecutandoAplicativoPDV)
                {
                    // Only the PDV application checks how POS cards are identified. A failure
                    // closes the till before the dialog opens.
                    if (!Business.Cartao.VerificarFormaIdentificacaoCartoesPOS())
                    {
                        this.TelaPDV.ModoFechado();
                        return;
                    }
                }

                EntradaDadosAberturaCaixa entradaDadosAberturaCaixa = new EntradaDadosAberturaCaixa();
                // The handler is attached before ShowDialog, so it runs when the dialog closes,
                // before ShowDialog returns.
                entradaDadosAberturaCaixa.Closed += new EventHandler(entradaDadosCaixa_Closed);
                entradaDadosAberturaCaixa.Owner = UIFunctions.ObterJanelaAtiva();
                entradaDadosAberturaCaixa.ShowDialog();
            }
            // terminouAberturaCaixa is set on both paths, but not after the licence or
            // card-identification early returns.
            terminouAberturaCaixa = true;
        }
    }
}
