/*
 * Runs the sale-screen actions that open their own dialogs or change the current sale: choosing a
 * combo promotion, applying CRMBonus and 99 coupon discounts, pushing fuel prices to the pumps,
 * splitting pending fuelings, opening the fiscal menu, reviewing fiscal documents in alert and
 * swapping the customer of a pre-account. Each action reads the sale in progress from
 * Business.PDV.VendaAtual and talks to the user through CacheDados.ComunicacaoUsuario. Both
 * discount flows end in AjustarValoresItensCarrinho, which recomputes each grid line from its
 * gross value minus its discount or surcharge and redraws the items panel. The 99 flow must run in
 * a fixed order: validate, optionally remove the old code, recalculate, apply the code, then send
 * the order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Threading;
using Melnorel.RenlaZa.Business;
using SAPBusinessObjects.WPF.Viewer;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Business.APIs.CRMBonus;
using StyleMessageBox = Melnorel.RenlaZa.Data.Enum.TiposMensagem;
using System.Windows.Controls.Primitives;
using PreConta = Melnorel.RenlaZa.Data.PreConta;
using Servico = Melnorel.RenlaZa.Business.APIs.CRMBonus.Servico;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    public partial class PDV : BaseWindow
    {
        #region ComboMix

        /// <summary>
        /// Lets the user pick a combo promotion and returns it, or null when the user cancels. The
        /// columns and the combo list are built once and reused each time the search dialog
        /// reopens.
        /// </summary>
        private Data.ComboMix consultaCombo()
        {
            string title = "Pesquisa Combo Mix";

            IList<ColunaResultadoPesquisa> columns = new List<ColunaResultadoPesquisa>() 
            {
                new ColunaResultadoPesquisa("Id", "Código", 60, TiposCampoPesquisa.Numerico, null, true, true, System.Windows.HorizontalAlignment.Right),
                new ColunaResultadoPesquisa("Descricao", "Descrição Combo", 200, TiposCampoPesquisa.Texto, null, true),
                new ColunaResultadoPesquisa("DataInicioPromocao", "Data Início", 100, TiposCampoPesquisa.DataHora, null),
                new ColunaResultadoPesquisa("DataFinalPromocao", "Data Fim", 100, TiposCampoPesquisa.DataHora, null),
                new ColunaResultadoPesquisa("ValorTotalComboCustomizado", "Preço", 60, TiposCampoPesquisa.Moeda, null),
            };

            // Loaded once before the loop, so reopening the dialog shows the same list without
            // querying again.
            IList list = Business.ComboMix.GetList();

            bool abrirPesquisaClientesPorOutroCriterio;
            int opcaoOutroCriterio = 0;

            do
            {
                // Reset on every pass so that a plain cancel ends the loop; only the
                // other-criterion button sets it again.
                abrirPesquisaClientesPorOutroCriterio = false;
                Pesquisa pesquisa = new Pesquisa(title, columns, list);
                pesquisa.PermitirLarguraMaximaTela = true;
                // A true result means an item was chosen, and the cast assumes every list entry is
                // a Data.ComboMix.
                if (pesquisa.Executar(string.Empty))
                {
                    return (Data.ComboMix)pesquisa.ItemSelecionado;
                }
                else
                {
                    // Only the sign of the option decides anything here: any value of 0 or more
                    // reopens the same dialog, and the value itself is not used.
                    opcaoOutroCriterio = pesquisa.OpcaoPesquisaPorOutroCriterio;
                    if (opcaoOutroCriterio > -1) //Alguém clicou no botão de pesquisa por outro critério.
                        abrirPesquisaClientesPorOutroCriterio = true;
                }
            } while (abrirPesquisaClientesPorOutroCriterio);

            // Reached only when the user closes the dialog without choosing an item and without
            // asking for another criterion.
            return null;
        }

        #endregion
        
        #region CRMBonus

        /// <summary>
        /// Faz a validação do PIN do cliente selecionado na venda atual
        /// no CRMBonus e, caso o PIN seja validado, aplica o desconto na venda.
        /// </summary>
        void AplicarCRMBonus()
        {
            string msgShow = string.Empty;
            // Blocks only a sale whose customer exists but has a null CPF/CNPJ; a sale with no
            // customer at all goes on to the PIN step.
            if (Business.PDV.VendaAtual?.Cliente != null && Business.PDV.VendaAtual?.Cliente?.NumeroCPFCNPJ == null)
            {
                msgShow = "O cliente não tem CPF ou CNPJ cadastrados.\nPor favor, atualize o cadastro do cliente na Retaguarda.";
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgShow, StyleMessageBox.Aviso);
                return;
            }

            // Becomes true once the PIN is accepted, so the catch block knows the sale may already
            // have changed and redraws the items.
            bool existiaBloqueioVendaDescontoOferecido = false;

            try
            {
                msgShow = "Após a aplicação do desconto CRMBonus, a inclusão de novos itens\nna venda, a aplicação de outros descontos e o uso de programas de\nfidelidade serão bloqueados. Deseja continuar?";
                // The confirmation comes before any request, so answering No leaves the sale
                // untouched.
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgShow, StyleMessageBox.Pergunta))
                {
                    return;
                }

                // Takes the last registered phone that has no letters, or null when there is no
                // customer or no phones. For example, from "1133334444", "ramal A12" and
                // "11999990000" it picks "11999990000".
                string telefone = Business.PDV.VendaAtual?.Cliente?.Telefones?.Where(x => !Util.ContemLetras(x.NumeroTelefone)).Select(x => x.NumeroTelefone).LastOrDefault();

                Boolean exibirConfirmacaoVenda = true;

                if (CacheDados.ComunicacaoUsuario.ApresentarValidacaoPinCRMBonus(Business.PDV.VendaAtual, telefone,exibirConfirmacaoVenda)) {

                    // Set before AplicarDesconto runs, so an exception thrown inside it still
                    // triggers the refresh in the catch block.
                    existiaBloqueioVendaDescontoOferecido = true;

                    if (Servico.AplicarDesconto(null))
                    {
                        // Passing true also redraws the subtotal panel with the sale's
                        // ValorDescontoSubtotal.
                        AjustarValoresItensCarrinho(true);
                        TelaPDV.AtualizarPainelItensVendidos();
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O desconto não foi aplicado. Tente novamente.", StyleMessageBox.Aviso);
                    }
                }
            }
            catch (Exception ex)
            {
                msgShow = $"Ocorreu algum erro nas requisições ao CRMBonus.\nSe persistir, entre em contato com o suporte do Postofácil.\n\nDetalhes: {ex.Message}";
                // The full exception goes to the log, while the user sees only its message.
                Util.GerarLog(TiposLog.Info, string.Format("{0} - {1}", msgShow, ex));

                
                if (existiaBloqueioVendaDescontoOferecido) TelaPDV.AtualizarPainelItensVendidos();
                
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgShow, StyleMessageBox.Advertencia);
            }
        }

        #endregion

        #region Atualizar preço nas bombas

        /// <summary>
        /// Atualiza os preços nas bombas com base nas Faixas de preços 
        /// dos produto combustíveis que possuem bicos cadastrados.
        /// No final, exibe uma listagem contendo o resultado da 
        /// atualização por bico na respectiva bomba.
        /// </summary>
        private void alterarPrecoBomba()
        {
            // Starts as a failure and is replaced only after the user confirms the update.
            ResultadoMetodo resultado = new ResultadoMetodo(false);

            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja atualizar os preços nas bombas? \n\nVerifique se as bombas estão abastecendo antes de efetuar a atualização.", Data.Enum.TiposMensagem.Pergunta))
            {
                // The progress window covers the blocking call to the pumps and is hidden before
                // any result is shown.
                AguardarProgresso.Exibir(this, "Atualizando preços nas bombas");

                resultado = Abastecimento.AlterarPrecosNasBombas(true, false);

                AguardarProgresso.Ocultar();

                // Any failure produces this single generic message, and no per-nozzle detail is
                // shown in this case.
                if (!resultado.Sucesso)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Não foi possível atualizar os preços nas bombas. \n\nOcorreu um problema ao tentar se conectar com o PFCBI, verifique se ele está funcionando corretamente.", TiposMensagem.Problema);
                }
                else
                {
                    // The number of price decimals comes from the profile setting, so the price
                    // column matches how prices are configured.
                    int numCasaDecimaisPreco = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroCasasDecimaisPreco));
                    IList<ColunaListagem> colunas = new List<ColunaListagem>();
                    colunas.Add(new ColunaListagem() { Descricao = "Bico", Propriedade = "NumeroBico", LarguraMinima = 30, TipoCampo = TiposCampoPesquisa.Numerico });
                    colunas.Add(new ColunaListagem() { Descricao = "Combustível", Propriedade = "NomeCombustivel", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.Texto });
                    colunas.Add(new ColunaListagem() { Descricao = "Preço (R$)", Propriedade = "NovoPreco", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Moeda, NumeroCasasDecimais = numCasaDecimaisPreco });
                    colunas.Add(new ColunaListagem() { Descricao = "Resultado", Propriedade = "Mensagem", LarguraMinima = 200 });

                    Listagem listagem = new Listagem("Resultado da Atualização de Preços", true);
                    // Each row is one nozzle's outcome from the result list, styled by the window
                    // resource dataGridRowStyleAtualizacaoPrecosBomba.
                    listagem.Selecionar((resultado.Resultado as List<RetornoAlteracaoPrecoBico>), colunas, (Style)FindResource("dataGridRowStyleAtualizacaoPrecosBomba"));
                }
            }

            return;
        }
		#endregion

        #region App99

        /// <summary>
        /// Aplica o desconto da 99 na venda.
        /// </summary>
        private void AplicarDescontoApp99()
        {
            // Verifica as mensagens necessárias antes do processo de desconto.

            if (!MensagensDescontoApp99(out bool isTrocaCodigo)) return;
            // Reused for each 99 operation in turn, and each step checks it before the next one
            // runs.
            ResultadoMetodo result;

            // Solicita o código da 99.
            App99 tela99 = new App99();
            // Owned by the active window so the code dialog stays modal over it.
            tela99.Owner = UIFunctions.ObterJanelaAtiva();
            var showDialog = tela99.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true goes on, and a cancel or
            // close leaves the sale unchanged.
            if (showDialog == true)
            {
                // Leading and trailing spaces typed by the operator are removed before the code is
                // used.
                string codigoDesconto = tela99.telaDesconto99.TextCodigo.Text.Trim();

                // Antes de aplicar o novo código, remover o desconto anterior, caso já exista na venda.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Aplicando desconto, por favor aguarde...");

                if (isTrocaCodigo)
                {
                    // Runs only when MensagensDescontoApp99 reported that a code was already
                    // applied; if removal fails, the new code is never applied.
                    result = Business.PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.RemoverDescontoCupom, isTrocaCodigo, Business.PDV.VendaAtual);

                    if (!result.Sucesso)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(result.Mensagem, StyleMessageBox.Aviso);
                        return;
                    }
                }

                // Calcula o valor do item novamente, caso tenha sido aplicado outro desconto.
                // Exemplo: item com desconto pelo Postos API e após, aplicado desconto pela 99.
                Business.PostosHub.App99.RecalcularItens();

                // Aplica o código da 99.
                Business.PostosHub.App99.AplicarCodigoDesconto(codigoDesconto);

                // Depends on AplicarCodigoDesconto having stored the code just before this call.
                result = Business.PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.AplicarDescontoCupom);

                if (!result.Sucesso)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(result.Mensagem, StyleMessageBox.Aviso);
                    return;
                }

                // Envia o pedido autorizado.
                result = Business.PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.EnviarPedido);

                // Se a operação falhar, remove o desconto da 99.
                if (!result.Sucesso)
                {
                    // If sending the order fails, the coupon discount is removed again, this time
                    // with false as the replacement flag.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(result.Mensagem, StyleMessageBox.Aviso);

                    //Desfaz as alterações efetuadas
                    Business.PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.RemoverDescontoCupom, false, Business.PDV.VendaAtual);
                }
                else
                {
                    // Called with the default false, so only the item lines and the total are
                    // redrawn, not the subtotal discount panel.
                    AjustarValoresItensCarrinho();

                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }
            }
        }

        /// <summary>
        /// Valida as condições para aplicar o desconto da 99 na venda,
        /// pedindo a confirmação do usuário quando necessário.
        /// </summary>
        /// <returns>Falso se a operação for cancelada.</returns>
        private bool MensagensDescontoApp99(out bool isTrocaCodigo)
        {
            // Set first so that every early return leaves the caller treating this as a first-time
            // application.
            isTrocaCodigo = false;

            // Bloqueia se o preço especial do cliente for do tipo que altera o valor do desconto.
            if (Business.PDV.VendaAtual.ObterPessoaVenda?.ParametroTipoDesconto == TipoDesconto.MoedaAlteraValorDesconto)
            {
                // The special-price check runs before the integrated-item check, so a customer
                // with this discount type is rejected even when the sale has 99 items.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Não é possível aplicar desconto pela 99 para este cliente, pois o seu preço especial é do tipo \"{TipoDesconto.MoedaAlteraValorDesconto.ToString()}\".", StyleMessageBox.Advertencia);
                return false;
            }
            else if (!Business.PostosHub.App99.ExisteItemIntegradoCom99())
            {
                // Without at least one item integrated with 99 there is nothing to discount.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Nenhum item integrado à 99 foi encontrado na venda.", StyleMessageBox.Aviso);
                return false;
            }

            // Valida se foi definido algum desconto ou acréscimo na venda.
            // Se sim, pergunta se deve substituir pelo desconto da 99.
            if ((Business.PDV.VendaAtual.DescontoApp99 == null) && Business.PostosHub.App99.ExisteItemComDescontoOuAcrescimo())
            {
                // Asked only while the sale has no 99 discount yet; once one exists, the
                // replacement question below applies instead.
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"Outro método de desconto ou acréscimo já foi aplicado nesta venda.\nDeseja substituir pelo desconto da 99?", TiposMensagem.Pergunta))
                {
                    return false;
                }
            }

            // A DescontoApp99 with an empty code skips both questions and leaves isTrocaCodigo
            // false.
            if ((Business.PDV.VendaAtual.DescontoApp99 != null) && !Business.PDV.VendaAtual.DescontoApp99.Codigo.IsNullOrEmpty())
            {
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"O código de desconto \"{ Business.PDV.VendaAtual.DescontoApp99.Codigo }\" já foi aplicado na venda.\n\nSerá necessário informar um novo código de desconto da 99 para incluir os novos itens.\nDeseja prosseguir?", TiposMensagem.Pergunta))
                {
                    return false;
                }
                else
                {
                    // Tells AplicarDescontoApp99 to remove the existing coupon before applying the
                    // new one.
                    isTrocaCodigo = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Ajusta os valores totais dos itens que estão no carrinho.
        /// </summary>
        private void AjustarValoresItensCarrinho(bool atualizarDescontoSubtotal = false)
        {
            // Returns early when the screen, the items panel or its item list is missing.
            if (this.TelaPDV?.PainelItensVendidos?.Itens == null || this.TelaPDV.PainelItensVendidos.Itens.Equals(0))
                return;

            // With no grid lines there is nothing to recompute.
            if (Business.PDV.ListaItensGrid == null || Business.PDV.ListaItensGrid.Count == 0)
                return;

            double novoValor;

            //Aqui estamos apenas ajustando o valor total de cada item na listagem de itens durante a venda, para que o usuário veja ajustado
            foreach (ItemVendaResumido item in Business.PDV.ListaItensGrid)
            {
                // Net line value = gross − ValorDescontoAcrescimo, truncated, and it is written to
                // both the sale item and the grid line. For example, a gross of 100.00 with 10.00
                // gives 90.00, and a negative value raises the total instead.
                double novoPreco = Util.TruncarValor(item.ValorTotalBruto - item.ItemVenda.ValorDescontoAcrescimo, 2);
                item.ItemVenda.ValorTotal = novoPreco;
                item.ValorTotalLiquido = novoPreco;
            }

            // Only active items count toward the total. For example, active lines of 90.00 and
            // 30.00 plus a cancelled line of 20.00 give 120.00.
            novoValor = Util.TruncarValor(Business.PDV.ListaItensGrid.Where(x => x.ItemVenda.Situacao == SituacoesItemVenda.Ativado).Sum(x => x.ValorTotalLiquido), 2);
            
            // The grid list is assigned back before Atualizar, so the panel redraws from the
            // recomputed lines.
            this.TelaPDV.PainelItensVendidos.Itens = Business.PDV.ListaItensGrid;
            this.TelaPDV.PainelItensVendidos.Atualizar(novoValor);

            if (atualizarDescontoSubtotal)
            {
                double descontoSubtotal = Business.PDV.VendaAtual.ValorDescontoSubtotal;
                // Passes the gross amount, the net amount after the subtotal discount, the
                // discount and a zero surcharge. For example, 120.00 with a 12.00 discount shows
                // 108.00.
                this.TelaPDV.PainelItensVendidos.AtualizarSubtotalDescAcresc(novoValor, novoValor - descontoSubtotal, descontoSubtotal, 0);
            }
        }

        #endregion

        #region Divisão de Abastecimentos Pendentes

        /// <summary>
        /// Abre o caixa de dialogo que mostra os abastecimentos pendentes daquele terminal com todas as informações referentes
        /// a cada um dele, e o operador com permissão para efetuar a divisão do abastecimento pendente
        /// </summary>
        private void dividirAbastecimentoPendente()
        {
      // Returns when the permission check refuses access; otherwise the log records whether an
      // authorizer approved the split.
      if (!Sistema.VerificarPermissaoAcessoFuncionalidadeUsandoPadraoParametroPrivilegioMinimo(PerfisLogicos.PermiteDividirAbastecimentoPendente, "Divisão de Abastecimento", "A divisão de abastecimentos não é permitida")) return;

      // An authorizer with an Id above 0 means one signed off, and their id and login are logged.
      if (Sistema.UltimoUsuarioAutorizador != null && Sistema.UltimoUsuarioAutorizador.Id > 0)
        Util.GerarLog(TiposLog.Info, $"Autorizada a divisão de abastecimento pendente no {(CacheDados.ExecutandoAplicativoPDA ? "PDA" : "PDV")} pelo usuário {Sistema.UltimoUsuarioAutorizador.Id}-{Sistema.UltimoUsuarioAutorizador.Login}");
      else
        Util.GerarLog(TiposLog.Info, $"Iniciando funcionalidade de divisão de abastecimento pendente no {(CacheDados.ExecutandoAplicativoPDA ? "PDA" : "PDV")} (está configurada para NÃO exigir senha de usuário autorizador)");

      DivisaoAbastecimentosPendentes divisaoAbastecimento = new DivisaoAbastecimentosPendentes();
      // Must be called before ShowDialog so the window opens in its in-system layout.
      divisaoAbastecimento.ConfigurarTelaParaUsoDentroSistema();
      divisaoAbastecimento.ShowDialog();

      // Runs after the dialog closes whatever the user did there, so the fueling list reflects any
      // splits made.
      invocarMetodoAtualizarAbastecimentos();
    }

    #endregion

    #region Menu Fiscal

    private static void abrirMenuFiscal()
    {
      // Sistema.Sessao is cleared only when DAO.LazyLoad is on, discarding the entities it holds
      // before the menu opens.
      if (DAO.LazyLoad) Sistema.Sessao.Clear();

      // Lazy loading is forced only while the modal fiscal menu is open and is switched off once
      // ShowDialog returns.
      CacheDados.ForcarLazyLoad = true;

      MenuFiscal janelaMenuFiscal = new MenuFiscal();
      janelaMenuFiscal.Owner = UIFunctions.ObterJanelaAtiva();
      janelaMenuFiscal.ShowDialog();

      CacheDados.ForcarLazyLoad = false;
    }

    #endregion

    #region Gerenciamento de documentos fiscais em situação alerta

    private void abrirTelaGerenciamentoDocumentosFiscaisEmSituacaoAlerta()
    {
      // The status banner is hidden on both branches before any message or dialog is shown.
      CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando documentos");

      var documentos = Business.Venda.RecuperarVendasTelaGerenciamentoDocumentosFiscaisEmSituacaoAlerta();

      // A null or empty result produces only the informational message, and no window opens.
      if (Util.IsNullOrEmpty(documentos))
      {
        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem documentos rejeitados ou em situação de alerta por tempo em contingência.", StyleMessageBox.Problema);
      }
      else
      {

        // The fiscal documents are wrapped as generic entries and sorted newest first for the
        // shared list window.
        var lancamentos = new ListaLancamentosGenericos();
        lancamentos.AdicionarListaVendas(documentos);

        var lancamentosDocumentosFiscais = lancamentos.OrderByDescending(l => l.DataHora).ToList();

        var janela = new UltimosLancamentos(lancamentosDocumentosFiscais);

        string mensagens = string.Empty;
        // The NFC-e sentence names the contingency period in days from
        // Sistema.PeriodoDiasTratamentoDocumentosContingencia.
        if (documentos.Any(v => v.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe))
          mensagens = string.Format("Documentos emitidos em contingência por este terminal nos últimos {0} dias que foram rejeitados ou estão com o envio/processamento atrasado.", Sistema.PeriodoDiasTratamentoDocumentosContingencia);
        if (documentos.Any(v => v.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe))
        {
          // A line break separates the two sentences only when both document types are present; if
          // neither type matches, an empty message is passed.
          if (!mensagens.IsNullOrTrimEmpty()) mensagens += "\n ";
          mensagens += "Notas fiscais não autorizadas emitidas por este terminal";
        }
        janela.HabilitarGerenciamentoDocumentosFiscaisEmSituacaoAlerta(mensagens);
        janela.ShowActivated = true;
        janela.Owner = UIFunctions.ObterJanelaAtiva();

        // Hidden before ShowDialog, which blocks until the window closes.
        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        janela.ShowDialog();
        // Receives the closed window so the checks after closing can use its state.
        executarVerificacoesAposFechamentoTelaUltimosLancamentos(janela);
      }
    }

    #endregion

    #region Paginação pré-conta

    private void alterarClientePreConta()
    {
      // A value of 0 forbids the swap, values below 4 require an authorizer's password, and 4 or
      // more skip the password.
      var valorPerfilAlterarClientePreConta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreContaPermiteAlterarCliente));
      if (valorPerfilAlterarClientePreConta == 0)
      {
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A troca de cliente da pré-conta não é permitida", StyleMessageBox.Problema);
        return;
      }

      if (valorPerfilAlterarClientePreConta < 4)
      {
        // Exige a senha de um usuário com o papel necessário para usar a funcionalidade.
        PapeisUsuario papelNecessario = Business.Usuario.ObterPapelUsuario(PerfisLogicos.PreContaPermiteAlterarCliente);
        // A null user means the operator cancelled or the password was invalid.
        Data.Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Troca de Cliente da Pré-Conta", papelNecessario);
        if (usuario == null) return; // Cancelar ou senha inválida

        // The audit entry records the open tab's Id, or 0 when no tab is in edit, together with
        // the authorizer's Id.
        Auditoria.Registrar($"Autorizada a troca de cliente da pré-conta (ficha={(Business.PDV.FichaEmEdicao != null ? Business.PDV.FichaEmEdicao.Id.ToString() : "0")})", OperacoesTrilhaAuditoria.LiberacaoAtravesSenha, usuario.Id);
      }

      RetornoComunicacaoUsuario retornoIdentificacaoCliente;
      retornoIdentificacaoCliente = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoClienteConveniadoVeiculo("Troca de Cliente", true);

      // Any result other than the enum's default value is treated as a cancel.
      if (retornoIdentificacaoCliente.Resultado != default(TiposRetornoComunicacaoUsuario)) return; // Usuário cancelou

      var dadosIdentificacaoClienteConveniadoVeiculo = retornoIdentificacaoCliente.Conteudo as DadosIdentificacaoClienteConveniadoVeiculo;
      // The as cast yields null when the sale has no customer or one of another type, and the
      // message then shows "Não informado".
      var clienteAtual = Business.PDV.VendaAtual.Cliente as Data.Cliente;
      var clienteNovo = dadosIdentificacaoClienteConveniadoVeiculo.Cliente;

      // Avisa quanto aos dados que serão alterados (dados atuais e novos)
      var mensagemClienteAtualInformado = "Não informado";
      if (clienteAtual != null)
        mensagemClienteAtualInformado = $"{clienteAtual.Codigo} - {clienteAtual.Nome}";

      var mensagemClienteNovoInformado = "Não informado";
      if (clienteNovo != null)
        mensagemClienteNovoInformado = $"{clienteNovo.Codigo} - {clienteNovo.Nome}";

      if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"Deseja realmente alterar o cliente desta pré-conta?\r\n\r\nCliente atual: {mensagemClienteAtualInformado}\r\n\r\nCliente novo: {mensagemClienteNovoInformado}", TiposMensagem.Pergunta))
      {
        // The whole identification, including agreement holder, vehicle, driver and KM, is handed
        // over, not only the customer.
        Data.ResultadoMetodo result = Business.PreConta.AlterarClientePreConta(dadosIdentificacaoClienteConveniadoVeiculo);

        if (result.Sucesso)
        {
          // The panel switches to preferred-customer mode only when a special-price customer was
          // identified, then shows the new data and refreshes the sold items.
          this.TelaPDV.PainelClienteConveniadoVeiculo.ModoSelecaoClientePreferencial(dadosIdentificacaoClienteConveniadoVeiculo.ClientePrecoEspecial!= null);
          this.TelaPDV.PainelClienteConveniadoVeiculo.Atribuir(dadosIdentificacaoClienteConveniadoVeiculo.Cliente, dadosIdentificacaoClienteConveniadoVeiculo.Conveniado, dadosIdentificacaoClienteConveniadoVeiculo.Veiculo, dadosIdentificacaoClienteConveniadoVeiculo.Motorista, false, dadosIdentificacaoClienteConveniadoVeiculo.KM, false, 0);
          this.TelaPDV.AtualizarPainelItensVendidos();
        }
        else
        {
          // The service's own message is appended after a blank line only when it is not empty.
          CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Não foi possível realizar a troca de cliente{(result.Mensagem.IsNullOrTrimEmpty() ? "" : $"\r\n\r\n{result.Mensagem}")}", StyleMessageBox.Problema);
        }
      }
    }
    #endregion
  }
}
