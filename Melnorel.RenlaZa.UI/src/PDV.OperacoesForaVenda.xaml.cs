/*
 * Runs the cash-desk operations that sit outside a normal sale: administrative card-terminal
 * sessions for Auttar and dial-up TEF, a Seicon balance query, pump calibration, own-consumption
 * sales billed to the company itself, cash advances or credit notes, and cash supplies. Each entry
 * method drives its own dialogs through CacheDados.ComunicacaoUsuario and calls the Business layer
 * to save and print. The TEF methods share one pattern. They take an operation id from the fiscal
 * printer's order counter and run the terminal session. They then mark matching card payments as
 * undone and may refund and cancel the last sale of the current cash session. State passes between
 * calls through static objects such as Business.PDV.VendaAtual, Business.PDV.AfericaoAtual and
 * Sistema.UltimoCaixa.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;
using System.Windows.Automation.Peers;
using System.Linq;
using Melnorel.RenlaZa.Data.Interfaces;
using Microsoft.Win32;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using Pagamento = Melnorel.RenlaZa.Data.Pagamento;
using Usuario = Melnorel.RenlaZa.Data.Usuario;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    /// <summary>
    /// Lógica interna para PDV.xaml
    /// </summary>
    public partial class PDV : BaseWindow
    {
        /// <summary>
        /// Runs an administrative session on the Auttar terminal and undoes every card payment from
        /// the current shift that the session cancelled; every path ends at RetornarCaixaLivre.
        /// </summary>
        private void iniciarTransacaoAdministrativaAuttar()
        {
            // Shows the payment screen before the terminal session runs.
            TelaPDV.ApresentarTelaPagamento(false, null, 0, true, false);

            ApresentarMensagemTela("Aguarde, em processamento...", TiposMensagemTela.Processando, true);

            int contOrdemOperacao = 0;

            // If the counter cannot be read, nothing is sent to the terminal and the method goes
            // straight to RetornarCaixaLivre.
            if (ComunicacaoECF.ObterContadorOrdemOperacao(ref contOrdemOperacao))
            {
                int identificacaoOperacao;

                // Uses the next fiscal order counter value as the operation id, e.g. counter 123
                // gives 124; when the counter is zero, builds it from the clock instead: 7 s and
                // 45 ms give "07" + "0045" = "070045", parsed as 70045.
                if (contOrdemOperacao > 0)
                    identificacaoOperacao = contOrdemOperacao + 1;
                else
                    identificacaoOperacao = (DateTime.Now.Second.ToString("00") + DateTime.Now.Millisecond.ToString("0000")).ToInt32();

                // A null set means no session was opened, and everything up to RetornarCaixaLivre
                // is skipped.
                var transacaoesAuttar = TEF.IniciarConjuntoTransacoesAuttar(identificacaoOperacao, DateTime.Now);

                if (transacaoesAuttar != null)
                {
                    bool resultado = TEF.RealizarTransacaoAuttar(transacaoesAuttar, 0, FuncoesTEF.Administrativa);

                    CacheDados.ComunicacaoUsuario.LimparMensagemTela();

                    if (resultado)
                    {
                        if (!transacaoesAuttar.Transacoes.IsNullOrEmpty())
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelando pagamento");

                            var comandosCancelarPgtos = new List<ComandoBD>();
                            List<int> idsVendasCandidatasAqtoMsgRetornoTransacaoTefTotalmenteCancelada = new List<int>();
                            bool haTransacoesCanceladas = false;

                            foreach (var transAuttar in transacaoesAuttar.Transacoes)
                            {
                                // Only cancellation entries are processed; other administrative
                                // functions done in the same session are ignored.
                                if (transAuttar.FuncaoTEFUsada != FuncoesEspecificasTEF.FuncaoCancelamento)
                                    continue;

                                // Looks up the stored Auttar card payment by the card BIN and the
                                // NSU of the transaction that was cancelled.
                                var pagtoCartaoUsado = Business.Cartao.RecuperarPagamentoCartao(transAuttar.BinCartao, transAuttar.NSU_CTF_TransacaoACancelar, TiposTEF.Auttar);

                                // A payment is changed only when its cash session has the same
                                // movement date and shift as Sistema.UltimoCaixa; cancellations of
                                // older payments leave the database untouched.
                                if (pagtoCartaoUsado != null && pagtoCartaoUsado.Pagamento != null && pagtoCartaoUsado.Pagamento.Caixa != null &&
                                    Sistema.UltimoCaixa != null && pagtoCartaoUsado.Pagamento.Caixa.DataMovimento == Sistema.UltimoCaixa.DataMovimento &&
                                    pagtoCartaoUsado.Pagamento.Caixa.Turno == Sistema.UltimoCaixa.Turno)
                                {
                                    // A sale paid only by this payment becomes a candidate for
                                    // full cancellation, because undoing the payment leaves
                                    // nothing else paying for it.
                                    if (pagtoCartaoUsado.Pagamento.Venda != null && pagtoCartaoUsado.Pagamento.Venda.Pagamentos != null &&
                                        pagtoCartaoUsado.Pagamento.Venda.Pagamentos.Count == 1)
                                        idsVendasCandidatasAqtoMsgRetornoTransacaoTefTotalmenteCancelada.Add(pagtoCartaoUsado.Pagamento.Venda.Id);

                                    // The flag is set on the loaded object and is stored only
                                    // through the update command queued next.
                                    pagtoCartaoUsado.TransacaoTEFDesfeita = true;

                                    comandosCancelarPgtos.Add(new ComandoBD(pagtoCartaoUsado, TipoComandoBD.Atualizar));

                                    haTransacoesCanceladas = true;
                                }
                            }

                            if (haTransacoesCanceladas)
                            {
                                // All queued payment updates are sent together in one call to
                                // ExecutarComandosTransacionados.
                                if (comandosCancelarPgtos.Count > 0)
                                    DAO.ExecutarComandosTransacionados(comandosCancelarPgtos);

                                // Only the most recent sale is considered; a candidate that is no
                                // longer the last sale keeps its record, and only its payment is
                                // marked undone.
                                var venda = Business.Venda.RecuperarUltimaVenda();

                                if (venda != null && idsVendasCandidatasAqtoMsgRetornoTransacaoTefTotalmenteCancelada.Contains(venda.Id) &&
                                    !venda.Pagamentos.IsNullOrEmpty() && Sistema.UltimoCaixa != null && venda.Caixa != null && venda.Caixa.Id == Business.Sistema.UltimoCaixa.Id)
                                {
                                    bool temPagtosTEF;
                                    int temPagtos;

                                    // The sale is refunded only when this check returns true with
                                    // temPagtosTEF false, and CancelarVenda runs only if the
                                    // refund returns true.
                                    if (Business.PDV.VerificarNecessidadeEstornarPgtosTEFParaCancelarVenda(venda, out temPagtosTEF, out temPagtos) && !temPagtosTEF)
                                    {
                                        if (Business.PDV.EstornarPagamentosTEFVenda(venda, temPagtos, true))
                                            Business.PDV.CancelarVenda(venda, false, false, false);
                                    }
                                }
                            }

                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            // Receipts are printed only when the session produced one; the screen
                            // message is cleared afterwards.
                            if (TEF.VerificarExistenciaComprovanteAImprimir_Auttar(transacaoesAuttar))
                            {
                                CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Imprimindo cupom...", TiposMensagemTela.ProcessandoPagto, false);

                                TEF.TratarImpressaoComprovantesAuttar(transacaoesAuttar, true);

                                CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                            }
                        }
                    }
                }
            }

            RetornarCaixaLivre();
        }

        /// <summary>
        /// Runs the same administrative flow for a dial-up TEF manager. The manager must be active,
        /// and the terminal menu runs while the window is dimmed. A reported cancelled NSU may lead
        /// to refunding and cancelling the last sale.
        /// </summary>
        private void iniciarTransacaoAdministrativaTEFDiscado(GerenciadorTEFDiscado gerenciador)
        {
            bool gerenciadorAtivado = false;

            TelaPDV.ApresentarTelaPagamento(false, null, 0, true, false);

            // When the manager is not activated, everything is skipped except RetornarCaixaLivre.
            gerenciadorAtivado = TEF.VerificarAtivacaoGerenciador(gerenciador, true);

            if (gerenciadorAtivado)
            {
                // Only the manager whose CodigoInterno is 6 gets the extra menu titled "Opções
                // Ticket Car"; option 2 sends a price update and ends without a TEF session.
                if (gerenciador.CodigoInterno == 6)
                {
                    var opcaoSelecionada =
                        CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Opções Ticket Car",
                            new List<ItemListaOpcoes>()
                            {
                                new ItemListaOpcoes(1, "Funções Administrativas"),
                                new ItemListaOpcoes(2, "Atualização de Preços")
                            }, true, false, "Selecione uma opção");

                    // Any result other than Ok ends the operation; each early return calls
                    // RetornarCaixaLivre itself because the final call is skipped.
                    if (opcaoSelecionada.Resultado != TiposRetornoComunicacaoUsuario.OK)
                    {
                        RetornarCaixaLivre();
                        return;
                    }

                    if ((opcaoSelecionada.Conteudo as ItemListaOpcoes).Id == 2)
                    {
                        TEF.EnviarAtualizacaoPrecosTicketCar(gerenciador);

                        RetornarCaixaLivre();
                        return;
                    }
                }

                int contOrdemOperacao = 0;

                if (ComunicacaoECF.ObterContadorOrdemOperacao(ref contOrdemOperacao))
                {
                    int identificacaoOperacao;                    

                    // Uses the same id rule as the Auttar flow: the next counter value, or seconds
                    // plus milliseconds when the counter is zero.
                    if (contOrdemOperacao > 0)
                        identificacaoOperacao = contOrdemOperacao + 1;
                    else
                        identificacaoOperacao = (DateTime.Now.Second.ToString("00") + DateTime.Now.Millisecond.ToString("0000")).ToInt32();

                    // The dimming is undone as soon as the terminal menu returns.
                    CacheDados.ComunicacaoUsuario.EscurecerJanela(true);

                    var resultado = TEF.OpcoesAdministrativasTEFDiscado(gerenciador);

                    CacheDados.ComunicacaoUsuario.DesfazerEscurecerJanela(true);

                    if (resultado != null)
                    {
                        // The id is attached to the returned result after the terminal call, which
                        // receives only the manager.
                        resultado.IdentificacaoOperacao = identificacaoOperacao;

                        TEF.ApresentarMensagemTelaTEFDiscado(resultado);

                        // A blank NSU means the session cancelled nothing, so no sale is examined.
                        if (!resultado.NSUTransacaoCancelada.IsNullOrTrimEmpty())
                        {
                            var venda = Business.Venda.RecuperarUltimaVenda();

                            if (venda != null && !venda.Pagamentos.IsNullOrEmpty() && Sistema.UltimoCaixa != null && venda.Caixa.Id == Business.Sistema.UltimoCaixa.Id)
                            {
                                bool temPagtosTEF;
                                int temPagtos;

                                if (Business.PDV.VerificarNecessidadeEstornarPgtosTEFParaCancelarVenda(venda, out temPagtosTEF, out temPagtos) && !temPagtosTEF)
                                {
                                    bool haPagtoTEF = false;
                                    bool todoPagtoTEFEstaCancelado = true;

                                    foreach (var item in venda.Pagamentos)
                                    {
                                        if (item.FormaPagamento.Classe == ClassesFormaPagamento.CartaoCredito && item.DetalhePgtoCartao != null && 
                                            item.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFDiscado)
                                        {
                                            haPagtoTEF = true;

                                            Util.GerarLog(TiposLog.TEFDiscado, "Comparando NSU da transação cancelada => NSU Canc: " + (resultado.NSUTransacaoCancelada ?? "NULL") +
                                                " / NSU Pgto: " + (item.DetalhePgtoCartao.NSUHost ?? "NULL"));

                                            bool nsuEncontrado = false;

                                            if (item.DetalhePgtoCartao.NSUHost == resultado.NSUTransacaoCancelada)
                                            {
                                                nsuEncontrado = true;
                                                continue;
                                            }
                                            
                                            if (!nsuEncontrado)
                                                todoPagtoTEFEstaCancelado = false;
                                        }
                                    }

                                    // Cancels only when the sale had at least one dial-up TEF card
                                    // payment and the flag survived the loop; the refund must
                                    // return true before CancelarVenda runs.
                                    if (haPagtoTEF && todoPagtoTEFEstaCancelado)
                                    {
                                        if (Business.PDV.EstornarPagamentosTEFVenda(venda, temPagtos, true))
                                            Business.PDV.CancelarVenda(venda, false, false, false);
                                    }
                                }
                            }
                        }

                        // Receipts are printed only when the result reports one to print.
                        if (TEF.VerificarExistenciaComprovanteAImprimir(resultado))
                            TEF.TratarImpressaoComprovantesTEFDiscado(true);
                       
                    }
                }
            }

            RetornarCaixaLivre();
        }

        /// <summary>
        /// Offers the single Seicon option, a balance query, then shows the card's balance on
        /// screen or prints it.
        /// </summary>
        private void iniciarTransacaoAdministrativaSeicon()
        {
            TelaPDV.ApresentarTelaPagamento(false, null, 0, true, false);

            var opcaoSelecionada =
                CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Opções - Seicon",
                    new List<ItemListaOpcoes>() { new ItemListaOpcoes(1, "Consulta de saldo") }, false, false, "Selecione uma opção");

            if (opcaoSelecionada.Resultado == TiposRetornoComunicacaoUsuario.OK)
            {
                int idOpcaoSelecionada = (opcaoSelecionada.Conteudo as ItemListaOpcoes).Id;

                if (idOpcaoSelecionada == 1)
                {
                    var resultado = TEF.RealizarTransacaoSeicon(TiposTransacaoSeicon.ConsultaSaldo, 0, 0, null);

                    // Nothing is shown when the query returns null or is not approved.
                    if (resultado != null && resultado.TransacaoAprovada)
                    {
                        // Without a connected printer, both flags stay false and the balance goes
                        // to the screen. With a printer, "Imprimir" prints it and "Mostrar na
                        // tela" shows it. Cancelling the list sets mostrarResultado, which skips
                        // both.
                        bool mostrarResultado = false, imprimirResultado = false;

                        if (Sistema.ExisteImpressoraConectada)
                        {
                            opcaoSelecionada = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Consulta de Saldo - Seicon",
                                new List<ItemListaOpcoes>() { new ItemListaOpcoes(1, "Mostrar na tela"), new ItemListaOpcoes(2, "Imprimir") }, false, false, "Selecione uma opção");

                            if (opcaoSelecionada.Resultado == TiposRetornoComunicacaoUsuario.OK)
                                imprimirResultado = (opcaoSelecionada.Conteudo as ItemListaOpcoes).Id == 2;
                            else
                                mostrarResultado = true;
                        }

                        if (!mostrarResultado)
                        {
                            if (imprimirResultado)
                                TEF.ImprimirComprovanteSeicon(resultado);
                            else
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Final do cartão: {0}\r\nSaldo: {1:c}",
                                resultado.NumeroCartao.Substring(resultado.NumeroCartao.Length - 4, 4), resultado.Saldo), TiposMensagem.Informacao, "Seicon");

                        }
                    }
                }
            }

            RetornarCaixaLivre();
        }

        /// <summary>
        /// Starts a pump calibration. A password is asked only when
        /// REQUER_SENHA_AUTORIZACAO_AFERICAO reads exactly "s"; any other value skips it.
        /// </summary>
        private void registrarAfericao()
        {
            bool autorizacaoAfericao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.REQUER_SENHA_AUTORIZACAO_AFERICAO) == "s";

            Usuario usuarioAutorizacao = null;

            if (autorizacaoAfericao)
            {
                usuarioAutorizacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Aferição", PapeisUsuario.Operador);

                // A null user means the password step gave no authorization, so calibration does
                // not start.
                if (usuarioAutorizacao == null)
                {
                    RetornarCaixaLivre();
                    return;
                }

                // The audit entry records the authorizing user and the current cash session id, so
                // Sistema.UltimoCaixa must be set here.
                Auditoria.Registrar("Autorização para aferição", usuarioAutorizacao.Id, OperacoesTrilhaAuditoria.TentativaAutorizacao, Sistema.UltimoCaixa.Id);
            }

            // Must run before the next line, which writes to Business.PDV.AfericaoAtual; Usuario
            // stays null when no password was required.
            Business.PDV.IniciarAfericao();
            Business.PDV.AfericaoAtual.Usuario = usuarioAutorizacao;

            TelaPDV.ModoAguardandoItemAfericao();
        }

        /// <summary>
        /// Turns the open sale into an own-consumption sale whose customer is the company itself.
        /// This happens after checking permission and that the company's customer record can
        /// receive an NF-e.
        /// </summary>
        private void registrarPerdaOuConsumoProprio()
        {
            if (!Sistema.VerificarPermissaoAcessoFuncionalidadeUsandoPadraoParametroPrivilegioMinimo(PerfisLogicos.PERMITIR_LANC_CONSUMO_PROPRIO, "Consumo Próprio",
                "O lançamento de Consumo Próprio não é permitido"))
                return;

            bool opListadaNaoConfigurada;

            var cliente = Business.Cliente.RecuperarCadastroEmpresaComoCliente("Deseja cancelar o lançamento de Consumo Próprio?", out opListadaNaoConfigurada);

            bool configPermitirSemCartao, configPermitirSemVeiculo, configPermitirSemConveniado;

            bool clienteValido = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(cliente, null, null, TiposEntidadePesquisada.Cliente, false,
                out configPermitirSemCartao, out configPermitirSemVeiculo, out configPermitirSemConveniado, FinalidadesValidacaoCliente.PDV);

            // An unconfigured listed option or a failed validation ends the method without a
            // message, before the null check below.
            if (opListadaNaoConfigurada || !clienteValido)
                return;

            if (cliente == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O lançamento de Consumo Próprio de produtos/combustíveis precisa emitir NF-e informando a própria empresa como destinatária."
                    + Environment.NewLine + "Por isso, é preciso incluir a própria empresa no cadastro de clientes e preencher todos os dados necessários para a emissão da NF-e."
                    + Environment.NewLine + Environment.NewLine + "Por favor, faça esse cadastro no sistema de retaguarda para que a funcionalidade possa ser usada.");

                return;
            }

            // Besides the general NF-e checks, the RG/IE number must be filled; a blank one counts
            // as incomplete data.
            if (!NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(cliente) || cliente.NumeroRGIE.IsNullOrTrimEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O lançamento de Consumo Próprio de produtos/combustíveis precisar emitir NF-e informando a própria empresa como destinatária."
                    + Environment.NewLine + "Por isso, é preciso preencher todos os dados necessários para a emissão da NF-e no cadastro do cliente que é referente à própria empresa."
                    + Environment.NewLine + Environment.NewLine + "Por favor, complete os dados no cadastro desse cliente, no sistema de retaguarda, para que a funcionalidade possa ser usada.");

                return;
            }

            // Changes Business.PDV.VendaAtual in place; the type, customer and both flags are set
            // before invocarMetodoAtualizarAbastecimentos runs.
            Business.PDV.VendaAtual.TipoVenda = TiposVenda.PerdaOuConsumoProprio;
            Business.PDV.VendaAtual.Cliente = cliente;

            Business.PDV.OperacaoPerdaOuConsumoProprioIniciada = true;
            Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio = true;

            invocarMetodoAtualizarAbastecimentos();

            TelaPDV.AtribuirClienteConveniadoVeiculo(cliente);
            TelaPDV.ModoAguardandoItemVenda(true, true);
        }

        /// <summary>
        /// Records a cash advance or credit note created in the HaverAdiantamento dialog. For
        /// advances, it also handles change and cheques handed out, sends a withdrawal to the
        /// fiscal printer, saves the record, settles cheques and prints reports. Other types only
        /// print their receipts.
        /// </summary>
        private void adiantamento(TiposHaverAdiantamento tiposHaverAdiantamento)
        {
            var adiantamento = new HaverAdiantamento(tiposHaverAdiantamento);

            adiantamento.Owner = UIFunctions.ObterJanelaAtiva();

            // Nothing happens unless the dialog returns true and produced a record; a null dialog
            // result counts as false.
            if (adiantamento.ShowDialog().GetValueOrDefault() && adiantamento.HaverAdiantamentoCriado != null)
            {
                // When EXIGIR_FUNCIONARIO_ADIANT_VALE reads "s", an employee must be identified.
                // Cancelling asks for confirmation: confirming ends the method with nothing saved,
                // and declining repeats the prompt.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EXIGIR_FUNCIONARIO_ADIANT_VALE) == "s")
                {
                    bool tentarNovamente = false;

                    do
                    {
                        tentarNovamente = false;

                        var retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");

                        if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                        {
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Pergunta))
                                return;
                            else
                                tentarNovamente = true;
                        }
                        else
                            adiantamento.HaverAdiantamentoCriado.Funcionario = retorno.Conteudo as Funcionario;
                    }
                    while (tentarNovamente);
                }

                if (adiantamento.HaverAdiantamentoCriado.Tipo == TiposHaverAdiantamento.Adiantamento)
                {
                    List<DocumentoQuitacaoPostoFacil> listaChequesTrocoOp = null;
                    List<DocumentoQuitacaoPostoFacil> listaChequesTrocoCaixa = null;
                    List<ValorFormaTroco> listaFormasTroco = null;
                    Dictionary<FormasTroco, ItemTrocoOperacao> itensTroco = null;

                    // Change handling runs when either the cash-change or the cheque-change
                    // profile reads "s"; otherwise itensTroco and both change lists stay null.
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PASSIVEL_TROCO_ADIANTAMENTO_DINHEIRO) == "s" ||
                        LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PASSIVEL_TROCO_ADIANTAMENTO_CHEQUE_DIF_CASH) == "s")
                    {
                        bool tentarNovamente = false;

                        List<DocumentoQuitacaoPostoFacil> listaChequesRetornoCaixa = null;
                        Data.HaverAdiantamento novoHaverAdiantamentoTroco = null;

                        itensTroco = new Dictionary<FormasTroco, ItemTrocoOperacao>();

                        do
                        {
                            tentarNovamente = false;

                            listaChequesRetornoCaixa = null;
                            novoHaverAdiantamentoTroco = null;

                            // Each retry starts from empty outputs, so a failed attempt leaves
                            // nothing behind; the candidate payment list is always empty here.
                            itensTroco = new Dictionary<FormasTroco, ItemTrocoOperacao>();

                            var pagtosCandidatosTrocoCheque = new List<Pagamento>();

                            // Fills the change forms, operation cheques, cheques returned to the
                            // cashier, a possible new credit note and the change items for the
                            // advance amount. A false result asks whether to cancel, and declining
                            // retries.
                            if (!Business.PDV.TratarFormasTrocoOperacao(TiposOperacaoGeradoraTroco.AdiantamentoVale, pagtosCandidatosTrocoCheque, ref listaFormasTroco, adiantamento.HaverAdiantamentoCriado.Valor,
                                ref listaChequesTrocoOp, ref listaChequesRetornoCaixa, ref novoHaverAdiantamentoTroco, ref itensTroco))
                            {
                                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Pergunta))
                                    return;
                                else
                                    tentarNovamente = true;
                            }
                        }
                        while (tentarNovamente);

                        // Links each change item both ways, pointing it to the advance and adding
                        // it to ItensTroco before the advance is saved.
                        foreach (var item in itensTroco.Values)
                        {
                            item.AdiantamentoVale = adiantamento.HaverAdiantamentoCriado;

                            adiantamento.HaverAdiantamentoCriado.ItensTroco.Add(item);
                        }

                        // Cheques to settle are the operation's cheques followed by those returned
                        // to the cashier; a null or empty list adds nothing.
                        listaChequesTrocoCaixa = new List<DocumentoQuitacaoPostoFacil>();

                        if (!listaChequesTrocoOp.IsNullOrEmpty())
                            listaChequesTrocoCaixa.AddRange(listaChequesTrocoOp);

                        if (!listaChequesRetornoCaixa.IsNullOrEmpty())
                            listaChequesTrocoCaixa.AddRange(listaChequesRetornoCaixa);
                    }

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Registrando adiantamento/vale");

                    // The withdrawal for the advance amount goes to the fiscal printer before the
                    // record is saved.
                    ComunicacaoECF.EmitirSangria(adiantamento.HaverAdiantamentoCriado.Valor);

                    // A blank document number is filled with the fiscal printer's current order
                    // counter, as text.
                    if (adiantamento.HaverAdiantamentoCriado.NumeroDocumento.IsNullOrTrimEmpty())
                    {
                        int ordemOperacao = 0;
                        ComunicacaoECF.ObterContadorOrdemOperacao(ref ordemOperacao);

                        adiantamento.HaverAdiantamentoCriado.NumeroDocumento = ordemOperacao.ToString();
                    }

                    // Saves the advance before cheque settlement, which receives it as its only
                    // reference.
                    Business.Caixa.SalvarHaverAdiantamento(adiantamento.HaverAdiantamentoCriado);

                    if (!listaChequesTrocoCaixa.IsNullOrEmpty())
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Efetivando quitação dos cheques");

                        // The settlement and its receipt are tied only to the advance; the other
                        // four reference arguments are null.
                        var quitacao = Business.Quitacao.EfetivarQuitacaoChequesUsadosComoTroco(listaChequesTrocoCaixa, null, null, null, null, adiantamento.HaverAdiantamentoCriado);

                        Business.PDV.GravarReciboQuitacaoCheques(quitacao, null, null, null, null, adiantamento.HaverAdiantamentoCriado);
                    }

                    // The number of copies comes from VIAS_RELATORIO_GERENCIAL, e.g. "2" prints
                    // the management report twice; zero or less prints nothing.
                    var numVias = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VIAS_RELATORIO_GERENCIAL).ToInt32();

                    if (numVias > 0)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante do adiantamento/vale");

                        for (int i = 0; i < numVias; i++)
                            Business.Caixa.ImprimirRelatorioGerencialHaverAdiantamento(adiantamento.HaverAdiantamentoCriado, false, listaFormasTroco, listaChequesTrocoOp);
                    }

                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    // Cheque printing for change runs last, after the status message is hidden;
                    // itensTroco is null when no change profile was active.
                    Business.Cheque.TratarImpressaoChequesTroco(itensTroco, null);
                }
                else
                {
                    // Non-advance records skip the fiscal withdrawal, change and cheque steps and
                    // only print their receipts.
                    Business.Caixa.TratarImpressaoComprovantesHaver(adiantamento.HaverAdiantamentoCriado);                    
                }
            }
        }

        /// <summary>
        /// Builds an unsaved cash withdrawal for an advance. It uses a fixed cash withdrawal type,
        /// the first cash-type account, the fiscal printer's movement date, the current clock, the
        /// advance value and the last cash session.
        /// </summary>
        private Data.Sangria obterSangriaAdiantamento(Data.HaverAdiantamento adiantamento)
        {
            var sangria = new Data.Sangria();

            sangria.TipoRetirada = new TipoRetirada() { Id = 1, Descricao = "DINHEIRO", DescricaoAbreviada = "DH" };
            sangria.ContaCorrente = Business.ContaCorrente.RecuperarPrimeiraContaTipoCaixa();
            sangria.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
            sangria.DataHoraCPU = DateTime.Now;
            sangria.Valor = adiantamento.Valor;
            sangria.Caixa = Sistema.UltimoCaixa;
            sangria.Observacao = "Adiantamento/Vale";

            return sangria;
        }

        /// <summary>
        /// Records a cash supply entered in the MovimentoCaixa dialog. It is saved only after the
        /// fiscal printer accepts it as "Dinheiro"; when the printer refuses it, nothing is stored.
        /// </summary>
        private void suprimento()
        {
            var suprimento = new MovimentoCaixa();

            suprimento.Owner = UIFunctions.ObterJanelaAtiva();
            suprimento.TipoMovimentoCaixa = TiposMovimentoCaixa.Suprimento;

            if (suprimento.ShowDialog().GetValueOrDefault() && suprimento.MovimentoCaixaCriado != null)
            {
                // The dialog was set to supply mode above, so its created movement is cast
                // directly to Suprimento.
                Suprimento oSuprimento = (Suprimento)suprimento.MovimentoCaixaCriado;

                if (ComunicacaoECF.EmitirSuprimento(oSuprimento.Valor, "Dinheiro"))
                {
                    Business.Caixa.SalvarMovimentoCaixa(oSuprimento, true);
                }
            }
        }
    }
}
