/*
 * Runs one card terminal's endless service loop. Every second it asks POS for the terminal's
 * status. When the terminal is available, it finishes this terminal's pending pre-sales and then
 * offers a sale or an administrative operation. A sale builds a PreVendaTEF and a matching Venda
 * item by item (pump fuel, products, services), saves the pre-sale, runs the card payment,
 * identifies the card and passes the pre-sale to finalizarOperacao. That method polls the
 * pre-sale's status in the database until the receipts are printed, confirms or reverses the TEF
 * transaction and shows the outcome. The methods share the terminal and PDV numbers, the flags set
 * by the constructor, and a database session that is cleared before each reread.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.IO;
using PDV = Melnorel.RenlaZa.Business.PDV;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    using Business = Melnorel.RenlaZa.Business;
    using Bico = Melnorel.RenlaZa.Data.Bico;
    using Caixa = Melnorel.RenlaZa.Data.Caixa;
    using Cartao = Melnorel.RenlaZa.Data.Cartao;
    using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
    using Produto = Melnorel.RenlaZa.Data.Produto;
    using Servico = Melnorel.RenlaZa.Data.Servico;
    using Venda = Melnorel.RenlaZa.Data.Venda;

    /// <summary>
    /// One instance drives one terminal. MonitorarStatusTerminal blocks its calling thread until
    /// shutdown or a fatal status error, and it switches Sistema to thread-safe session control
    /// with one database connection per thread.
    /// </summary>
    internal class MonitorTerminal
    {        
        /// <summary>
        /// Identifies the terminal in every POS call, log line and pre-sale query. Fixed by the
        /// constructor and exposed read-only.
        /// </summary>
        private int numeroTerminal; public int NumeroTerminal => numeroTerminal;
        /// <summary>
        /// PDV whose last cash register must exist before a sale can start. Also recorded as the
        /// printing PDV on administrative pre-sales.
        /// </summary>
        private int numeroPDV = 0;
        /// <summary>
        /// Time limit, in seconds, for waiting on the cashier's printer. With 0 the timeout
        /// question appears on the very first pass, because 0 waited &gt;= 0 allowed.
        /// </summary>
        private int segundosEsperaImpressaoCupom = 0;
        /// <summary>
        /// When true, every sale asks for the customer's CPF/CNPJ after the attendant step, and
        /// cancelling that prompt abandons the sale.
        /// </summary>
        private bool solicitarCPFCliente = false;
        /// <summary>
        /// When true, every sale starts by asking for the attendant, and cancelling that prompt
        /// abandons the sale.
        /// </summary>
        private bool identificarAtendente = false;
        /// <summary>
        /// When true, the Venda / Op. Administrativas / Cancelar menu is shown before each session.
        /// When false, the terminal goes straight into the sale flow.
        /// </summary>
        private bool permitirOperacoesAdm = false;

        /// <summary>
        /// Read only at the end of each pass of the monitoring loop, so a sale already in progress
        /// runs to its end before monitoring stops.
        /// </summary>
        private bool encerrandoServico = false;

        /// <summary>
        /// Recomputed on every pass from the presence of the log marker files, and copied to POS so
        /// both classes log the same way.
        /// </summary>
        private bool gerarLogsAdicionais = false;

        public POS POS;
        /// <summary>
        /// Only stores the configuration. No terminal or database work happens until
        /// MonitorarStatusTerminal is called.
        /// </summary>
        public MonitorTerminal(POS _pos, int _numeroTerminal, int _numeroPDV, int _segundosEsperaImpressaoCupom, bool _solicitarCPFCliente, bool _identificarAtendente, bool _permitirOperacoesAdm)
        {
            POS = _pos;
            numeroTerminal = _numeroTerminal;
            numeroPDV = _numeroPDV;
            segundosEsperaImpressaoCupom = _segundosEsperaImpressaoCupom;
            solicitarCPFCliente = _solicitarCPFCliente;
            identificarAtendente = _identificarAtendente;
            permitirOperacoesAdm = _permitirOperacoesAdm;
        }

        /// <summary>
        /// Only raises the flag. The monitoring loop notices it after the current pass, including
        /// any sale in progress, has finished.
        /// </summary>
        public void InformarEncerramentoServico()
        {
            encerrandoServico = true;
        }

        /// <summary>
        /// Polls the terminal forever. Each pass sleeps one second, checks the status and, when the
        /// terminal is available, runs one session (pending pre-sales, then menu or sale, then
        /// disconnect). An exception triggers a second status check that decides between restarting
        /// the loop and ending monitoring for this terminal.
        /// </summary>
        public void MonitorarStatusTerminal()
        {            
            // Session setup must happen on this thread before any DAO call, because every later
            // query runs on this thread's own connection.
            Business.Sistema.ConfigurarSessao(Operacao.ConexaoBancoCFWin);
            Business.Sistema.UsarControleSessaoThreadSafe = true;
            Business.Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;
            while (true)
            {
                // Detailed logging can be switched on or off while running, by creating or
                // deleting Log.cfg or Log.cfg.txt beside the executable. The check repeats every
                // second.
                gerarLogsAdicionais = File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg")) || File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg.txt"));

                this.POS.GerarLogsAdicionais = gerarLogsAdicionais;

                if (gerarLogsAdicionais) POS.GerarLog("MT", numeroTerminal);
                
                // Paces the polling to about once per second. The pause also comes before the very
                // first status check.
                Thread.Sleep(1000);

                // Preset so the value is defined even if VerificarStatusTerminal throws before
                // writing its out parameter.
                StatusTerminal statusTerminal = StatusTerminal.Desconectado;
                try
                {
                    // A false return means the check itself failed. Only a log line is written and
                    // the next pass polls again.
                    bool statusTerminalOK = POS.VerificarStatusTerminal(numeroTerminal, out statusTerminal);
                    if (gerarLogsAdicionais) POS.GerarLog(string.Format("ST: {0}", (short)statusTerminal), numeroTerminal);
                    if (statusTerminalOK)
                    {
                        // Only Disponivel starts a session. Ocupado or Desconectado just wait for
                        // the next poll.
                        if (statusTerminal == StatusTerminal.Disponivel)
                        {
                            if (gerarLogsAdicionais) POS.GerarLog("IO", numeroTerminal);
                            // The session cache is cleared so the pending pre-sales and fuelings
                            // read next come fresh from the database. Pending pre-sales are then
                            // finished before the menu, so leftovers from an earlier session are
                            // settled first.
                            Business.DAO.LimparSessaoAcessoBancoDados();

                            //Tratar pré-vendas pendentes:
                            tratarPreVendasPendentes();

                            // Called before the first sale and again after every sale flow,
                            // whatever its outcome. Reservations held under this terminal number
                            // are cleared at both points.
                            Operacao.LiberarAbastecimentosReservados(numeroTerminal);

                            bool iniciarNovaVenda = false;

                            do
                            {
                                TiposOperacaoTerminalPayGo tipoOperacao = TiposOperacaoTerminalPayGo.Venda;

                                // The menu is skipped when a new sale is being chained. If the
                                // menu is cancelled, it returns Nenhuma, which matches neither
                                // branch below, so the loop ends and the terminal is disconnected.
                                if (permitirOperacoesAdm && !iniciarNovaVenda)
                                {
                                    tipoOperacao = apresentarMenuTipoOperacao();
                                }

                                // Reset before each flow so the do-while repeats only when the
                                // sale flow itself asks for another sale.
                                iniciarNovaVenda = false;

                                if (tipoOperacao == TiposOperacaoTerminalPayGo.Venda)
                                {
                                    if (gerarLogsAdicionais) POS.GerarLog("IV", numeroTerminal);

                                    executarFluxoOperacaoVenda(out iniciarNovaVenda);

                                    Operacao.LiberarAbastecimentosReservados(numeroTerminal);
                                }
                                else if (tipoOperacao == TiposOperacaoTerminalPayGo.OperacaoAdministrativa)
                                {
                                    if (gerarLogsAdicionais) POS.GerarLog("IA", numeroTerminal);

                                    executarOperacaoAdministrativa();
                                }
                            } while (iniciarNovaVenda);

                            if (gerarLogsAdicionais) POS.GerarLog("FO", numeroTerminal);
                            // Ends the session. On the next poll the terminal is checked again and
                            // a new session can begin.
                            POS.DesconectarTerminal(numeroTerminal);
                        }
                    }
                    else
                    {
                        if (gerarLogsAdicionais) POS.GerarLog("ES", numeroTerminal);
                    }
                }
                catch (Exception ex)
                {
                    // Collects the exception details plus the stack trace, which can be null and
                    // is then written as NULL.
                    string erroEncontrado = Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULL");
                    POS.GerarLog("ERRO: " + erroEncontrado, numeroTerminal);

                    //Se ocorreu algum erro anterior ao erro verificar status do terminal (na hora de abrir o terminal/PinPad por ex.), vai levar para este catch, para fazer a checagem de status no terminal/PinPad e já traer o erro correto onde deu problema ---
                    //Teste verificação do status se deu erro na abertura - ID: 1D1638
                    bool ocorreuErroVerificacaoTerminalDevido = false;
                    try
                    {
                        // A second status check decides whether monitoring can resume. Any failure
                        // here, false or thrown, ends monitoring for this terminal.
                        if (POS.VerificarStatusTerminal(numeroTerminal, out statusTerminal))
                        {
                            // A disconnected or busy terminal gets three extra seconds before the
                            // loop resumes, on top of the usual one-second pause.
                            if (statusTerminal == StatusTerminal.Desconectado || statusTerminal == StatusTerminal.Ocupado)
                            {
                                string statusAtualTerminal = statusTerminal == StatusTerminal.Desconectado ? "desconectado" : "ocupado";

                                POS.GerarLog("Terminal " + statusAtualTerminal + ", aguardando alguns segundos e reiniciando monitoramento", numeroTerminal);
                                Thread.Sleep(3000);
                            }

                            // Busy or available terminals are disconnected so the next pass starts
                            // from a fresh connection. A disconnected one is left alone.
                            if (statusTerminal == StatusTerminal.Ocupado || statusTerminal == StatusTerminal.Disponivel)
                            {
                                POS.DesconectarTerminal(numeroTerminal);
                            }
                        }
                        else
                        {
                            // A false return from the check is treated the same as a thrown
                            // exception.
                            ocorreuErroVerificacaoTerminalDevido = true;
                        }
                    }
                    catch
                    {
                        ocorreuErroVerificacaoTerminalDevido = true;
                    }

                    if (ocorreuErroVerificacaoTerminalDevido)
                    {
                        POS.GerarLog("ERRO: Encerrando monitoramento deste terminal devido ao erro descrito acima", numeroTerminal);
                        // Leaves the while loop and the method, so this terminal is no longer
                        // polled.
                        break;
                    }
                    else
                        POS.GerarLog("Monitoramento reiniciado", numeroTerminal);
                    //--- fim Teste verificação do status se deu erro na abertura - ID: 1D1638
                }

                //Encerrar o monitoramento caso o serviço PagServer seja finalizado.
                if (encerrandoServico)
                {
                    // Normal shutdown path. The terminal's log file is closed before the loop
                    // ends.
                    POS.GerarLog("Encerrando monitoramento", numeroTerminal);
                    POS.FecharArquivoLog(numeroTerminal);
                    break;
                }
            }
        }

        /// <summary>
        /// Finishes every pre-sale that TEF reports as pending for this terminal and this TEF type.
        /// Each one goes through finalizarOperacao in recovery mode, with no failure flag and
        /// tratandoPreVendaPendente set to true. The new-sale output is discarded.
        /// </summary>
        private void tratarPreVendasPendentes()
        {
            // Returns at once when the lookup gives null or an empty list.
            List<PreVendaTEF> preVendasPendentes = TEF.RecuperarPreVendasTEFPendentesTerminal(POS.TipoTEF, numeroTerminal);
            if (Util.IsNullOrEmpty(preVendasPendentes))
                return;

            bool iniciarNovaVenda;

            foreach (PreVendaTEF preVenda in preVendasPendentes)
            {
                finalizarOperacao(preVenda, false, true, out iniciarNovaVenda);
            }
        }

        /// <summary>
        /// Faz pedido do CPF CNPJ do cliente final
        /// </summary>
        /// <param name="cpfCnpj"></param>
        /// <returns></returns>
        private bool solicitarCPFCNPJCliente(out string cpfCnpj)
        {
            // Accepts 0 to 14 characters. Blank input returns true with that blank text, so the
            // sale goes on without a customer document. Only a cancelled prompt returns false.
            cpfCnpj = string.Empty;
            bool ok = false;
            bool cancelar = false;

            do
            {
                ok = false;
                cancelar = false;

                if (!POS.SolicitarEntradaDadoTerminal(numeroTerminal, "Informe o CPF/CNPJ:", null, 0, 14, false, false, out cpfCnpj))
                {
                    cancelar = true;
                    break;
                }

                // Validation runs only for non-blank input, so the customer can decline to give a
                // document.
                if (cpfCnpj != null && cpfCnpj.Trim().Length > 0)
                {
                    //Valida CNPJ e CPF
                    if (!Util.CPFValido(cpfCnpj) && !Util.CNPJValido(cpfCnpj))
                    {
                        // The text is accepted if it passes either the CPF check or the CNPJ
                        // check. Despite its name, setting ok to true here means "ask again".
                        POS.ApresentarMensagemVisor(numeroTerminal, "CPF ou CNPJ inválido", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                        ok = true;
                    }
                }
            } while (ok);

            // True both for a valid document and for blank input. False only when the terminal
            // prompt was cancelled.
            return !cancelar;
        }

        /// <summary>
        /// Faz pedido de identificação do atendente
        /// </summary>
        /// <param name="atendente"></param>
        /// <returns></returns>
        private bool identificarAtendentePreVenda(out Funcionario atendente)
        {
            // Returns false only when the prompt is cancelled, which makes the sale flow abandon
            // the sale. Blank input returns true with a null attendant, so the sale goes on
            // unidentified. An unknown code or password shows a message and asks again.
            atendente = null;
            bool ok = false;
            bool cancelar = false;
            // A generic profile value of 1 selects password identification, with up to 10
            // characters and the sixth argument true. Any other value asks for a numeric code of
            // up to 6 characters.
            bool identificarPorSenha = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.TipoIdentificacaoFentradorAbastecimentoCI)) == 1;

            do
            {
                atendente = null;
                cancelar = false;
                ok = false;

                bool pedidoOK = false;
                string codigoSenhaAtendente;

                if (identificarPorSenha)
                    pedidoOK = POS.SolicitarEntradaDadoTerminal(numeroTerminal, "Atendente:", null, 0, 10, false, true, out codigoSenhaAtendente);
                else
                    pedidoOK = POS.SolicitarEntradaDadoTerminal(numeroTerminal, "Código do atendente:", null, 0, 6, false, false, out codigoSenhaAtendente);
                
                if (!pedidoOK)
                {
                    cancelar = true;
                    break;
                }

                // Blank or whitespace input leaves the loop with atendente still null and cancelar
                // false.
                if (Util.IsNullOrTrimEmpty(codigoSenhaAtendente))
                {
                    break;
                }

                // A password is looked up as typed. A code is first converted with Util.ToInt32.
                if (identificarPorSenha)
                    atendente = Business.Funcionario.RecuperarPorSenha(codigoSenhaAtendente);
                else
                    atendente = Business.Funcionario.RecuperarPorCodigo(Util.ToInt32(codigoSenhaAtendente));

                // Not found: after the message, ok is set so the prompt repeats.
                if (atendente == null)
                {
                    POS.ApresentarMensagemVisor(numeroTerminal, "Func. nao\rencontrado", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                    ok = true;
                }
                else
                {
                    // The identification mode is recorded on the employee so each ItemVenda can
                    // copy it into ModoIdentificacaoAtendente.
                    if (identificarPorSenha)
                        atendente.ModoIdentificacaoPessoa = Data.Enum.ModosIdentificacaoPessoa.Identificacao_POS;
                    else
                        atendente.ModoIdentificacaoPessoa = Data.Enum.ModosIdentificacaoPessoa.Identificacao_Codigo;
                }

            } while (ok);

            return !cancelar;
        }

        /// <summary>
        /// Shows the three-option menu and maps the selected index onto TiposOperacaoTerminalPayGo.
        /// </summary>
        private TiposOperacaoTerminalPayGo apresentarMenuTipoOperacao()
        {
            List<string> listaOpcoes = new List<string>();
            listaOpcoes.Add("Venda");
            listaOpcoes.Add("Op. Administrativas");
            listaOpcoes.Add("Cancelar");

            int idxOpcao;

            // Index plus one follows the enum order: 0 gives Venda (1) and 1 gives
            // OperacaoAdministrativa (2). Cancelar, index 2, gives 3, which matches neither branch
            // in the caller, so it ends the session the same way a cancelled menu (Nenhuma) does.
            return POS.SolicitarSelecaoOpcaoMenu(numeroTerminal, "Escolha a operação:", listaOpcoes, out idxOpcao) == false ? TiposOperacaoTerminalPayGo.Nenhuma : (TiposOperacaoTerminalPayGo)(idxOpcao + 1);
        }

        /// <summary>
        /// Executa fluxo principal de venda da aplicação PagServer (POSWiFi), onde inicia imediatamente o pedido de pagamentos no cartão quando há abastecimento
        /// disponível, e depois vai incluindo mais itens para então passar novamente pelo processo de pagamento de cartão. Assim preserva os itens de Abast. e
        /// desconto de combustível para não haver distorção de preço nos abast. ao serem incluídos em uma venda com vários itens fora de ordem.
        /// </summary>
        /// <param name="iniciarNovaVenda"></param>
        private void executarFluxoOperacaoVenda(out bool iniciarNovaVenda)
        {
            // Set first because the early returns below leave without reaching finalizarOperacao.
            iniciarNovaVenda = false;

            // A sale needs at least one registered card (counted with the argument true).
            // Otherwise the attendant sees a message and the flow ends.
            int nCartoes = Business.Cartao.RecuperarQuantidadeCartoes(true, false);
            if (nCartoes <= 0)
            {
                POS.ApresentarMensagemVisor(numeroTerminal, "Não existem cartões\rcadastrados!", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                return;
            }
            else
            {
                // The PDV's last cash register is required. It is stored in Sistema.UltimoCaixa,
                // which venderAbastecimento later reads for its missing-price log line.
                Caixa caixa = Business.Caixa.RecuperarUltimoCaixa((short)numeroPDV, false);
                if (caixa == null)
                {
                    POS.GerarLog(string.Format("Não encontrou o último caixa do PDV {0}", numeroPDV), numeroTerminal);
                    POS.ApresentarMensagemVisor(numeroTerminal, string.Format("Nenhum caixa foi aberto no PDV {0}", numeroPDV), TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Alerta);
                    return;
                }

                Business.Sistema.UltimoCaixa = caixa;

                List<string> listaOpcoes = new List<string>();
                int idxOpcao;
                bool pagarCartao = false;
                bool fecharOpcoes = false;
                bool cancelarVendaAoSair = false;

                // Profile parameters are reread at the start of every sale, so changes made
                // between sales take effect.
                Operacao.AtualizarLeituraParametrosPerfil();

                Venda operacaoVenda;
                // Creates the pre-sale and its Venda together. The pre-sale starts as
                // ImpressaoComprovanteTEFPendenteImpressoraCaixa and is switched to Aberta just
                // before payment.
                PreVendaTEF preVenda = Operacao.IniciarPreVendaTEF(out operacaoVenda, string.Empty, numeroTerminal, numeroPDV, StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraCaixa, POS.ImpressaoViaPOS, false, null);

                if (identificarAtendente)
                {
                    Funcionario atendente;
                    // Cancelling identification abandons the sale here, before any item is added.
                    if (!identificarAtendentePreVenda(out atendente)) return;
                    preVenda.Atendente = atendente;
                }

                if (solicitarCPFCliente)
                {
                    string cpfCNPJCliente;

                    if (!solicitarCPFCNPJCliente(out cpfCNPJCliente)) return;

                    preVenda.CPFCNPJCliente = cpfCNPJCliente;
                    // The document is stored on both objects: the pre-sale for the payment side,
                    // the Venda for the fiscal sale.
                    operacaoVenda.CPF_CNPJ_Consumidor = cpfCNPJCliente;
                }

                // Menu loop. It ends only by Cancelar, by Pagamento cartao, or by a menu cancel
                // while the sale has no items yet.
                do
                {
                    //Montar menu de opções e identificação do que deve ser solicitado no POS
                    int idxOpInclAbstc = -1;
                    // -1 marks an option that is not on the menu. No selected index can equal it.
                    int idxOpPagarCartao = -1;
                    int idxOpVendaProdSemAbstc = -1;
                    int idxOpVendaServSemAbstc = -1;
                    int idxOpCancelar = -1;

                    listaOpcoes.Clear();

                    // Indices come from the list count, so they shift with the mode. With no
                    // items: 0 fuel, 1 product, 2 service, 3 cancel, no payment. After the first
                    // item: 0 payment, 1 fuel, 2 product, 3 service, 4 cancel.
                    if (pagarCartao)
                    {
                        listaOpcoes.Add("Pagamento cartao");
                        idxOpPagarCartao = listaOpcoes.Count - 1;
                    }

                    if (pagarCartao)
                        listaOpcoes.Add("Incluir abastecim.");                    
                    else
                        listaOpcoes.Add("Venda abastecim.");

                    idxOpInclAbstc = listaOpcoes.Count - 1;

                    if (pagarCartao)
                        listaOpcoes.Add("Incluir produto");
                    else
                        listaOpcoes.Add("Venda produto");

                    idxOpVendaProdSemAbstc = listaOpcoes.Count - 1;
                    
                    if (pagarCartao)
                        listaOpcoes.Add("Incluir serviço");
                    else
                        listaOpcoes.Add("Venda serviço");

                    idxOpVendaServSemAbstc = listaOpcoes.Count - 1;
                    
                    if (pagarCartao)
                        listaOpcoes.Add("Cancelar venda");
                    else
                        listaOpcoes.Add("Cancelar");

                    idxOpCancelar = listaOpcoes.Count - 1;

                    string msgVisor;
                    // After the first item the header shows the running total. Before that it
                    // shows up to 9 characters of the attendant's name, or a generic prompt.
                    if (pagarCartao)
                        msgVisor = string.Format("{0:c} - Escolha:", preVenda.ValorTotal);
                    else if (preVenda.Atendente != null)
                        msgVisor = string.Format("{0} - Escolha:", preVenda.Atendente.Nome.SubstringEx(9));
                    else
                        msgVisor = "Escolha uma opção:";

                    // The last two arguments are true only while the sale has no items. A menu
                    // cancel then leaves with neither flag set, so no message is shown and nothing
                    // is finalized. Once items exist, a menu cancel just redraws the menu.
                    if (!POS.SolicitarSelecaoOpcaoMenu(numeroTerminal, msgVisor, listaOpcoes, out idxOpcao, !pagarCartao, !pagarCartao))
                    {
                        if (!pagarCartao)
                            break;
                    }
                    else
                    {
                        // Stays null when the item routine returns null (cancelled or rejected
                        // entry). The sale is then left unchanged and the menu is shown again.
                        ItemPreVendaTEF novoItem = null;
                        if (idxOpcao == idxOpInclAbstc)
                        {
                            novoItem = venderAbastecimento(operacaoVenda);
                        }
                        else if (idxOpcao == idxOpVendaProdSemAbstc)
                        {
                            novoItem = venderProduto(operacaoVenda);
                        }
                        else if (idxOpcao == idxOpVendaServSemAbstc)
                        {
                            novoItem = venderServico(operacaoVenda);
                        }

                        else if (idxOpcao == idxOpCancelar)
                        {
                            cancelarVendaAoSair = true;
                            break;
                        }

                        else if (idxOpcao == idxOpPagarCartao)
                        {
                            fecharOpcoes = true;
                            break;
                        }

                        if (novoItem != null)
                        {
                            // Items are numbered 1, 2, 3… in the order added. The same number goes
                            // to the matching ItemVenda.
                            novoItem.NumeroItem = (short)(preVenda.Itens.Count + 1);
                            novoItem.PreVendaTEF = preVenda;                            
                            preVenda.Itens.Add(novoItem);
                            // From the first accepted item on, the menu switches to the payment
                            // layout and the running-total header.
                            pagarCartao = true;

                            //Incluir também na venda do PDV, para fins de relatórios e retaguarda:
                            ItemVenda itemNaVenda = new ItemVenda();                            
                            // Fuel from pump automation takes the nozzle and fuel from the fueling
                            // record. Manually entered fuel takes them from the nozzle's tank.
                            // Products and services leave both unset.
                            if (novoItem.AbastecimentoAutomacao != null)
                            {
                                itemNaVenda.AbastecimentoAutomacao = novoItem.AbastecimentoAutomacao;
                                itemNaVenda.Bico = itemNaVenda.AbastecimentoAutomacao.Bico;
                                itemNaVenda.Combustivel = itemNaVenda.Bico.Tanque.Combustivel;
                            }
                            else if (novoItem.Bico != null)
                            {
                                itemNaVenda.Bico = novoItem.Bico;
                                itemNaVenda.Combustivel = itemNaVenda.Bico.Tanque.Combustivel;
                            }
                            // The pre-sale's attendant, which can be null, is copied to every
                            // item, along with how that attendant was identified.
                            itemNaVenda.Atendente = preVenda.Atendente;
                            if (itemNaVenda.Atendente  != null)
                                itemNaVenda.ModoIdentificacaoAtendente = itemNaVenda.Atendente.ModoIdentificacaoPessoa;

                            itemNaVenda.NumeroItem = novoItem.NumeroItem;
                            itemNaVenda.PrecoUnitario = novoItem.PrecoUnitario;
                            itemNaVenda.Produto = novoItem.Produto;
                            itemNaVenda.Quantidade = novoItem.Quantidade;
                            itemNaVenda.Servico = novoItem.Servico;
                            itemNaVenda.Situacao = SituacoesItemVenda.Normal;
                            itemNaVenda.ValorTotal = novoItem.ValorTotal;
                            itemNaVenda.Venda = operacaoVenda;

                            operacaoVenda.Itens.Add(itemNaVenda);
                            // The net total is rounded to 2 decimals after each addition. For
                            // example, 35.50 plus 12.347 is stored as 47.85, which keeps
                            // floating-point drift out of the total.
                            operacaoVenda.ValorTotalLiquido = Math.Round(operacaoVenda.ValorTotalLiquido + itemNaVenda.ValorTotal, 2);
                        }
                    }
                } while (true);

                // A cancelled sale shows only the message. This branch neither saves the pre-sale
                // nor runs finalizarOperacao.
                if (cancelarVendaAoSair)
                {
                    POS.ApresentarMensagemVisor(numeroTerminal, "Venda cancelada!", TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Nenhum);
                }
                else if (fecharOpcoes)
                {
                    // Saved as Aberta before the card is charged, so the pre-sale is on record
                    // during the payment.
                    preVenda.Situacao = StatusPreVendaTEF.Aberta;                    
                    Operacao.SalvarPreVendaTEF(preVenda, true, false);

                    TransacaoTEFDiscado transacaoTEF = null;
                    TransacaoCliSiTef transacaoCliSiTef = null;

                    bool transacaoSucessoTEF = false;
                    bool tentarNovamente = false;
                    bool impressaoOK = false;


                    // Payment retry loop. It repeats only when printing failed, the payment call
                    // did not return normally, and the attendant answers Sim.
                    do
                    {
                        //Critério utilizado para pré-venda, pois houve abast. em pagto no cartão
                        tentarNovamente = false;
                        transacaoSucessoTEF = false;
                        impressaoOK = false;

                        bool retornoOK;
                        // Returns whether printing succeeded. retornoOK reports whether the
                        // payment call itself completed.
                        impressaoOK = POS.ExecutarTransacaoPagamentoTEF(numeroTerminal, preVenda, out transacaoTEF, out transacaoCliSiTef, out retornoOK);

                        // Approval is judged by TEF type: an authorized transaction for the dialed
                        // TEF, or a non-blank authorization code for the other type.
                        if (POS.TipoTEF == TiposTEF.POSWithTEFDiscado)
                        {
                            transacaoSucessoTEF = transacaoTEF != null && transacaoTEF.Autorizada;
                        }
                        else
                        {
                            transacaoSucessoTEF = !Util.IsNullOrTrimEmpty(transacaoCliSiTef.CodigoAutorizacao);
                        }

                        // Approved but not printed: the pre-sale is marked cancelled and
                        // ConfirmarTransacaoTEF is called with false, which undoes the approved
                        // transaction.
                        if (!impressaoOK && transacaoSucessoTEF)
                        {
                            //Cancela se falhou a impressão DF, mas transação foi boa - cliente se identificou mas venda não foi finalizada. Reverter operação no TEF, desfazer ela.
                            preVenda.Situacao = StatusPreVendaTEF.TransacaoTEFCancelada;

                            DetalhePagamentoCartao pagtoCartao = null;
                            int erroTEF = 0;
                            POS.ConfirmarTransacaoTEF(numeroTerminal, preVenda, false, out pagtoCartao, out erroTEF);
                        }

                        // Retry is offered only when the payment call also failed. A Não answer,
                        // or a failed prompt, ends the loop with the last result.
                        if (!impressaoOK && !retornoOK)
                        {
                            RespostaSimNao respostTentarNovamente;
                            if (POS.ApresentarMensagemVisorSimNao(numeroTerminal, "Tentar novamente?", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Nenhum, out respostTentarNovamente))
                            {
                                if (respostTentarNovamente == RespostaSimNao.Sim)
                                    tentarNovamente = true;
                            }
                        }
                    } while (tentarNovamente);

                    // The card is identified only for an approved and printed payment. Every other
                    // outcome goes to TransacaoTEFCancelada.
                    if (transacaoSucessoTEF && impressaoOK)
                    {
                        // A null result leaves TransacaoTEFNaoIdentificada with no payment record,
                        // and that status is passed on to finalizarOperacao.
                        Cartao cartaoIdentificado = identificarCartao(transacaoTEF, transacaoCliSiTef);
                        if (cartaoIdentificado == null)
                            preVenda.Situacao = StatusPreVendaTEF.TransacaoTEFNaoIdentificada;
                        else
                        {
                            DetalhePagamentoCartao pagtoCartao;
                            if (POS.TipoTEF == TiposTEF.POSWithTEFDiscado)
                            {
                                //Cartão TEF Discado
                                pagtoCartao = new DetalhePagamentoCartao(null, cartaoIdentificado, TiposTEF.POSWithTEFDiscado, transacaoTEF);
                                // The dialed TEF receipt is the single copy's lines joined with
                                // CRLF.
                                pagtoCartao.TextoComprovanteTEF = string.Join("\r\n", transacaoTEF.LinhasComprovanteViaUnica);
                                pagtoCartao.GerenciadorId = 1;

                                pagtoCartao.PreVendaTEF = preVenda;
                                preVenda.PagamentosComCartao.Add(pagtoCartao);
                            }
                            else
                            {
                                //Cartão CliSiTef
                                pagtoCartao = new DetalhePagamentoCartao(transacaoCliSiTef, cartaoIdentificado, TiposTEF.CliSiTef, null);
                                // Builds the stored receipt text: copy 1, then three lines holding
                                // "-", then copy 2, then six line feeds.
                                pagtoCartao.TextoComprovanteTEF = transacaoCliSiTef.ComprovanteVia1 + '\n' + '-' + '\n' + '-' + '\n' + '-' + '\n' + transacaoCliSiTef.ComprovanteVia2 + new string('\n', 6);
                                pagtoCartao.GerenciadorId = 4;
                                pagtoCartao.CartaoDefinitivoIdentificado = true;

                                pagtoCartao.PreVendaTEF = preVenda;
                                preVenda.PagamentosComCartao.Add(pagtoCartao);
                            }

                            // The payment is saved in the pending-print state. finalizarOperacao
                            // then waits on it until the cashier's side prints.
                            preVenda.Situacao = StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraCaixa;
                            Operacao.SalvarPreVendaTEF(preVenda, false, true);
                        }
                    }
                    else
                    {
                        // This status is not saved here. finalizarOperacao saves it when it marks
                        // the pre-sale as finished.
                        preVenda.Situacao = StatusPreVendaTEF.TransacaoTEFCancelada;                        
                    }

                    // The failure flag is the reverse of approval, so an approved sale whose card
                    // was not identified is finalized as not failed.
                    finalizarOperacao(preVenda, !transacaoSucessoTEF, false, out iniciarNovaVenda);
                }
            }
        }

        /// <summary>
        /// Runs an administrative operation on the terminal. Only when it succeeds and produces
        /// receipt lines is that receipt wrapped in an item-less pre-sale and sent through the same
        /// print-and-finalize path as a sale.
        /// </summary>
        private void executarOperacaoAdministrativa()
        {
            TransacaoTEFDiscado transacaoTEF;
            if (POS.ExecutarOperacaoAdministrativa(numeroTerminal, out transacaoTEF))
            {
                // Operations with no receipt lines produce no record and no printing.
                if (transacaoTEF != null && !Util.IsNullOrEmpty(transacaoTEF.LinhasComprovanteViaUnica))
                {
                    PreVendaTEF preVenda = new PreVendaTEF();
                    preVenda.OperacaoAdministrativa = true;
                    preVenda.DataHoraCPU = DateTime.Now;
                    preVenda.NumeroPDVImpressao = numeroPDV;
                    preVenda.NumeroTerminal = numeroTerminal;

                    // No card and no cash register are attached. The payment record only carries
                    // the transaction and its receipt text.
                    DetalhePagamentoCartao pagtoCartao = new DetalhePagamentoCartao(null, null, TiposTEF.POSWithTEFDiscado, transacaoTEF);
                    pagtoCartao.TextoComprovanteTEF = string.Join("\r\n", transacaoTEF.LinhasComprovanteViaUnica);
                    pagtoCartao.PreVendaTEF = preVenda;

                    preVenda.PagamentosComCartao.Add(pagtoCartao);

                    preVenda.Situacao = StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraCaixa;
                    // Saved in the pending-print state so the cashier's side can print it, while
                    // finalizarOperacao waits.
                    Operacao.SalvarPreVendaTEF(preVenda, false, true);

                    bool iniciarNovaVenda;
                    finalizarOperacao(preVenda, false, false, out iniciarNovaVenda);
                }
            }
        }

        /// <summary>
        /// Shared final step for sales, administrative operations and recovered pending pre-sales.
        /// In order, it waits for printing, optionally prints on the terminal, confirms the TEF
        /// transaction, shows the outcome and marks the pre-sale Finalizado. A failed confirmation,
        /// or a failed display on the administrative success message, returns before Finalizado is
        /// set. iniciarNovaVenda is always false on return.
        /// </summary>
        private void finalizarOperacao(PreVendaTEF preVenda, bool transacaoTEFMalSucedida, bool tratandoPreVendaPendente, out bool iniciarNovaVenda)
        {
            iniciarNovaVenda = false;

            int codigoErroTransacaoTEF = 0;

            // Only the two pending-print states wait. aguardarImpressaoCupons replaces preVenda
            // with the reread instance, so the checks below see the status written by the printing
            // side.
            if (preVenda.Situacao == StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraCaixa || preVenda.Situacao == StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraPOS)
                aguardarImpressaoCupons(ref preVenda, preVenda.OperacaoAdministrativa);

            // When the terminal prints on its own, a pre-sale pending on the terminal printer, or
            // concluded by the till (which hands the document text over unprinted), prints the
            // fiscal document and then the TEF receipt on the terminal. If either print fails, the
            // status becomes ImpressaoFalhaDevidoErro.
            if (POS.ImpressaoViaPOS)
            {
                if (preVenda.Situacao == StatusPreVendaTEF.ImpressaoTEFConcluida || preVenda.Situacao == StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraPOS)
                {
                    bool ok = POS.ImprimirDocumentoFiscal(numeroTerminal, preVenda.TextoDocumentoFiscal);
                    if (ok)
                    {
                        ok = POS.ImprimirComprovanteTEF(numeroTerminal, preVenda);
                    }

                    if (ok)
                        preVenda.Situacao = StatusPreVendaTEF.ImpressaoTEFConcluida;
                    else
                        preVenda.Situacao = StatusPreVendaTEF.ImpressaoFalhaDevidoErro;
                }
            }

            // Confirmation runs only once per pre-sale. TransacaoTEFConfirmada is saved right
            // after success, so a later recovery pass skips it.
            if (!preVenda.TransacaoTEFConfirmada)
            {
                DetalhePagamentoCartao pagtoCartao = null;

                // The third argument is true for a live sale and false when recovering a pending
                // pre-sale.
                if (!POS.ConfirmarTransacaoTEF(numeroTerminal, preVenda, !tratandoPreVendaPendente, out pagtoCartao, out codigoErroTransacaoTEF))
                {
                    // On failure, any payment detail returned is attached and saved. The method
                    // then returns without setting Finalizado.
                    if (pagtoCartao != null)
                    {
                        pagtoCartao.PreVendaTEF = preVenda;
                        preVenda.PagamentosComCartao.Add(pagtoCartao);
                        Operacao.SalvarPreVendaTEF(preVenda, false, true);
                    }
                    return;
                }

                preVenda.TransacaoTEFConfirmada = true;
                DAO.Salvar(preVenda);
            }

            // Message choice: concluded shows success (not in recovery), the failure flag shows
            // cancelled, and every other case builds the detailed cancellation text below.
            if (preVenda.Situacao == StatusPreVendaTEF.ImpressaoTEFConcluida)
            {
                if (!tratandoPreVendaPendente)
                {
                    if (preVenda.OperacaoAdministrativa)
                    {
                        short idxMensagem;
                        // Administrative operations wait for a key press. If that display call
                        // fails, the method returns before Finalizado is set.
                        if (!POS.ApresentarMensagemVisor(numeroTerminal, "Impressão concluída!" + (preVenda.NumeroDocImpresso > 0 ? "\rDoc: " + preVenda.NumeroDocImpresso.ToString("000000") : string.Empty), TiposMensagemVisor.AguardarPressionamentoTecla, out idxMensagem, TiposAlertaSonoro.Sucesso))
                            return;
                    }
                    else
                        POS.ApresentarMensagemVisor(numeroTerminal, "Impressão concluída!" + (preVenda.NumeroDocImpresso > 0 ? "\rDoc: " + preVenda.NumeroDocImpresso.ToString("000000") : string.Empty), TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Sucesso);
                }
            }
            else if (transacaoTEFMalSucedida)
                POS.ApresentarMensagemVisor(numeroTerminal, preVenda.OperacaoAdministrativa ? "Operação cancelada" : "Venda cancelada", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
            else if (!transacaoTEFMalSucedida)
            {
                // Example: a sale with no printed document, recovered as pending, with a TEF error
                // code above 0 and a payment with NSU 1234 of 50.00 shows "VENDA CANCELADA", the
                // problem line, "Trn TEF não realizada.", "Valor....: 50.00" and "NSU Tef: 1234",
                // one per display line.
                string mensagemVisor = string.Empty;
                string mensagemFinal = string.Empty;
                if (preVenda.OperacaoAdministrativa)
                    mensagemFinal = "OPERACAO CANCELADA";
                else
                {

                    if (preVenda.NumeroDocImpresso == 0)
                        mensagemFinal = "VENDA CANCELADA\r";

                    if (tratandoPreVendaPendente)
                        mensagemFinal += "Ocorreu um problema com a operação anterior.\r";

                    if (codigoErroTransacaoTEF > 0)
                        mensagemFinal += "-\rTrn TEF não realizada.\r-\r";
                    else
                        mensagemFinal += "-\rVerifique relatório\rdo TEF.\r-\r";

                    // The NSU comes from the first card payment only. Without payments, just the
                    // value is shown.
                    if (!Util.IsNullOrEmpty(preVenda.PagamentosComCartao))
                        mensagemVisor = string.Format("Valor....: {0}\rNSU Tef: {1}\r", preVenda.ValorTotal.ToString("0.00"), preVenda.PagamentosComCartao.First().NSUSistemaTEF);
                    else
                        mensagemVisor = string.Format("Valor: {0}\r", preVenda.ValorTotal.ToString("0.00"));
                }

                mensagemFinal += mensagemVisor;

                POS.ApresentarMensagemVisor(numeroTerminal, mensagemFinal, TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
            }

            // Reached on every path that did not return early. It marks the pre-sale finished and
            // saves it.
            preVenda.Finalizado = true;
            DAO.Salvar(preVenda);
        }

        /// <summary>
        /// Retorna o cartão identificado, ou nulo se não conseguir identificá-lo
        /// </summary>
        /// <param name="transacaoTEF"></param>
        /// <param name="transacaoCliSiTef"></param>
        /// <returns></returns>
        private Cartao identificarCartao(TransacaoTEFDiscado transacaoTEF, TransacaoCliSiTef transacaoCliSiTef)
        {
            // Asks the card lookup to match the transaction's data, after logging the payment kind
            // (credit, debit or unknown), the network and the card name.
            List<Cartao> listaCartoesName = null;

            if (POS.TipoTEF == TiposTEF.POSWithTEFDiscado)
            {
                POS.GerarLog(string.Format("Dados para identificação do cartão (TEF Discado): {0}, Nome Rede: {1}, Nome Cartão: {2}", transacaoTEF.TipoPagamentoTEF == TiposPagamentoTEF.CREDITO_A_VISTA ? "Crédito" : transacaoTEF.TipoPagamentoTEF == TiposPagamentoTEF.Debito ? "Débito" : "Natureza desconhecida", transacaoTEF.NomeRede, transacaoTEF.NomeCartao), this.numeroTerminal);
                listaCartoesName = Business.Cartao.IdentificarCartaoUtilizadoTEFPOSWiFi(transacaoTEF, null, null, null);
            }
            else
            {
                POS.GerarLog(string.Format("Dados para identificação do cartão (TEF Dedicado): {0}, Nome Rede: {1}, Nome Cartão: {2}", transacaoCliSiTef.TipoPagamentoTEF == TiposPagamentoTEF.CREDITO_A_VISTA ? "Crédito" : transacaoCliSiTef.TipoPagamentoTEF == TiposPagamentoTEF.Debito ? "Débito" : "Natureza desconhecida", transacaoCliSiTef.CodigoRede, transacaoCliSiTef.NomeInstituicao), this.numeroTerminal);
                listaCartoesName = Business.Cartao.IdentificarCartaoUtilizadoTEFPOSWiFi(null, transacaoCliSiTef, null, null);
            }

            // No match offers the full card list (argument false) for manual choice. Exactly one
            // match is returned without asking. Several matches are offered in a menu.
            if (listaCartoesName == null || listaCartoesName.Count == 0)
                listaCartoesName = Business.Cartao.RecuperarListaCartoes(false, false);
            else if (listaCartoesName.Count == 1)
                return listaCartoesName[0];

            List<string> listaOpcoes = new List<string>();
            foreach (Cartao c in listaCartoesName)
                listaOpcoes.Add(c.Descricao);

            bool cancelarPesquisa = false;
            int idxCartao = -1;

            do
            {
                cancelarPesquisa = false;
                // Cancelling the menu just shows it again, so the loop ends only when a card is
                // selected.
                if (!POS.SolicitarSelecaoOpcaoMenu(numeroTerminal, "Selecione o cartão", listaOpcoes, out idxCartao, false, true))
                {
                    cancelarPesquisa = true;
                }
            } while (cancelarPesquisa);

            // The selected index points into the same list the option texts were built from.
            return listaCartoesName[idxCartao];
        }

        /// <summary>
        /// Pede os dados necessários para a venda de um serviço, cria e retorna o ItemPreVendaTEF. Retorna nulo em caso de cancelamento.
        /// </summary>
        /// <param name="venda"></param>
        /// <returns></returns>
        private ItemPreVendaTEF venderServico(Venda venda)
        {
            string txtQtdProduto;
            // The service code takes 1 to 6 characters. Cancelling returns null, which leaves the
            // sale unchanged.
            if (!POS.SolicitarEntradaDadoTerminal(numeroTerminal, "Codigo do serviço:", null, 1, 6, false, false, out txtQtdProduto)) return null;

            // The code is converted to an int and used as the service Id. A null result or an Id
            // of 0 or less counts as not found.
            Servico servico = Business.Servico.RecuperarPorId((int)Util.ToInt32(txtQtdProduto));
            if (servico == null || servico.Id <= 0)
            {
                POS.ApresentarMensagemVisor(numeroTerminal, "Serv. nao encontrado", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                return null;
            }

            ItemPreVendaTEF newItem;
            string msgInvalido = null;
            bool possuiPrioridadeNaImpressaoFiscal = false;

            // Checks run in this order: entity, unit price, quantity, item total. Only a rejected
            // quantity asks again. Every other rejection logs the reason and returns null.
            if (!PDV.ValidarEntidadeItemVenda(Data.Enum.TiposEntidadeItemVenda.Servico, servico,  ModosIdentificacaoEntidadeItemVenda.Servico, out msgInvalido, venda, out possuiPrioridadeNaImpressaoFiscal))
            {
                POS.GerarLog(string.Format("Venda do serviço ID={0} não permitida. Motivo: {1}", servico.Id, msgInvalido), numeroTerminal);
                POS.ApresentarMensagemVisor(numeroTerminal, "Serv. indisponível", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                return null;
            }

            newItem = new ItemPreVendaTEF();
            newItem.Servico = servico;
            // Services are always priced at their cash price.
            newItem.PrecoUnitario = (double)servico.PrecoVendaVista;

            if (!PDV.ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda.Servico, servico, newItem.PrecoUnitario, 0, out msgInvalido, venda))
            {
                POS.GerarLog(string.Format("Preço do serviço ID={0} inválido. Motivo: {1}", servico.Id, msgInvalido), numeroTerminal);
                POS.ApresentarMensagemVisor(numeroTerminal, "Preço inválido", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                return null;
            }

            double qtdItem = 0;
            bool continuar = false;

            do
            {
                continuar = false;

                // Quantity is a whole number of up to 3 digits. Zero, or a value the validator
                // rejects, asks again.
                if (!POS.SolicitarEntradaDadoTerminal(numeroTerminal, string.Format("{0} - Qtd:", servico.Descricao.SubstringEx(13)), null, 1, 3, false, false, out txtQtdProduto)) return null;
                qtdItem = Util.ToDouble(txtQtdProduto);

                if (qtdItem <= 0)
                {
                    POS.ApresentarMensagemVisor(numeroTerminal, "Qtde inválida", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                    continuar = true;
                }
                else 
                {
                    // When the item total is not rounded, the quantity is recalculated from the
                    // truncated total. For example, 3 × 3.333 = 9.999 is truncated to 9.99, and
                    // the quantity is then derived from 9.99 and the price.
                    if (!Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(Data.Enum.TiposEntidadeItemVenda.Servico, false)) qtdItem = PDV.CalcularQuantidadeUsandoTruncamentoValores(Util.TruncarValor(qtdItem * newItem.PrecoUnitario, 2), newItem.PrecoUnitario);

                    if (!PDV.ValidarQuantidadeItemVenda(TiposEntidadeItemVenda.Servico, servico, qtdItem, false, out msgInvalido, venda))
                    {
                        POS.GerarLog(string.Format("Qtd do serviço ID={0} inválida. Motivo: {1}", servico.Id, msgInvalido), numeroTerminal);
                        POS.ApresentarMensagemVisor(numeroTerminal, "Qtde inválida", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                        continuar = true;
                    }
                }
            } while (continuar);

            newItem.Quantidade = qtdItem;
            // The total uses the same rounding rule as the quantity step, so quantity and total
            // agree.
            newItem.ValorTotal = Business.Venda.CalcularValorTotalItem(newItem.Quantidade, newItem.PrecoUnitario, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(Data.Enum.TiposEntidadeItemVenda.Servico, false));

            if (!PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.Servico, servico, newItem.ValorTotal, out msgInvalido, venda))
            {
                POS.GerarLog(string.Format("Valor do serviço ID={0} inválido. Motivo: {1}", servico.Id, msgInvalido), numeroTerminal);
                POS.ApresentarMensagemVisor(numeroTerminal, "Valor item inválido", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                return null;
            }

            return newItem;
        }

        /// <summary>
        /// Pede os dados necessários para a venda de um produto, cria e retorna o ItemPreVendaTEF. Retorna nulo em caso de cancelamento.
        /// </summary>
        /// <param name="venda"></param>
        /// <returns></returns>
        private ItemPreVendaTEF venderProduto(Venda venda)
        {
            string valor;
            // The product code takes 1 to 15 characters.
            if (!POS.SolicitarEntradaDadoTerminal(numeroTerminal, "Codigo do produto:", null, 1, 15, false, false, out valor)) return null;

            ModosIdentificacaoEntidadeItemVenda retornoModoIdentificacaoProduto;
            List<Produto> produtosRecuperados = Business.Produto.Recuperar(valor, string.Empty, out retornoModoIdentificacaoProduto, out bool foiBloqueadoPrecoOuEstoqueZerado);

            // Rejected unless exactly one product is found and it was identified by a GTIN EAN-13
            // or EAN-8 barcode. Any other way of identifying it counts as not found.
            if (Util.IsNullOrEmpty(produtosRecuperados)
                || produtosRecuperados.Count > 1
                || (retornoModoIdentificacaoProduto != ModosIdentificacaoEntidadeItemVenda.GTINEAN13 && retornoModoIdentificacaoProduto != ModosIdentificacaoEntidadeItemVenda.GTINEAN8))
            {
                POS.ApresentarMensagemVisor(numeroTerminal, "Prod. nao encontrado", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                return null;
            }

            Produto produto = produtosRecuperados[0];

            ItemPreVendaTEF newItem;
            string msgInvalido = null;
            bool possuiPrioridadeImpressaoFiscal = false;

            if (!PDV.ValidarEntidadeItemVenda(TiposEntidadeItemVenda.Produto, produto, retornoModoIdentificacaoProduto, out msgInvalido, venda, out possuiPrioridadeImpressaoFiscal))
            {
                POS.GerarLog(string.Format("Venda do produto ID={0} não permitida. Motivo: {1}", produto.Id, msgInvalido), numeroTerminal);
                POS.ApresentarMensagemVisor(numeroTerminal, "Prod. indisponível", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                return null;
            }

            newItem = new ItemPreVendaTEF();
            newItem.Produto = produto;
            // A product without a cash price gets 0, and that 0 is then checked by the price
            // validation.
            newItem.PrecoUnitario = (double)(produto.PrecoVendaVista ?? 0);

            if (!PDV.ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda.Produto, produto, newItem.PrecoUnitario, 0, out msgInvalido, venda))
            {
                POS.GerarLog(string.Format("Preço do produto ID={0} inválido. Motivo: {1}", produto.Id, msgInvalido), numeroTerminal);
                POS.ApresentarMensagemVisor(numeroTerminal, "Preço inválido", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                return null;
            }

            double qtdItem = 0;
            bool continuar = false;

            do
            {
                continuar = false;

                // Fractional products use the input mask with three decimal places and up to 7
                // characters. Other products take a whole number of up to 3 digits.
                if (!POS.SolicitarEntradaDadoTerminal(numeroTerminal, string.Format("{0} - Qtd:", produto.Descricao.SubstringEx(13)), produto.QuantidadeFracionada ? "@@@@,@@@" : null, 1, produto.QuantidadeFracionada ? 7 : 3, false, false, out valor))
                    return null;

                qtdItem = Util.ToDouble(valor);

                if (qtdItem <= 0)
                {
                    POS.ApresentarMensagemVisor(numeroTerminal, "Qtde inválida", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                    continuar = true;
                }
                else
                {
                    // For fractional products the digits typed are thousandths. For example,
                    // typing 1500 gives a quantity of 1.5.
                    qtdItem = produto.QuantidadeFracionada ? Math.Round(qtdItem / 1000, 3) : qtdItem;

                    // Same truncation rule as for services, using the new item's AditivoReagente
                    // to choose whether the total is rounded.
                    if (!Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(Data.Enum.TiposEntidadeItemVenda.Produto, newItem.AditivoReagente)) qtdItem = PDV.CalcularQuantidadeUsandoTruncamentoValores(Util.TruncarValor(qtdItem * newItem.PrecoUnitario, 2), newItem.PrecoUnitario);

                    if (!PDV.ValidarQuantidadeItemVenda(TiposEntidadeItemVenda.Produto, produto, qtdItem, false, out msgInvalido, venda))
                    {
                        POS.GerarLog(string.Format("Qtd do produto ID={0} inválida. Motivo: {1}", produto.Id, msgInvalido), numeroTerminal);
                        POS.ApresentarMensagemVisor(numeroTerminal, "Qtde inválida", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                        continuar = true;
                    }
                }
            } while (continuar);

            newItem.Quantidade = qtdItem;
            // The total is recalculated from the final quantity, using the same rounding choice as
            // the quantity step.
            newItem.ValorTotal = Business.Venda.CalcularValorTotalItem(newItem.Quantidade, newItem.PrecoUnitario, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(Data.Enum.TiposEntidadeItemVenda.Produto, newItem.AditivoReagente));

            if (!PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.Produto, produto, newItem.ValorTotal, out msgInvalido, venda))
            {
                POS.GerarLog(string.Format("Valor do produto ID={0} inválido. Motivo: {1}", produto.Id, msgInvalido), numeroTerminal);
                POS.ApresentarMensagemVisor(numeroTerminal, "Valor item inválido", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                return null;
            }

            return newItem;
        }

        /// <summary>
        /// Processo de aguardo da impressão dos cupons (CF DF e TEF na impressora do Terminal), finaliza em caso de erro na impressão ou cancelamento do terminal.
        /// </summary>
        /// <param name="preVenda"></param>
        private void aguardarImpressaoCupons(ref PreVendaTEF preVenda, bool operacaoAdministrativa)
        {
            // The value is in milliseconds: one second per wait step.
            int aguardarPorTempoSegundos = 1000;
            // For example, a 30-second setting gives a limit of 30000 ms.
            int tempoMaximoAguardoMS = segundosEsperaImpressaoCupom * 1000;
            int tempoAguardadoMS = 0;
            bool continuar = true;

            TiposMensagemVisor tipoViewMsgMonitoramentoImpressao = TiposMensagemVisor.NaoAguardar;
            TiposAlertaSonoro tipoViewSoundMsgMonItr = TiposAlertaSonoro.Nenhum;

            // Remembers the last status seen so the timer can restart whenever the status changes.
            StatusPreVendaTEF situacaoPreVenda = preVenda.Situacao;

            do
            {
                // The session is cleared before the reread so status changes saved outside this
                // loop are seen, not a cached copy.
                DAO.LimparSessaoAcessoBancoDados();

                preVenda = DAO.RecuperarUnico<PreVendaTEF>(preVenda.Id);

                string msgView = string.Empty;
                tipoViewSoundMsgMonItr = TiposAlertaSonoro.Nenhum;
                tipoViewMsgMonitoramentoImpressao = TiposMensagemVisor.NaoAguardar;
                // A missing pre-sale shows an error, waits for a key and ends the wait.
                if (preVenda == null || preVenda.Id <= 0)
                {
                    msgView = "ERRO - Pre-venda\rnão encontrada";
                    tipoViewMsgMonitoramentoImpressao = TiposMensagemVisor.AguardarPressionamentoTecla;
                    continuar = false;
                }
                else
                {
                    // Any status change restarts the countdown. A pre-sale that moves between
                    // states therefore gets the full waiting time again.
                    if (situacaoPreVenda != preVenda.Situacao)
                    {
                        situacaoPreVenda = preVenda.Situacao;
                        tempoAguardadoMS = 0;
                    }

                    switch (preVenda.Situacao)
                    {
                        case StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraCaixa:
                            // Shows the whole seconds left. For example, a 30000 ms limit with
                            // 12000 ms waited shows 18.
                            msgView = string.Format("Aguardando impressão\r          {0}", (tempoMaximoAguardoMS - tempoAguardadoMS) / 1000);
                            tipoViewMsgMonitoramentoImpressao = TiposMensagemVisor.NaoAguardar;
                            break;
                        // The terminal-printer state leaves the loop: the caller prints on the
                        // terminal.
                        case StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraPOS:
                            continuar = false;
                            break;
                        // The till issuing the fiscal document (TEF.ImprimirPreVendaTEF) only
                        // shows the message. The one-second sleep happens only in the
                        // cashier-printer state, so this state is reread again right away.
                        case StatusPreVendaTEF.ProcessandoEmissaoComprovanteFiscal:
                            msgView = "Imprimindo...";
                            break;
                        // Concluded printing leaves the loop silently. The caller shows the
                        // success message.
                        case StatusPreVendaTEF.ImpressaoTEFConcluida:
                            continuar = false;
                            break;
                        // Both a print failure and a cancelled transaction end the wait with an
                        // error tone and a key press.
                        case StatusPreVendaTEF.ImpressaoFalhaDevidoErro:
                        case StatusPreVendaTEF.TransacaoTEFCancelada:
                            msgView = "Erro na impressão\rOperacao cancelada";
                            tipoViewSoundMsgMonItr = TiposAlertaSonoro.Erro;
                            tipoViewMsgMonitoramentoImpressao = TiposMensagemVisor.AguardarPressionamentoTecla;
                            continuar = false;
                            break;
                        default:
                            msgView = "Falha desconhecida\rOperacao cancelada";
                            tipoViewSoundMsgMonItr = TiposAlertaSonoro.Erro;
                            tipoViewMsgMonitoramentoImpressao = TiposMensagemVisor.AguardarPressionamentoTecla;
                            continuar = false;
                            break;
                    }
                }

                // If the display call fails, the wait ends. The cleanup below then cancels the
                // pre-sale if it is still pending.
                if (msgView.Length > 0)
                {
                    short idxMensagem = -1;
                    if (!POS.ApresentarMensagemVisor(numeroTerminal, msgView, tipoViewMsgMonitoramentoImpressao, out idxMensagem, tipoViewSoundMsgMonItr))
                        continuar = false;
                }

                // The timeout and the sleep apply only while the cashier's printer is still
                // pending.
                if (continuar && preVenda.Situacao == StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraCaixa)
                {
                    if (tempoAguardadoMS >= tempoMaximoAguardoMS)
                    {
                        tempoAguardadoMS = 0;
                        
                        continuar = false;

                        RespostaSimNao respostTentarNovamente;
                        // Sim keeps waiting with the counter restarted. Não stops. If the question
                        // itself fails, waiting continues.
                        if (POS.ApresentarMensagemVisorSimNao(numeroTerminal, "Deseja continuar\raguardando?", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta, out respostTentarNovamente))
                        {
                            if (respostTentarNovamente == RespostaSimNao.Sim)
                                continuar = true;
                        }
                        else
                            continuar = true;
                    }
                    else
                    {
                        // Sleeps one step and adds it to the time waited. That total is compared
                        // with the limit on the next pass.
                        Thread.Sleep(aguardarPorTempoSegundos);
                        tempoAguardadoMS += aguardarPorTempoSegundos;
                    }
                }

                //Se não continuou por cancelamento da impressão no terminal, cancela a pré-venda pendente:
                if (!continuar && preVenda != null && preVenda.Id > 0 && preVenda.Situacao == StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraCaixa)
                {
                    // Before cancelling, the pre-sale is reread from a cleared session, so the
                    // latest saved status is used.
                    DAO.LimparSessaoAcessoBancoDados();

                    //Recuperar de novo por causa de erro de deadlock do banco de dados devido à troca de statuses no "monitornarEventosTEF"
                    preVenda = DAO.RecuperarUnico<PreVendaTEF>(preVenda.Id);
                    // It is cancelled only if still pending. If the status changed meanwhile, for
                    // example because printing just finished, continuar is set so the loop handles
                    // the new status.
                    if (preVenda != null && preVenda.Id > 0 && preVenda.Situacao == StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraCaixa)
                    {
                        preVenda.Situacao = StatusPreVendaTEF.ImpressaoTEFCancelada;

                        DAO.Salvar(preVenda);

                        POS.ApresentarMensagemVisor(numeroTerminal, operacaoAdministrativa ? "Operação cancelada" : "Venda cancelada!", TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Alerta);
                    }
                    else
                    {
                        continuar = true;
                    }
                }

            } while (continuar);
        }

        /// <summary>
        /// Deletes a pre-sale and all its card payments in one transaction. The payments are queued
        /// before the pre-sale, so the rows that point to it are removed first.
        /// </summary>
        private void excluirPreVendaTEF(PreVendaTEF preVenda)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();

            foreach (DetalhePagamentoCartao pagto in preVenda.PagamentosComCartao)
                comandos.Add(new ComandoBD { Objeto = pagto, TipoComando = TipoComandoBD.Excluir });

            comandos.Add(new ComandoBD { Objeto = preVenda, TipoComando = TipoComandoBD.Excluir });

            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Pede os dados necessários para venda de abastecimento e retorna o ItemPreVendaTEF. Retorna nulo em caso de cancelamento.
        /// </summary>
        /// <param name="venda"></param>
        /// <returns></returns>
        private ItemPreVendaTEF venderAbastecimento(Venda venda)
        {
            // Returns null for any cancellation or rejection. The sale is then unchanged and its
            // menu is shown again.
            string valor;

            List<string> listaOpcoes = new List<string>();
            Bico bico = null;
            bool repetirSelecaoAbastecimento = false;
            ItemPreVendaTEF newItem = null;

            do
            {
                repetirSelecaoAbastecimento = false;

                // The nozzle number takes up to 2 characters. Blank or 0 means "any nozzle", which
                // is allowed only with pump automation.
                if (!POS.SolicitarEntradaDadoTerminal(numeroTerminal, "Numero do bico:", null, 0, 2, false, false, out valor)) return null;

                int nroBico = Util.ToInt32(valor);
                // An unknown nozzle shows a message and returns null. Whether or not the display
                // call succeeds, the result is null.
                if (nroBico > 0)
                {
                    bico = Business.Bico.RecuperarPorId(nroBico, true);
                    if (bico == null)
                    {
                        if (!POS.ApresentarMensagemVisor(numeroTerminal, "Bico desconhecido", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta))
                            return null;

                        return null;
                    }
                }
                else
                {
                    //Se bico não foi informado, seleciona qualquer um disponível, desde que o automatizador de bombas seja utilizado, caso contrário usa o bico encontrado anteriormente pelo NroBico informado.
                    if (!Business.Sistema.UtilizaAutomacaoBombas)
                    {
                        // Without pump automation a nozzle is required. The continue jumps to the
                        // loop condition, which is true, so the prompt repeats.
                        if (!POS.ApresentarMensagemVisor(numeroTerminal, "Informe o bico", TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Alerta))
                            return null;
                        repetirSelecaoAbastecimento = true;
                        continue;
                    }
                }
            } while (repetirSelecaoAbastecimento);

            // A nozzle must have a tank, a fuel and a fuel type, all with positive Ids, before
            // either path can price it.
            if (bico != null && (bico.Tanque == null || bico.Tanque.Id <= 0 || bico.Tanque.Combustivel == null || bico.Tanque.Combustivel.Id <= 0 || bico.Tanque.Combustivel.Tipo == null || bico.Tanque.Combustivel.Tipo.Id <= 0))
            {
                if (!POS.ApresentarMensagemVisor(numeroTerminal, "Bico inválido", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta))
                    return null;

                return null;
            }


            // With automation, fuel is sold from pending fuelings, for any nozzle when none was
            // given or for the chosen nozzle unless it is BicoFora. A BicoFora nozzle, or any
            // nozzle without automation, goes to manual entry.
            if (Business.Sistema.UtilizaAutomacaoBombas && (bico == null || !bico.BicoFora))
            {
                List<AbastecimentoPendente> abastecimento;
                // Nozzle Id 0 asks for pending fuelings on all nozzles. The lookup is given a
                // limit argument of 20.
                if (bico == null)
                    abastecimento = Business.Abastecimento.RecuperarListaAbastecimentosPendentes(true, 0, 20, true, false);
                else
                    abastecimento = Business.Abastecimento.RecuperarListaAbastecimentosPendentes(true, bico.Id, 20, true, false);

                AbastecimentoPendente escolhido = null;

                if (Util.IsNullOrEmpty(abastecimento))
                {
                    POS.ApresentarMensagemVisor(numeroTerminal, string.Format("Sem abastecimentos\rpendentes{0}", bico != null ? string.Concat(" no bico ", bico.Id) : string.Empty), TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Nenhum);
                    return null;
                }
                else if (abastecimento.Count == 1)
                {
                    // A single fueling only asks for confirmation. For example, nozzle 3 at 14:25
                    // for 120.50 shows "B03 14:25 $ 120.50" and then "Confirma valor?".
                    escolhido = abastecimento[0];
                    RespostaSimNao optConfirmaValor;
                    if (!POS.ApresentarMensagemVisorSimNao(numeroTerminal, string.Format("B{0:00} {1:HH:mm} {2}", escolhido.Bico.Id, escolhido.DataHora, "$" + escolhido.ValorTotal.ToString("0.00").PadLeft(7) + "\rConfirma valor?"), TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Nenhum, out optConfirmaValor))
                        return null;

                    if (optConfirmaValor == RespostaSimNao.Nao)
                    {
                        POS.ApresentarMensagemVisor(numeroTerminal, "Venda do abastecim.\rcancelada", TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Alerta);
                        return null;
                    }
                }
                else
                {
                    // Newest fueling first. When the nozzle is already known, the option text
                    // leaves out the nozzle number.
                    abastecimento = abastecimento.OrderByDescending(a => a.DataHoraAutomacao).ToList();
                    listaOpcoes.Clear();
                    foreach (AbastecimentoPendente a in abastecimento)
                    {
                        if (bico == null)
                            listaOpcoes.Add(string.Format("B{0:00} {1:HH:mm} {2}", a.Bico.Id, a.DataHora, "$" + a.ValorTotal.ToString("0.00").PadLeft(7)));
                        else
                            listaOpcoes.Add(string.Format("{0:HH:mm} - {1:c}", a.DataHora, a.ValorTotal));
                    }

                    int opcaoSelecionada;
                    if (!POS.SolicitarSelecaoOpcaoMenu(numeroTerminal, "Escolha o abastecim.", listaOpcoes, out opcaoSelecionada))
                    {
                        return null;
                    }

                    // The chosen index points into the sorted list the options were built from.
                    escolhido = abastecimento[opcaoSelecionada];
                }

                //Recupera o abastecimento tambem com o objeto detalheABastecimento para o PDV WIFI identificar o CPR dos cupons de abast.
                escolhido = Business.Abastecimento.RecuperarPorId(escolhido.Id);

                string retornoMsg = string.Empty;
                string aviso = string.Empty;
                double quantidade = 0;
                // Validation gives back the quantity to sell, plus a short notice for the display
                // and a detailed message for the log when it rejects the fueling.
                if (!Operacao.ValidarAbastecimentoSelecionadoPOSTEF(numeroTerminal, escolhido, venda, out quantidade, out aviso, out retornoMsg))
                {
                    POS.GerarLog(retornoMsg, numeroTerminal);
                    POS.ApresentarMensagemVisor(numeroTerminal, aviso, TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                    return null;
                }

                newItem = Operacao.CriarItemPreVendaTEF(escolhido, venda, quantidade);
            }
            else
            {
                // Manual entry. This branch always has a nozzle, because without automation the
                // prompt repeats until one is given, and with automation only a BicoFora nozzle
                // reaches it.
                string msgInvalido = string.Empty;
                bool possuiPrioridadeImpressaoFiscal = false;
                if (!PDV.ValidarEntidadeItemVenda(Data.Enum.TiposEntidadeItemVenda.Combustivel, bico, ModosIdentificacaoEntidadeItemVenda.Abastecimento, out msgInvalido, venda, out possuiPrioridadeImpressaoFiscal))
                {
                    POS.GerarLog(string.Format("Venda de combust. do bico {0} não permitida. Motivo: {1}", bico.Id, msgInvalido), numeroTerminal);
                    POS.ApresentarMensagemVisor(numeroTerminal, "Bico indisponível", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                    return null;
                }

                double valorAbastec = 0;
                double qtdAbastec = 0;
                bool continuar = false;

                do
                {
                    continuar = false;

                    // Value is typed as cents. For example, typing 5000 gives 50.00. Blank or zero
                    // moves on to asking for the quantity instead.
                    if (!POS.SolicitarEntradaDadoTerminal(numeroTerminal, string.Format("{0} - Valor abastec", bico.BicoFormatado), "@@@@,@@", 0, 6, false, false, out valor)) return null;

                    valorAbastec = Util.ToDouble(valor);
                    valorAbastec = Math.Round(valorAbastec / 100, 2);

                    if (valorAbastec <= 0)
                    {
                        if (!POS.SolicitarEntradaDadoTerminal(numeroTerminal, string.Format("{0} - Qtd abastec.", bico.BicoFormatado), "@@@,@@@", 0, 6, false, false, out valor)) return null;

                        qtdAbastec = Util.ToDouble(valor);
                        // Quantity digits are thousandths, rounded to 2 decimals. For example,
                        // 20500 gives 20.50. Zero for both value and quantity shows a message and
                        // asks again.
                        qtdAbastec = Math.Round(qtdAbastec / 1000, 2);

                        if (qtdAbastec <= 0)
                        {
                            if (!POS.ApresentarMensagemVisor(numeroTerminal, "Informe valor ou qtd", TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Alerta))
                                return null;

                            continuar = true;
                        }
                        else
                        {
                            if (!PDV.ValidarQuantidadeItemVenda(TiposEntidadeItemVenda.Combustivel, bico, qtdAbastec, false, out msgInvalido, venda))
                            {
                                POS.GerarLog(string.Format("Qtd de combust. do bico {0} inválida. Motivo: {1}", bico.Id, msgInvalido), numeroTerminal);
                                POS.ApresentarMensagemVisor(numeroTerminal, "Qtde inválida", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                                continuar = true;
                            }
                        }
                    }
                    else
                    {
                        if (!PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.Combustivel, bico, valorAbastec, out msgInvalido, venda))
                        {
                            POS.GerarLog(string.Format("Valor de combust. do bico {0} inválido. Motivo: {1}", bico.Id, msgInvalido), numeroTerminal);
                            POS.ApresentarMensagemVisor(numeroTerminal, "Valor abast inválido", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                            continuar = true;
                        }
                    }
                } while (continuar);

                newItem = new ItemPreVendaTEF();
                newItem.Bico = bico;
                newItem.Combustivel = bico.Tanque.Combustivel;

                // Without a current price for the fuel, the missing price is logged with the cash
                // register's date and shift, and the item is rejected.
                PrecoCombustivel precobomba = Business.Combustivel.RecuperarPrecoVigente(bico.Tanque.Combustivel);
                if (precobomba == null)
                {
                    POS.GerarLog(string.Format("Bico {0} não tem preço vigente. Data Mov: {1:dd/MM/yyyy} / Turno: {2}", bico.Id, Business.Sistema.UltimoCaixa.DataMovimento, Business.Sistema.UltimoCaixa.Turno), numeroTerminal);
                    POS.ApresentarMensagemVisor(numeroTerminal, "Sem preco vigente", TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Alerta);
                    return null;
                }

                // The unit price comes from the nozzle and the current price, and is checked
                // against the price's cost, or 0 when there is no cost.
                newItem.PrecoUnitario = bico.ObterPrecoUnitario(precobomba);

                if (!PDV.ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda.Combustivel, bico, newItem.PrecoUnitario, precobomba.PrecoCusto ?? 0, out msgInvalido, venda))
                {
                    POS.GerarLog(string.Format("Preço do bico {0} inválido. Motivo: {1}", bico.Id, msgInvalido), numeroTerminal);
                    POS.ApresentarMensagemVisor(numeroTerminal, "Preço inválido", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                    return null;
                }

                if (valorAbastec > 0)
                {
                    // When a value was given, the quantity is derived from it and the unit price,
                    // and the value itself stays as typed.
                    qtdAbastec = PDV.CalcularQuantidadeUsandoTruncamentoValores(valorAbastec, newItem.PrecoUnitario);

                    if (!PDV.ValidarQuantidadeItemVenda(TiposEntidadeItemVenda.Combustivel, bico, qtdAbastec, false, out msgInvalido, venda))
                    {
                        POS.GerarLog(string.Format("Qtd do combust. do bico {0} inválida. Motivo: {1}", bico.Id, msgInvalido), numeroTerminal);
                        POS.ApresentarMensagemVisor(numeroTerminal, "Qtde inválida", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                        return null;
                    }
                }
                else
                {
                    //Se veio valor zerado, compensar arredondamento do item a partir da quantidade
                    valorAbastec = Business.Venda.CalcularValorTotalItem(qtdAbastec, newItem.PrecoUnitario, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(Data.Enum.TiposEntidadeItemVenda.Combustivel, false));

                    if (!PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.Combustivel, bico, valorAbastec, out msgInvalido, venda))
                    {
                        POS.GerarLog(string.Format("Valor do combust. do bico {0} inválido. Motivo: {1}", bico.Id, msgInvalido), numeroTerminal);
                        POS.ApresentarMensagemVisor(numeroTerminal, "Valor abast inválido", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                        return null;
                    }
                }

                newItem.Quantidade = qtdAbastec;
                newItem.ValorTotal = valorAbastec;
            }

            return newItem;
        }

        /// <summary>
        /// The member order matters. apresentarMenuTipoOperacao casts menu index plus one to this
        /// enum, so Venda must be 1 and OperacaoAdministrativa 2.
        /// </summary>
        private enum TiposOperacaoTerminalPayGo { Nenhuma, Venda, OperacaoAdministrativa }
    }
}
