/*
 * Builds the entry-details panel of the recent-entries screen from the LancamentoGenerico selected
 * in dataGridUltimosLancamentos. The method first hides almost every field. It then takes the
 * branch for the first entry reference that is set, in a fixed order; a quittance and a
 * payment-form exchange are the only pair that can be shown together. Item and payment lists are
 * queried on first display and kept on the entity. The field ultimaLinhaDetalhesApresentados stops
 * a rebuild of the row already shown. ModoFuncionamentoTela and DadosObtidosPFWin pick data
 * sources and column visibility, and grid columns are switched by matching their upper-cased
 * header text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaUltimosLancamentos : UserControl
    {
        /// <summary>
        /// Fills the details panel for the row selected in the recent-entries grid. The entry type
        /// is decided by which reference on the selected LancamentoGenerico is set. Some types load
        /// their items and payments from the database the first time they are shown. Pass
        /// atualizaPgtoQrBeltaro as true to redraw the row that is already shown, so a changed QR Beltaro
        /// payment status can appear.
        /// </summary>
        private void atualizarDadosLancamentoTela(bool atualizaPgtoQrBeltaro)
        {
            // Reselecting or refreshing the same row does not rebuild the panel, because a rebuild
            // can run database queries. The only way to redraw the current row is to pass
            // atualizaPgtoQrBeltaro as true.
            if (ultimaLinhaDetalhesApresentados == dataGridUltimosLancamentos.SelectedIndex && !atualizaPgtoQrBeltaro)
                return;
            // The index is stored before the selection is checked, so clearing the selection
            // records -1, and the next real selection is then rebuilt even when it lands on the
            // row shown before. Only the index is compared, not the item. If the grid's source
            // changes while the same index stays selected, the old details stay on screen until
            // atualizaPgtoQrBeltaro is true or another row is picked.
            ultimaLinhaDetalhesApresentados = dataGridUltimosLancamentos.SelectedIndex;

            // The as cast gives null both when nothing is selected and when the row is not a
            // LancamentoGenerico, and both cases go to the placeholder branch below.
            LancamentoGenerico lancamentoSelecionado = dataGridUltimosLancamentos.SelectedItem as LancamentoGenerico;

            // Because && binds tighter than ||, the placeholder is shown either when there is no
            // selection or when all ten entry references are null. An entry with at least one of
            // the ten set always reaches the branch chain below and is shown by one of its
            // branches.
            if (lancamentoSelecionado == null || lancamentoSelecionado.Venda == null && lancamentoSelecionado.Suprimento == null &&
                lancamentoSelecionado.Sangria == null && lancamentoSelecionado.Despesa == null && lancamentoSelecionado.Afericao == null &&
                lancamentoSelecionado.Receita == null && lancamentoSelecionado.Haver == null && lancamentoSelecionado.Quitacao == null &&
                lancamentoSelecionado.FichaPreConta == null && lancamentoSelecionado.TrocaFormasPgto == null)
            {
                // Only the placeholder and the outer details grid are switched here. Inner panels
                // keep the state left by the last entry shown, hidden inside the collapsed grid,
                // and the next non-empty selection resets them before use.
                textBlockNenhumLancamentoSelecionado.Visibility = Visibility.Visible;
                gridDetalhesLancamento.Visibility = Visibility.Collapsed;
            }
            else//DETALHES DE UM LANÇAMENTO
            {
                //Inicializando os campos antes de testar o tipo do lançamento
                textBlockTituloFuncionario.Visibility = Visibility.Collapsed;
                textBlockNomeFuncionario.Visibility = Visibility.Collapsed;
                textBlockTituloContaCorrente.Visibility = Visibility.Collapsed;
                textBlockContaCorrente.Visibility = Visibility.Collapsed;
                textBlockTituloModalidadeCaixa.Visibility = Visibility.Collapsed;
                textBlockModalidadeCaixa.Visibility = Visibility.Collapsed;
                textBlockTituloTipoReceita.Visibility = Visibility.Collapsed;
                textBlockTipoReceita.Visibility = Visibility.Collapsed;
                textBlockTituloObservacao.Visibility = Visibility.Collapsed;
                textBlockObservacao.Visibility = Visibility.Collapsed;
                textBlockTituloTipoRetirada.Visibility = Visibility.Collapsed;
                textBlockTipoRetirada.Visibility = Visibility.Collapsed;
                textBlockTituloTipoDespesa.Visibility = Visibility.Collapsed;
                textBlockTipoDespesa.Visibility = Visibility.Collapsed;
                stackPanelDadosVenda.Visibility = Visibility.Collapsed;
                stackPanelDadosMovimentoCaixa.Visibility = Visibility.Collapsed; 
                stackPanelDadosAfericao.Visibility = Visibility.Collapsed;
                stackPanelGridItensLancamento.Visibility = Visibility.Collapsed;
                stackPanelGridPagamentosLancamento.Visibility = Visibility.Collapsed;
                dataGridPagamentosLancamento.Visibility = Visibility.Visible;
                textBlockNenhumLancamentoSelecionado.Visibility = Visibility.Collapsed;
                // The outer grid is collapsed here, and every branch sets it visible again, so a
                // new branch must do the same or its entry shows an empty area.
                gridDetalhesLancamento.Visibility = Visibility.Collapsed;
                stackPanelDadosHaver.Visibility = Visibility.Collapsed;
                stackPanelDadosQuitacao.Visibility = Visibility.Collapsed;
                textBlockNfEmitida.Visibility = Visibility.Collapsed;
                textBlockChaveAcessoNFe.Visibility = Visibility.Collapsed;
                textBlockDadosDocumentoFiscal.Visibility = Visibility.Collapsed;
                textBlockTituloNomeEmpresa.Visibility = Visibility.Collapsed;
                textBlockNomeEmpresa.Visibility = Visibility.Collapsed;
                // The payments title is restored on each rebuild because the sale branch replaces
                // it with a longer text when the data came through the DadosObtidosPFWin path.
                textBlockTituloGridFormasPagamento.Text = "Formas de pagamento:";
                colunaNumeroPagamento.Visibility = Visibility.Collapsed;
                textBlockTituloCodBarrasFicha.Visibility = Visibility.Collapsed;
                textBlockCodBarrasFicha.Visibility = Visibility.Collapsed;
                textBlockTituloNumeroOSIntegrador.Visibility = Visibility.Collapsed;
                textBlockNumeroOSIntegrador.Visibility = Visibility.Collapsed;
                textBlockVendaCancelada.Visibility = Visibility.Collapsed;
                textBlockTituloObservacaoQuitacao.Visibility = Visibility.Collapsed;
                textBlockObservacaoQuitacao.Visibility = Visibility.Collapsed;
                stackPanelDadosTrocaFormasPgto.Visibility = Visibility.Collapsed;
                // The retained-tax column starts hidden. Only the pre-order and sale branches show
                // it, and only when at least one item has ValorISSRetido above zero.
                colImpostoRetidoItem.Visibility = Visibility.Collapsed;
                textBlockTituloObservacaoVenda.Visibility = Visibility.Collapsed;
                textBlockObservacaoVenda.Visibility = Visibility.Collapsed;
                textBlockTituloFuncionarioVenda.Visibility = Visibility.Collapsed;
                textBlockNomeFuncionarioVenda.Visibility = Visibility.Collapsed;
                textBlockSituacaoEnvioEmail.Visibility = Visibility.Collapsed;
                textBlockNfMsgRetorno.Visibility = Visibility.Collapsed;
                
                // The options button starts disabled. Only the Venda, Receita and Haver branches
                // can enable it. The Afericao, FichaPreConta, Sangria, Suprimento, Despesa,
                // Quitacao and TrocaFormasPgto paths leave it disabled.
                buttonOpcoes.IsEnabled = false;
                
                // The first eight references are tested in the order Afericao, FichaPreConta,
                // Venda, Sangria, Suprimento, Despesa, Receita, Haver, and only the first one set
                // is shown. An entry with both FichaPreConta and Venda set is shown as a
                // pre-order. Quitacao and TrocaFormasPgto are reached only when all eight are
                // null.
                if (lancamentoSelecionado.Afericao != null)//DADOS DA AFERIÇÃO
                {
                    buttonOpcoes.IsEnabled = false;

                    // The user line needs a loaded Usuario with an Id above zero. A missing user
                    // or an Id of zero or less hides both the title and the name.
                    if (lancamentoSelecionado.Afericao.Usuario != null && lancamentoSelecionado.Afericao.Usuario.Id > 0)
                    {
                        textBlockTituloUsuarioAfericao.Visibility = Visibility.Visible;
                        textBlockNomeUsuarioAfericao.Visibility = Visibility.Visible;
                        // Aferição users are shown by Id and Login, for example "7 - operador",
                        // while most other people on this screen are shown by Codigo and Nome.
                        textBlockNomeUsuarioAfericao.Text = string.Format("{0} - {1}", lancamentoSelecionado.Afericao.Usuario.Id, lancamentoSelecionado.Afericao.Usuario.Login);
                    }
                    else
                    {
                        textBlockTituloUsuarioAfericao.Visibility = Visibility.Collapsed;
                        textBlockNomeUsuarioAfericao.Visibility = Visibility.Collapsed;
                    }

                    // A null or empty observation hides both the title and the text. The title is
                    // set only when the observation is shown.
                    if (!lancamentoSelecionado.Afericao.Observacao.IsNullOrEmpty())
                    {
                        textBlockTituloObservacaoAfericao.Text = "Observação:";
                        textBlockTituloObservacaoAfericao.Visibility = Visibility.Visible;
                        textBlockObservacaoAfericao.Visibility = Visibility.Visible;
                        textBlockObservacaoAfericao.Text = lancamentoSelecionado.Afericao.Observacao;
                    }
                    else
                    {
                        textBlockTituloObservacaoAfericao.Visibility = Visibility.Collapsed;
                        textBlockObservacaoAfericao.Visibility = Visibility.Collapsed;
                    }

                    // Aferição items are bound straight from the entity. Unlike sale and pre-order
                    // items, they are never queried here, even when the list is empty.
                    dataGridItensLancamento.ItemsSource = lancamentoSelecionado.Afericao.ItensAfericao;

                    //Definindo colunas visíveis
                    foreach (DataGridColumn coluna in dataGridItensLancamento.Columns)
                    {
                        // Headers are compared in upper case with Contains, so any header holding
                        // "ACR" or "CÓDIGO" is hidden along with the exact "#". The description
                        // column is renamed to "Combustível" on the shared column object, and the
                        // name stays after this call. For that reason the pre-order and sale loops
                        // look for "COMBUSTÍVEL" and rename it back. Columns those loops hide,
                        // such as "BICO", become visible here.
                        String header = (coluna.Header as String).ToUpper();
                        if (header == "#" || header.Contains("ACR") || header.Contains("CÓDIGO"))
                            coluna.Visibility = Visibility.Collapsed;
                        else
                        {
                            if (header.Contains("DESCRIÇÃO"))
                                coluna.Header = "Combustível";
                            coluna.Visibility = Visibility.Visible;
                        }
                    }

                    // An aferição shows only its own panel and the items grid. The payments panel
                    // stays collapsed and the options button stays disabled.
                    stackPanelDadosVenda.Visibility = Visibility.Collapsed;
                    stackPanelDadosMovimentoCaixa.Visibility = Visibility.Collapsed;
                    stackPanelDadosAfericao.Visibility = Visibility.Visible;
                    stackPanelGridItensLancamento.Visibility = Visibility.Visible;
                    stackPanelGridPagamentosLancamento.Visibility = Visibility.Collapsed;

                    textBlockNenhumLancamentoSelecionado.Visibility = Visibility.Collapsed;
                    gridDetalhesLancamento.Visibility = Visibility.Visible;

                    textBlockTituloTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTituloTipoDespesa.Visibility = Visibility.Collapsed;
                    textBlockTipoDespesa.Visibility = Visibility.Collapsed;
                }
                else if (lancamentoSelecionado.FichaPreConta != null)
                {
                    // The item list also marks whether the pre-order is loaded. A null or empty
                    // list triggers one query by PreConta.Id, and the result is stored on the
                    // entity so that later selections of this row skip the query. A pre-order
                    // whose query returns no items is queried again each time it is shown.
                    if (lancamentoSelecionado.FichaPreConta.PreConta.Itens.IsNullOrEmpty())
                    {
                        //Detalhes da pré conta não carregados ainda, carregando agora
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando detalhes da pré conta");
                        // The status message is shown just before the query and hidden just after
                        // it, so it is visible only while the items are being fetched.
                        lancamentoSelecionado.FichaPreConta.PreConta.Itens = Business.PreConta.RecuperarItensPreContaSelectDireto(lancamentoSelecionado.FichaPreConta.PreConta.Id);
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }

                    // A registered client (Id above zero) takes precedence over ClienteAvulso.
                    // Both cases write to the same two text blocks, so the title switches between
                    // "Cliente:" and "Cliente Avulso:". With neither, both blocks are hidden.
                    if (lancamentoSelecionado.FichaPreConta.PreConta.Cliente != null && lancamentoSelecionado.FichaPreConta.PreConta.Cliente.Id > 0)
                    {
                        textBlockTituloCliente.Visibility = Visibility.Visible;
                        textBlockNomeCliente.Visibility = Visibility.Visible;
                        textBlockTituloCliente.Text = "Cliente:";
                        // Registered clients are shown as Codigo and Nome, for example "150 -
                        // Nome", while a loose client shows only its Nome.
                        textBlockNomeCliente.Text = string.Format("{0} - {1}", lancamentoSelecionado.FichaPreConta.PreConta.Cliente.Codigo, lancamentoSelecionado.FichaPreConta.PreConta.Cliente.Nome);
                    }
                    else
                    {
                        if (lancamentoSelecionado.FichaPreConta.PreConta.ClienteAvulso != null)
                        {
                            textBlockTituloCliente.Visibility = Visibility.Visible;
                            textBlockNomeCliente.Visibility = Visibility.Visible;
                            textBlockTituloCliente.Text = "Cliente Avulso:";
                            textBlockNomeCliente.Text = lancamentoSelecionado.FichaPreConta.PreConta.ClienteAvulso.Nome;
                        }
                        else
                        {
                            textBlockTituloCliente.Visibility = Visibility.Collapsed;
                            textBlockNomeCliente.Visibility = Visibility.Collapsed;
                        }
                    }

                    // The conveniado text is also cleared when it is hidden, so no earlier name is
                    // left in the block.
                    if (lancamentoSelecionado.FichaPreConta.PreConta.Conveniado != null && lancamentoSelecionado.FichaPreConta.PreConta.Conveniado.Id > 0)
                    {
                        textBlockTituloNomeConveniado.Visibility = Visibility.Visible;
                        textBlockNomeConveniado.Visibility = Visibility.Visible;
                        textBlockNomeConveniado.Text = string.Format("{0} - {1}", lancamentoSelecionado.FichaPreConta.PreConta.Conveniado.Codigo, lancamentoSelecionado.FichaPreConta.PreConta.Conveniado.Nome);
                    }
                    else
                    {
                        textBlockTituloNomeConveniado.Visibility = Visibility.Collapsed;
                        textBlockNomeConveniado.Visibility = Visibility.Collapsed;
                        textBlockNomeConveniado.Text = String.Empty;
                    }

                    // Vehicle data is shown only when the profile value converts to 0. Any other
                    // value sends control to the else below, which hides all eight vehicle,
                    // driver, KM and hour-meter blocks.
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreVendaHabilitarInformacoesVeiculo).ToInt32() == 0) //VEICULO (PLACA/MARCA/MOTORISTA/KM/HORIMETRO
                    {
                        if (lancamentoSelecionado.FichaPreConta.PreConta.Veiculo != null && !lancamentoSelecionado.FichaPreConta.PreConta.Veiculo.Placa.IsNullOrTrimEmpty())
                        {
                            // A Veiculo with a plate wins over the loose PlacaVeiculo string. With
                            // Placa "ABC1D23" and Marca "Marca" the text is "ABC1D23 - Marca", and
                            // with an empty Marca it is only "ABC1D23".
                            textBlockVeiculo.Text = lancamentoSelecionado.FichaPreConta.PreConta.Veiculo.Placa + (lancamentoSelecionado.FichaPreConta.PreConta.Veiculo.Marca.IsNullOrTrimEmpty() ? String.Empty : " - " + lancamentoSelecionado.FichaPreConta.PreConta.Veiculo.Marca);
                            textBlockTituloVeiculo.Visibility = Visibility.Visible;
                            textBlockVeiculo.Visibility = Visibility.Visible;
                        }
                        else if (!lancamentoSelecionado.FichaPreConta.PreConta.PlacaVeiculo.IsNullOrTrimEmpty())
                        {
                            // The fallback shows the stored plate text alone, because there is no
                            // brand without a Veiculo.
                            textBlockVeiculo.Text = lancamentoSelecionado.FichaPreConta.PreConta.PlacaVeiculo;
                            textBlockTituloVeiculo.Visibility = Visibility.Visible;
                            textBlockVeiculo.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            textBlockTituloVeiculo.Visibility = Visibility.Collapsed;
                            textBlockVeiculo.Visibility = Visibility.Collapsed;
                        }

                        // The driver line depends only on the Motorista text, not on whether a
                        // Veiculo exists.
                        if (!lancamentoSelecionado.FichaPreConta.PreConta.Motorista.IsNullOrTrimEmpty())
                        {
                            textBlockTituloMotorista.Visibility = Visibility.Visible;
                            textBlockMotorista.Visibility = Visibility.Visible;
                            textBlockMotorista.Text = lancamentoSelecionado.FichaPreConta.PreConta.Motorista;
                        }
                        else
                        {
                            textBlockTituloMotorista.Visibility = Visibility.Collapsed;
                            textBlockMotorista.Visibility = Visibility.Collapsed;
                        }

                        // A reading of zero or less counts as not recorded and hides the KM line.
                        // The same rule applies to Horimetro below.
                        if (lancamentoSelecionado.FichaPreConta.PreConta.Kilometragem > 0)
                        {
                            textBlockTituloKM.Visibility = Visibility.Visible;
                            textBlockKM.Visibility = Visibility.Visible;
                            textBlockKM.Text = lancamentoSelecionado.FichaPreConta.PreConta.Kilometragem.ToString();
                        }
                        else
                        {
                            textBlockTituloKM.Visibility = Visibility.Collapsed;
                            textBlockKM.Visibility = Visibility.Collapsed;
                        }

                        if (lancamentoSelecionado.FichaPreConta.PreConta.Horimetro > 0)
                        {
                            textBlockTituloHorimetro.Visibility = Visibility.Visible;
                            textBlockHorimetro.Visibility = Visibility.Visible;
                            textBlockHorimetro.Text = lancamentoSelecionado.FichaPreConta.PreConta.Horimetro.ToString();
                        }
                        else
                        {
                            textBlockTituloHorimetro.Visibility = Visibility.Collapsed;
                            textBlockHorimetro.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        // These blocks are not in the reset list, so this else must hide them.
                        // Otherwise a vehicle shown for an earlier entry would stay visible.
                        textBlockTituloMotorista.Visibility = Visibility.Collapsed;
                        textBlockMotorista.Visibility = Visibility.Collapsed;
                        textBlockTituloVeiculo.Visibility = Visibility.Collapsed;
                        textBlockVeiculo.Visibility = Visibility.Collapsed;
                        textBlockTituloKM.Visibility = Visibility.Collapsed;
                        textBlockKM.Visibility = Visibility.Collapsed;
                        textBlockTituloHorimetro.Visibility = Visibility.Collapsed;
                        textBlockHorimetro.Visibility = Visibility.Collapsed;
                    }

                    // Pre-orders reuse the sale panel for client, vehicle and item data, which is
                    // why the sale panel, not a separate one, is made visible.
                    stackPanelDadosVenda.Visibility = Visibility.Visible;
                    stackPanelDadosMovimentoCaixa.Visibility = Visibility.Collapsed;
                    stackPanelDadosAfericao.Visibility = Visibility.Collapsed;
                    // The items grid is bound before the column loop. The loop changes only
                    // headers and visibility, never the rows.
                    dataGridItensLancamento.ItemsSource = lancamentoSelecionado.FichaPreConta.PreConta.Itens;

                    // The pre-order panel hides the payments grid itself, not just its panel. The
                    // reset above sets the grid back to visible, so the other types can show their
                    // payments.
                    dataGridPagamentosLancamento.Visibility = Visibility.Collapsed;

                    //Definindo colunas visíveis
                    foreach (DataGridColumn coluna in dataGridItensLancamento.Columns)
                    {
                        // Only "BICO" is hidden unconditionally. A header still reading
                        // "Combustível" from an aferição is renamed back to "Descrição". Every
                        // column not hidden by a rule is made visible, which undoes the hiding
                        // done by the aferição loop.
                        String header = (coluna.Header as String).ToUpper();
                        if (header.Contains("BICO"))
                            coluna.Visibility = Visibility.Collapsed;
                        else
                        {
                            if (header.Contains("COMBUSTÍVEL"))
                                coluna.Header = "Descrição";

                            // When VersaoClientePadraoNacional is true, the columns whose headers
                            // are exactly "UN" or contain "PREÇO", "DESC/ACR", "VALOR" or "IMP.
                            // RETIDO" are hidden as well. "UN" is compared with equality rather
                            // than Contains, so only that exact header matches.
                            if (Sistema.VersaoClientePadraoNacional && (header == "UN" || header.Contains("PREÇO") || header.Contains("DESC/ACR") || header.Contains("VALOR") || header.Contains("IMP. RETIDO")))
                                coluna.Visibility = Visibility.Collapsed;
                            else
                                coluna.Visibility = Visibility.Visible;
                        }
                    }

                    // The retained-ISS check runs after the loop so that it can override the
                    // visibility the loop set. In national mode the loop has already hidden these
                    // columns, and the quantity width is left as it was.
                    if(!Sistema.VersaoClientePadraoNacional)
                    {
                        if(lancamentoSelecionado.FichaPreConta.PreConta.Itens.FirstOrDefault(i => i.ValorISSRetido > 0) != null)
                        {
                            // When an item has retained ISS, the tax column takes the place of the
                            // unit column and the quantity column shrinks to 32 to make room. For
                            // example, items with ISS 0 and 1.50 give this narrow layout.
                            colImpostoRetidoItem.Visibility = Visibility.Visible;
                            colUnidadeMedidaItem.Visibility = Visibility.Collapsed;
                            colQuantidadeItem.Width = 32;
                        }
                        else
                        {
                            colImpostoRetidoItem.Visibility = Visibility.Collapsed;
                            // With no retained ISS, quantity goes back to 65. The unit column is
                            // not set here; the loop above has already made every non-BICO column
                            // visible.
                            colQuantidadeItem.Width = 65;
                        }
                    }

                    //BARCODE DE IDENTIFICAÇÃO NA VENDA EXTERNA
                    if (lancamentoSelecionado.FichaPreConta.ReservadaParaIntegradorExterno)
                    {
                        // A ficha reserved for an external integrator hides both barcode blocks.
                        // Any other ficha shows FichaPreConta.CodigoBarras.
                        textBlockTituloCodBarrasFicha.Visibility = Visibility.Collapsed;

                        textBlockCodBarrasFicha.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        textBlockTituloCodBarrasFicha.Visibility = Visibility.Visible;

                        textBlockCodBarrasFicha.Visibility = Visibility.Visible;
                        textBlockCodBarrasFicha.Text = lancamentoSelecionado.FichaPreConta.CodigoBarras;
                    }

                    // The items grid is shown for every pre-order, while the payments grid itself
                    // stays collapsed as set above.
                    stackPanelGridItensLancamento.Visibility = Visibility.Visible;

                    textBlockNenhumLancamentoSelecionado.Visibility = Visibility.Collapsed;
                    gridDetalhesLancamento.Visibility = Visibility.Visible;

                    textBlockTituloTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTituloTipoDespesa.Visibility = Visibility.Collapsed;
                    textBlockTipoDespesa.Visibility = Visibility.Collapsed;

                    // The pre-order observation block is not in the reset list, so both cases set
                    // its text and visibility.
                    if (lancamentoSelecionado.FichaPreConta.PreConta.Observacao.IsNullOrTrimEmpty())
                    {
                        textBlockObservacaoPreConta.Text = String.Empty;
                        textBlockObservacaoPreConta.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        textBlockObservacaoPreConta.Text = lancamentoSelecionado.FichaPreConta.PreConta.Observacao;
                        textBlockObservacaoPreConta.Visibility = Visibility.Visible;
                    }

                    // When the list returned by ObterNumerosPreContasExternas is null or empty,
                    // the two OS blocks stay collapsed from the reset. The numbers are joined with
                    // ", ", so [101, 205] shows as "101, 205".
                    List<int> osIntegrador = Business.PreConta.ObterNumerosPreContasExternas(lancamentoSelecionado.FichaPreConta.PreConta);
                    if (!osIntegrador.IsNullOrEmpty())
                    {
                        // For any integrator other than the two named in this condition, the title
                        // is "Pedido " plus the enum value's description. For those two it is
                        // "Núm. OS " plus the name from ObterNomeServicoIntegradorExterno().
                        if (lancamentoSelecionado.FichaPreConta.PreConta.IntegradorPreConta != IntegradoresPreConta.GProtek && lancamentoSelecionado.FichaPreConta.PreConta.IntegradorPreConta != IntegradoresPreConta.WinThor)
                            textBlockTituloNumeroOSIntegrador.Text = "Pedido " + lancamentoSelecionado.FichaPreConta.PreConta.IntegradorPreConta.GetDescription() + ":";
                        else
                            textBlockTituloNumeroOSIntegrador.Text = "Núm. OS " + Business.PreConta.ObterNomeServicoIntegradorExterno() + ":";

                        textBlockNumeroOSIntegrador.Text = String.Join(", ", osIntegrador);
                        textBlockTituloNumeroOSIntegrador.Visibility = Visibility.Visible;
                        textBlockNumeroOSIntegrador.Visibility = Visibility.Visible;
                    }
                }
                else if (lancamentoSelecionado.Venda != null)
                {
                    // "operação" is used for Cupom sales and "venda" for every other TipoVenda. It
                    // appears only in the status message while the sale loads.
                    String textoVendaOuOperacao = lancamentoSelecionado.Venda.TipoVenda == TiposVenda.Cupom ? "operação" : "venda";

                    // As with pre-orders, an empty item list marks the sale as not yet loaded.
                    // Everything in this block, including the fiscal document, the email status
                    // and the consumption data, is fetched only on that first display, and later
                    // selections reuse what was stored on the entity.
                    if (lancamentoSelecionado.Venda.Itens.IsNullOrEmpty())
                    {
                        //Detalhes da venda não carregados ainda, carregando agora
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando detalhes da " + textoVendaOuOperacao);
                        // In sales-history mode with DadosObtidosPFWin set, items and payments
                        // come from the PFWin queries keyed by EmpresaId and sale Id. That path
                        // skips the fiscal document, email and consumption lookups done in the
                        // else.
                        if (ModoFuncionamentoTela == ModosFuncionamentoTelaLancamentos.HistoricoVendas && DadosObtidosPFWin)
                        {
                            lancamentoSelecionado.Venda.Itens = Business.Venda.RecuperarItensVendaSelectDiretoPFWin(lancamentoSelecionado.Venda.EmpresaId, lancamentoSelecionado.Venda.Id);
                            // This payments query also receives the sale's ValorTotalLiquido,
                            // which the local payments query does not take.
                            lancamentoSelecionado.Venda.Pagamentos = Business.Venda.RecuperarPagamentosOperacaoSelectDiretoPFWin(lancamentoSelecionado.Venda.EmpresaId, lancamentoSelecionado.Venda.Id, lancamentoSelecionado.Venda.ValorTotalLiquido);
                        }
                        else
                        {
                            lancamentoSelecionado.Venda.Itens = Business.Venda.RecuperarItensVendaSelectDireto(lancamentoSelecionado.Venda.Id);
                            // Local payments use the same helper as the Receita and
                            // TrocaFormasPgto branches, told apart only by the TiposOperacaoCaixa
                            // value.
                            lancamentoSelecionado.Venda.Pagamentos = Business.Pagamento.RecuperarPagamentosOperacaoSelectDireto(TiposOperacaoCaixa.Venda, lancamentoSelecionado.Venda.Id);

                            // The fiscal document is reloaded by Id and replaces the reference on
                            // the sale. The cancellation and NFSe/NFCe checks below therefore read
                            // the loaded record. A document with Id zero or less is left as it
                            // was.
                            if (lancamentoSelecionado.Venda.DocumentoFiscal != null && lancamentoSelecionado.Venda.DocumentoFiscal.Id > 0)
                                lancamentoSelecionado.Venda.DocumentoFiscal = Business.DAO.RecuperarUnico<Data.DocumentoFiscal>(lancamentoSelecionado.Venda.DocumentoFiscal.Id);

                            //Recuperando situação do último email da venda
                            if (Sistema.EnvioEmailConfigurado)
                            {
                                // This runs only when email sending is configured. Otherwise
                                // DadosBasicosUltimoEnvioEmailComprovante is left as it was
                                // before.
                                Data.EnvioEmail dadosUltimoEmailVenda = Business.EnvioEmail.RecuperarDadosBasicosUltimoEmailComprovanteVenda(lancamentoSelecionado.Venda);
                                lancamentoSelecionado.Venda.DadosBasicosUltimoEnvioEmailComprovante = dadosUltimoEmailVenda;
                            }

                            if (lancamentoSelecionado.Venda.TipoVenda == TiposVenda.Cupom)
                            {
                                // For Cupom operations, the newest PerdaConsumoProprio linked to
                                // this sale (highest Id) is read, and its observation and
                                // responsible employee are copied onto the sale for the history
                                // block below.
                                PerdaConsumoProprio perdaInfConsumo = Sistema.Sessao.QueryOver<PerdaConsumoProprio>().Where(p => p.RegistroVendaRespectivo == lancamentoSelecionado.Venda).OrderBy(p => p.Id).Desc.Take(1).SingleOrDefault();
                                if (perdaInfConsumo != null && perdaInfConsumo.Id > 0)
                                {
                                    // These values overwrite the sale's own Observacao and
                                    // FuncionarioResponsavel on the entity, and only when a record
                                    // with an Id above zero is found.
                                    lancamentoSelecionado.Venda.Observacao = perdaInfConsumo.Observacao;
                                    lancamentoSelecionado.Venda.FuncionarioResponsavel = perdaInfConsumo.FuncionarioResponsavel;
                                }
                            }
                        }
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }

                    // The observation and employee lines appear only for Cupom operations in
                    // sales-history mode. They have no else because the reset already hid them.
                    if (ModoFuncionamentoTela == ModosFuncionamentoTelaLancamentos.HistoricoVendas && lancamentoSelecionado.Venda.TipoVenda == TiposVenda.Cupom)
                    {
                        if (!lancamentoSelecionado.Venda.Observacao.IsNullOrTrimEmpty())
                        {
                            textBlockTituloObservacaoVenda.Text = "Observação:";
                            // The title is set together with the text, so the block keeps its
                            // label when it is shown.
                            textBlockObservacaoVenda.Text = lancamentoSelecionado.Venda.Observacao;

                            textBlockTituloObservacaoVenda.Visibility = Visibility.Visible;
                            textBlockObservacaoVenda.Visibility = Visibility.Visible;
                        }

                        if (lancamentoSelecionado.Venda.FuncionarioResponsavel != null && lancamentoSelecionado.Venda.FuncionarioResponsavel.Id > 0)
                        {
                            textBlockTituloFuncionarioVenda.Text = "Funcionário:";
                            // The employee appears as "(Codigo) Nome", for example "(12) Nome",
                            // unlike the "Codigo - Nome" form used for the other people on this
                            // screen.
                            textBlockNomeFuncionarioVenda.Text = String.Format("({0}) {1}", lancamentoSelecionado.Venda.FuncionarioResponsavel.Codigo, lancamentoSelecionado.Venda.FuncionarioResponsavel.Nome);

                            textBlockTituloFuncionarioVenda.Visibility = Visibility.Visible;
                            textBlockNomeFuncionarioVenda.Visibility = Visibility.Visible;
                        }
                    }

                    // The company line is shown only in sales-history mode, and it needs a
                    // positive EmpresaId or a non-empty name. With Id 0 and the name "Loja" it
                    // reads "0 - Loja".
                    if (ModoFuncionamentoTela == ModosFuncionamentoTelaLancamentos.HistoricoVendas)
                    {
                        if (lancamentoSelecionado.Venda.EmpresaId > 0 || !lancamentoSelecionado.Venda.NomeEmpresa.IsNullOrTrimEmpty())
                        {
                            textBlockNomeEmpresa.Text = String.Format("{0} - {1}", lancamentoSelecionado.Venda.EmpresaId, lancamentoSelecionado.Venda.NomeEmpresa);
                            textBlockTituloNomeEmpresa.Visibility = Visibility.Visible;
                            textBlockNomeEmpresa.Visibility = Visibility.Visible;
                        }
                    }

                    // Both Cancelada and CanceladaComAutorizacao count as cancelled for the
                    // banner, and the same two values are tested again for the options button
                    // below.
                    if (lancamentoSelecionado.Venda.Situacao == SituacoesVenda.Cancelada || lancamentoSelecionado.Venda.Situacao == SituacoesVenda.CanceladaComAutorizacao)
                    {
                        if (lancamentoSelecionado.Venda.TipoVenda == TiposVenda.Cupom)
                            textBlockVendaCancelada.Text = "OPERAÇÃO CANCELADA";
                        else
                            textBlockVendaCancelada.Text = "VENDA CANCELADA";

                        // The banner reads "OPERAÇÃO CANCELADA" for Cupom operations and "VENDA
                        // CANCELADA" for any other sale type.
                        textBlockVendaCancelada.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        textBlockVendaCancelada.Visibility = Visibility.Collapsed;
                    }

                    // On the PDA app in sales-history mode the button stays disabled whatever the
                    // sale's state. Elsewhere, a sale that is not cancelled enables it, and a
                    // cancelled one enables it only in the fiscal cases below.
                    if ((CacheDados.ExecutandoAplicativoPDA && ModoFuncionamentoTela == ModosFuncionamentoTelaLancamentos.HistoricoVendas))
                        buttonOpcoes.IsEnabled = false;
                    else
                    {
                        if (lancamentoSelecionado.Venda.Situacao == SituacoesVenda.Cancelada || lancamentoSelecionado.Venda.Situacao == SituacoesVenda.CanceladaComAutorizacao)
                        {
                            //Cancelada, se for nota fiscal habilita opção de clonagem
                            if ((lancamentoSelecionado.Venda.NotaFiscal != null && lancamentoSelecionado.Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.NFeCancelada) ||
                                (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe &&
                                 ((lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFSe).SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.InutilizadoExterno ||
                                  (lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFSe).SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.InutilizadoInterno)))
                            {
                                // This is enabled when the NF-e is NFeCancelada, or when an NFSe
                                // has the cancellation situation InutilizadoExterno or
                                // InutilizadoInterno. An NFSe in any other situation falls to the
                                // NFCe test, which fails because its type is NFSe, so the button
                                // stays disabled.
                                buttonOpcoes.IsEnabled = true;
                            }
                            else
                            {
                                //NFC-e, só habilita opção de clonagem caso ocorrido problema com contigência na autorização ou cancelamento
                                if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe &&
                                    (lancamentoSelecionado.Venda.DocumentoFiscal as Data.NFCe).SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.CanceladaContigencia)
                                {
                                    buttonOpcoes.IsEnabled = true;
                                }
                                else
                                    buttonOpcoes.IsEnabled = false;
                            }

                        }
                        else
                        {
                            // Every sale that is not cancelled enables the button, whatever its
                            // fiscal document.
                            buttonOpcoes.IsEnabled = true;
                        }
                    }

                    // Cupom operations never show a client, even when Cliente or ClienteAvulso is
                    // set. For other sales, a registered client with an Id above zero wins over
                    // ClienteAvulso.
                    if (lancamentoSelecionado.Venda.Cliente != null && lancamentoSelecionado.Venda.Cliente.Id > 0 && lancamentoSelecionado.Venda.TipoVenda != TiposVenda.Cupom)
                    {
                        textBlockTituloCliente.Visibility = Visibility.Visible;
                        textBlockNomeCliente.Visibility = Visibility.Visible;
                        textBlockTituloCliente.Text = "Cliente:";
                        textBlockNomeCliente.Text = string.Format("{0} - {1}", lancamentoSelecionado.Venda.Cliente.Codigo, lancamentoSelecionado.Venda.Cliente.Nome);
                    }
                    else
                    {
                        // The same two text blocks serve both kinds of client, so the title is set
                        // again in each case.
                        if (lancamentoSelecionado.Venda.ClienteAvulso != null && lancamentoSelecionado.Venda.TipoVenda != TiposVenda.Cupom)
                        {
                            textBlockTituloCliente.Visibility = Visibility.Visible;
                            textBlockNomeCliente.Visibility = Visibility.Visible;
                            textBlockTituloCliente.Text = "Cliente Avulso:";
                            textBlockNomeCliente.Text = lancamentoSelecionado.Venda.ClienteAvulso.Nome;
                        }
                        else
                        {
                            textBlockTituloCliente.Visibility = Visibility.Collapsed;
                            textBlockNomeCliente.Visibility = Visibility.Collapsed;
                        }
                    }

                    // Unlike the client line, the conveniado line is also shown for Cupom
                    // operations. It is cleared when hidden, as in the pre-order branch.
                    if (lancamentoSelecionado.Venda.Conveniado != null && lancamentoSelecionado.Venda.Conveniado.Id > 0)
                    {
                        textBlockTituloNomeConveniado.Visibility = Visibility.Visible;
                        textBlockNomeConveniado.Visibility = Visibility.Visible;
                        textBlockNomeConveniado.Text = string.Format("{0} - {1}", lancamentoSelecionado.Venda.Conveniado.Codigo, lancamentoSelecionado.Venda.Conveniado.Nome);
                    }
                    else
                    {
                        textBlockTituloNomeConveniado.Visibility = Visibility.Collapsed;
                        textBlockNomeConveniado.Visibility = Visibility.Collapsed;
                        textBlockNomeConveniado.Text = String.Empty;
                    }

                    // This uses the same profile rule and the same vehicle, driver, KM and
                    // hour-meter logic as the pre-order branch, reading the sale's own fields.
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreVendaHabilitarInformacoesVeiculo).ToInt32() == 0) //VEICULO (PLACA/MARCA/MOTORISTA/KM/HORIMETRO
                    {
                        //Veiculo
                        if (lancamentoSelecionado.Venda.Veiculo != null && !lancamentoSelecionado.Venda.Veiculo.Placa.IsNullOrTrimEmpty())
                        {
                            // A plate "ABC1D23" with the brand "Marca" gives "ABC1D23 - Marca". An
                            // empty brand leaves only the plate.
                            textBlockVeiculo.Text = lancamentoSelecionado.Venda.Veiculo.Placa + (lancamentoSelecionado.Venda.Veiculo.Marca.IsNullOrTrimEmpty() ? String.Empty : " - " + lancamentoSelecionado.Venda.Veiculo.Marca);
                            textBlockTituloVeiculo.Visibility = Visibility.Visible;
                            textBlockVeiculo.Visibility = Visibility.Visible;
                        }
                        else if (!lancamentoSelecionado.Venda.PlacaVeiculo.IsNullOrTrimEmpty())
                        {
                            textBlockVeiculo.Text = lancamentoSelecionado.Venda.PlacaVeiculo;
                            textBlockTituloVeiculo.Visibility = Visibility.Visible;
                            textBlockVeiculo.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            textBlockTituloVeiculo.Visibility = Visibility.Collapsed;
                            textBlockVeiculo.Visibility = Visibility.Collapsed;
                        }

                        //Motorista
                        if (!lancamentoSelecionado.Venda.Motorista.IsNullOrTrimEmpty())
                        {
                            textBlockTituloMotorista.Visibility = Visibility.Visible;
                            textBlockMotorista.Visibility = Visibility.Visible;
                            textBlockMotorista.Text = lancamentoSelecionado.Venda.Motorista;
                        }
                        else
                        {
                            textBlockTituloMotorista.Visibility = Visibility.Collapsed;
                            textBlockMotorista.Visibility = Visibility.Collapsed;
                        }

                        //Kilometragem
                        if (lancamentoSelecionado.Venda.Kilometragem > 0)
                        {
                            textBlockTituloKM.Visibility = Visibility.Visible;
                            textBlockKM.Visibility = Visibility.Visible;
                            textBlockKM.Text = lancamentoSelecionado.Venda.Kilometragem.ToString();
                        }
                        else
                        {
                            textBlockTituloKM.Visibility = Visibility.Collapsed;
                            textBlockKM.Visibility = Visibility.Collapsed;
                        }

                        //Horímetro
                        if (lancamentoSelecionado.Venda.Horimetro > 0)
                        {
                            textBlockTituloHorimetro.Visibility = Visibility.Visible;
                            textBlockHorimetro.Visibility = Visibility.Visible;
                            textBlockHorimetro.Text = lancamentoSelecionado.Venda.Horimetro.ToString();
                        }
                        else
                        {
                            textBlockTituloHorimetro.Visibility = Visibility.Collapsed;
                            textBlockHorimetro.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        // The vehicle blocks are not in the reset list, so they must be hidden
                        // here when the profile turns vehicle data off.
                        textBlockTituloMotorista.Visibility = Visibility.Collapsed;
                        textBlockMotorista.Visibility = Visibility.Collapsed;
                        textBlockTituloVeiculo.Visibility = Visibility.Collapsed;
                        textBlockVeiculo.Visibility = Visibility.Collapsed;
                        textBlockTituloKM.Visibility = Visibility.Collapsed;
                        textBlockKM.Visibility = Visibility.Collapsed;
                        textBlockTituloHorimetro.Visibility = Visibility.Collapsed;
                        textBlockHorimetro.Visibility = Visibility.Collapsed;
                    }

                    //Área de informações da NF-e da venda
                    if (lancamentoSelecionado.Venda.NotaFiscal != null)//DOCUMENTO FISCAL NF-e
                    {
                        // The NF-e block depends only on NotaFiscal being set, not on
                        // TipoDocumentoFiscal, so it can appear together with the NFSe or NFCe
                        // text below.
                        textBlockNfEmitida.Visibility = Visibility.Visible;
                        textBlockNfEmitida.Text = definirTextoSituacaoNFVenda(lancamentoSelecionado.Venda.NotaFiscal);
                        // The access-key block is shown whenever a NotaFiscal exists, with the
                        // "Chave de acesso: " prefix even if the key is empty.
                        textBlockChaveAcessoNFe.Text = "Chave de acesso: " + lancamentoSelecionado.Venda.NotaFiscal.ChaveAcessoNFe;

                        textBlockChaveAcessoNFe.Visibility = Visibility.Visible;
                        // The return message is shown whenever StatusPFWin is anything other than
                        // Autorizada, and hidden for authorized notes.
                        textBlockNfMsgRetorno.Visibility = lancamentoSelecionado.Venda.NotaFiscal.StatusPFWin != StatusNfPfWin.Autorizada ? Visibility.Visible : Visibility.Collapsed;
                        textBlockNfMsgRetorno.Text = lancamentoSelecionado.Venda.NotaFiscal.MsgRetornoNfPFWin;
                    }

                    // The NFSe and NFCe texts come from helpers chosen by TipoDocumentoFiscal. A
                    // sale of any other fiscal type gets neither.
                    if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)//DOCUMENTO FISCAL NFSe
                    {
                        mostrarTextoSituacaoNFSeVenda(lancamentoSelecionado.Venda);
                    }
                    else if (lancamentoSelecionado.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)//DOCUMENTO FISCAL NFCe
                    {
                        mostrarTextoSituacaoNFCeVenda(lancamentoSelecionado.Venda);
                    }

                    stackPanelDadosVenda.Visibility = Visibility.Visible;
                    stackPanelDadosMovimentoCaixa.Visibility = Visibility.Collapsed;
                    stackPanelDadosAfericao.Visibility = Visibility.Collapsed;
                    // Items and payments are both bound even for Cupom operations or empty lists.
                    // Whether the payments are seen depends only on the panel handling below.
                    dataGridItensLancamento.ItemsSource = lancamentoSelecionado.Venda.Itens;
                    dataGridPagamentosLancamento.ItemsSource = lancamentoSelecionado.Venda.Pagamentos;

                    //Definindo colunas visíveis
                    foreach (DataGridColumn coluna in dataGridItensLancamento.Columns)
                    {
                        // These are the same header rules as the pre-order loop without the
                        // national-mode hiding. Only "BICO" is hidden, and every other column,
                        // including those an aferição hid, becomes visible again.
                        String header = (coluna.Header as String).ToUpper();
                        if (header.Contains("BICO"))
                        {
                            coluna.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            // This renames a header left as "Combustível" by an earlier aferição
                            // back to "Descrição".
                            if (header.Contains("COMBUSTÍVEL"))
                                coluna.Header = "Descrição";
                            coluna.Visibility = Visibility.Visible;
                        }
                    }

                    //Imposto retido
                    if (!lancamentoSelecionado.Venda.Itens.IsNullOrEmpty() && lancamentoSelecionado.Venda.Itens.FirstOrDefault(i => i.ValorISSRetido > 0) != null)
                    {
                        colImpostoRetidoItem.Visibility = Visibility.Visible;
                        colUnidadeMedidaItem.Visibility = Visibility.Collapsed;
                        colQuantidadeItem.Width = 32;
                    }
                    else
                    {
                        colImpostoRetidoItem.Visibility = Visibility.Collapsed;
                        colQuantidadeItem.Width = 65;
                    }

                    // The items grid is shown for every sale, whether or not it has items.
                    stackPanelGridItensLancamento.Visibility = Visibility.Visible;

                    // The payments panel is shown only for sales that are not Cupom and have at
                    // least one payment. Otherwise it stays collapsed from the reset and the
                    // column flags below are never computed.
                    if (lancamentoSelecionado.Venda.TipoVenda != TiposVenda.Cupom && !lancamentoSelecionado.Venda.Pagamentos.IsNullOrEmpty())
                    {
                        // For data from this source the title text is replaced. The reset at the
                        // top restores the default title on the next rebuild.
                        if (ModoFuncionamentoTela == ModosFuncionamentoTelaLancamentos.HistoricoVendas && DadosObtidosPFWin)
                            textBlockTituloGridFormasPagamento.Text = "Documentos usados no pagamento (na pesquisa no PFWin não é possível obter todas as formas de pagamento exatas, pois os dados podem já ter sido alterados):";

                        // Each flag turns on one optional payment column when any payment needs
                        // it. For example, with two payments where only one card has a
                        // CodigoAutorizacao, the AUTORIZA column is shown for both rows.
                        bool existePgtoCartao = false;
                        bool ehPgtoPersonalizado = false;
                        bool mostrarTransacaoDesfeita = false;
                        bool mostrarAutorizacao = false;
                        bool existePgtoChequeRecebido = false;
                        bool mostrarNsuHost = false;

                        foreach (Data.Pagamento pagamento in lancamentoSelecionado.Venda.Pagamentos)
                        {
                            // Only payments whose card detail has a Cartao count as card payments.
                            // The undone-transaction, authorization and NSU flags are read from
                            // the detail held before the reload below; only the STATUS flag uses
                            // the reloaded record.
                            if (pagamento.DetalhePgtoCartao != null && pagamento.DetalhePgtoCartao.Cartao != null)
                            {
                                existePgtoCartao = true;
                                if (pagamento.DetalhePgtoCartao.TransacaoTEFDesfeita)
                                    mostrarTransacaoDesfeita = true;

                                // Once the authorization flag is true, the remaining card payments
                                // no longer check their code.
                                if (!mostrarAutorizacao && !pagamento.DetalhePgtoCartao.CodigoAutorizacao.IsNullOrTrimEmpty())
                                    mostrarAutorizacao = true;

                                // A single card payment with an NSUHost is enough to show the NSU
                                // column for every row.
                                if (!pagamento.DetalhePgtoCartao.NSUHost.IsNullOrTrimEmpty())
                                    mostrarNsuHost = true;

                                // The card detail is re-read from the session by Id, so the QR
                                // Beltaro status is current when the screen is refreshed with
                                // atualizaPgtoQrBeltaro. The payment's reference is replaced with the
                                // result. If the record is not found, this sets it to null.
                                DetalhePagamentoCartao detalhePgto = Sistema.Sessao.QueryOver<DetalhePagamentoCartao>().Where(d => d.Id == pagamento.DetalhePgtoCartao.Id).Take(1).SingleOrDefault();
                                pagamento.DetalhePgtoCartao = detalhePgto;

                                // A QR Beltaro status on the reloaded detail marks the payment as
                                // custom, and this is what shows the STATUS column.
                                if (detalhePgto != null && !detalhePgto.SituacaoPgtoQRBeltaro.IsNullOrEmpty())
                                {
                                    ehPgtoPersonalizado = true;
                                }
                            }

                            // Any payment with a NumeroDocumento sets the document-number flag,
                            // whether or not it is a card payment.
                            if (!pagamento.NumeroDocumento.IsNullOrTrimEmpty())
                                existePgtoChequeRecebido = true;
                        }

                        // Headers are matched in upper case and in this else-if order, so a header
                        // containing both "CART" and "STATUS" follows the card rule. A column that
                        // matches none of the tests keeps its current visibility.
                        foreach (DataGridColumn coluna in dataGridPagamentosLancamento.Columns)
                        {
                            String header = (coluna.Header as String).ToUpper();
                            if (header.Contains("CART"))
                                coluna.Visibility = existePgtoCartao ? Visibility.Visible : Visibility.Collapsed;
                            else if (header.Contains("STATUS"))
                                coluna.Visibility = ehPgtoPersonalizado ? Visibility.Visible : Visibility.Collapsed;
                            else if (header.Contains("SITUA"))
                                coluna.Visibility = mostrarTransacaoDesfeita ? Visibility.Visible : Visibility.Collapsed;
                            else if (header.Contains("TROCO"))
                                coluna.Visibility = (ModoFuncionamentoTela == ModosFuncionamentoTelaLancamentos.HistoricoVendas && DadosObtidosPFWin) ? Visibility.Collapsed : Visibility.Visible;
                            else if (header.Contains("NÚMERO"))
                                coluna.Visibility = ModoFuncionamentoTela == ModosFuncionamentoTelaLancamentos.HistoricoVendas && existePgtoChequeRecebido ? Visibility.Visible : Visibility.Collapsed;
                            else if (header.Contains("AUTORIZA"))
                                coluna.Visibility = mostrarAutorizacao ? Visibility.Visible : Visibility.Collapsed;
                            else if (header.Contains("NSU"))
                                coluna.Visibility = mostrarNsuHost ? Visibility.Visible : Visibility.Collapsed;
                        }
                        // The panel is shown only after the columns are set, inside the same
                        // condition that computed the flags.
                        stackPanelGridPagamentosLancamento.Visibility = Visibility.Visible;
                    }

                    // This is called for every sale shown, including those loaded through the
                    // DadosObtidosPFWin path, where no email data was fetched in this method.
                    atualizarTextoSituacaoUltimoEmailEnviado(lancamentoSelecionado);

                    textBlockNenhumLancamentoSelecionado.Visibility = Visibility.Collapsed;
                    gridDetalhesLancamento.Visibility = Visibility.Visible;

                    textBlockTituloTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTituloTipoDespesa.Visibility = Visibility.Collapsed;
                    textBlockTipoDespesa.Visibility = Visibility.Collapsed;

                }
                else if (lancamentoSelecionado.Sangria != null)//DADOS DO MOVIMENTO DE SANGRIA
                {
                    // Sangria fills the funcionário, conta corrente, tipo de retirada, modalidade
                    // and observação lines of the cash-movement panel. Each line is hidden when
                    // its reference is missing or its Id is zero or less.
                    buttonOpcoes.IsEnabled = false;

                    if (lancamentoSelecionado.Sangria.Funcionario != null && lancamentoSelecionado.Sangria.Funcionario.Id > 0)
                    {
                        textBlockTituloFuncionario.Visibility = Visibility.Visible;
                        textBlockNomeFuncionario.Visibility = Visibility.Visible;
                        // Employees are shown by Codigo, while the account and the withdrawal type
                        // below are shown by Id.
                        textBlockNomeFuncionario.Text = string.Format("{0} - {1}", lancamentoSelecionado.Sangria.Funcionario.Codigo, lancamentoSelecionado.Sangria.Funcionario.Nome);
                    }
                    else
                    {
                        textBlockTituloFuncionario.Visibility = Visibility.Collapsed;
                        textBlockNomeFuncionario.Visibility = Visibility.Collapsed;
                    }

                    if (lancamentoSelecionado.Sangria.ContaCorrente != null && lancamentoSelecionado.Sangria.ContaCorrente.Id > 0)
                    {
                        textBlockTituloContaCorrente.Visibility = Visibility.Visible;
                        textBlockContaCorrente.Visibility = Visibility.Visible;
                        textBlockContaCorrente.Text = string.Format("{0} - {1}", lancamentoSelecionado.Sangria.ContaCorrente.Id, lancamentoSelecionado.Sangria.ContaCorrente.Descricao);
                    }
                    else
                    {
                        textBlockTituloContaCorrente.Visibility = Visibility.Collapsed;
                        textBlockContaCorrente.Visibility = Visibility.Collapsed;
                    }

                    if (lancamentoSelecionado.Sangria.TipoRetirada != null && lancamentoSelecionado.Sangria.TipoRetirada.Id > 0)
                    {
                        textBlockTituloTipoRetirada.Visibility = Visibility.Visible;
                        textBlockTipoRetirada.Visibility = Visibility.Visible;
                        textBlockTipoRetirada.Text = string.Format("{0} - {1}", lancamentoSelecionado.Sangria.TipoRetirada.Id, lancamentoSelecionado.Sangria.TipoRetirada.Descricao);
                    }
                    else
                    {
                        textBlockTituloTipoRetirada.Visibility = Visibility.Collapsed;
                        textBlockTipoRetirada.Visibility = Visibility.Collapsed;
                    }

                    // The modalidade line needs both the ModalidadeCaixa and its
                    // TipoModalidadeCaixa to have positive Ids. It displays the type's Id and
                    // Descricao, not the modality's own.
                    if (lancamentoSelecionado.Sangria.ModalidadeCaixa != null && lancamentoSelecionado.Sangria.ModalidadeCaixa.Id > 0 &&
                        lancamentoSelecionado.Sangria.ModalidadeCaixa.TipoModalidadeCaixa != null && lancamentoSelecionado.Sangria.ModalidadeCaixa.TipoModalidadeCaixa.Id > 0)
                    {
                        textBlockTituloModalidadeCaixa.Visibility = Visibility.Visible;
                        textBlockModalidadeCaixa.Visibility = Visibility.Visible;
                        textBlockModalidadeCaixa.Text = string.Format("{0} - {1}", lancamentoSelecionado.Sangria.ModalidadeCaixa.TipoModalidadeCaixa.Id, lancamentoSelecionado.Sangria.ModalidadeCaixa.TipoModalidadeCaixa.Descricao);
                    }
                    else
                    {
                        textBlockTituloModalidadeCaixa.Visibility = Visibility.Collapsed;
                        textBlockModalidadeCaixa.Visibility = Visibility.Collapsed;
                    }

                    if (!lancamentoSelecionado.Sangria.Observacao.IsNullOrEmpty())
                    {
                        // The title is set on every show because the Despesa and Receita branches
                        // reuse the same block with the title "Descrição:".
                        textBlockTituloObservacao.Text = "Observação:";
                        textBlockTituloObservacao.Visibility = Visibility.Visible;
                        textBlockObservacao.Visibility = Visibility.Visible;
                        textBlockObservacao.Text = lancamentoSelecionado.Sangria.Observacao;
                    }
                    else
                    {
                        textBlockTituloObservacao.Visibility = Visibility.Collapsed;
                        textBlockObservacao.Visibility = Visibility.Collapsed;
                    }

                    // Cash movements show only the cash-movement panel, with no items or payments
                    // grid.
                    stackPanelDadosVenda.Visibility = Visibility.Collapsed;
                    stackPanelDadosMovimentoCaixa.Visibility = Visibility.Visible;
                    stackPanelDadosAfericao.Visibility = Visibility.Collapsed;
                    stackPanelGridItensLancamento.Visibility = Visibility.Collapsed;
                    stackPanelGridPagamentosLancamento.Visibility = Visibility.Collapsed;

                    textBlockNenhumLancamentoSelecionado.Visibility = Visibility.Collapsed;
                    gridDetalhesLancamento.Visibility = Visibility.Visible;

                    textBlockTituloTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTituloTipoDespesa.Visibility = Visibility.Collapsed;
                    textBlockTipoDespesa.Visibility = Visibility.Collapsed;
                }
                else if (lancamentoSelecionado.Suprimento != null)//DADOS DO MOVIMENTO DE SUPRIMENTO
                {
                    // Suprimento fills the same cash-movement fields as Sangria, except the
                    // withdrawal type, which it hides explicitly below.
                    buttonOpcoes.IsEnabled = false;

                    if (lancamentoSelecionado.Suprimento.Funcionario != null && lancamentoSelecionado.Suprimento.Funcionario.Id > 0)
                    {
                        textBlockTituloFuncionario.Visibility = Visibility.Visible;
                        textBlockNomeFuncionario.Visibility = Visibility.Visible;
                        textBlockNomeFuncionario.Text = string.Format("{0} - {1}", lancamentoSelecionado.Suprimento.Funcionario.Codigo, lancamentoSelecionado.Suprimento.Funcionario.Nome);
                    }
                    else
                    {
                        textBlockTituloFuncionario.Visibility = Visibility.Collapsed;
                        textBlockNomeFuncionario.Visibility = Visibility.Collapsed;
                    }

                    if (lancamentoSelecionado.Suprimento.ContaCorrente != null && lancamentoSelecionado.Suprimento.ContaCorrente.Id > 0)
                    {
                        textBlockTituloContaCorrente.Visibility = Visibility.Visible;
                        textBlockContaCorrente.Visibility = Visibility.Visible;
                        textBlockContaCorrente.Text = string.Format("{0} - {1}", lancamentoSelecionado.Suprimento.ContaCorrente.Id, lancamentoSelecionado.Suprimento.ContaCorrente.Descricao);
                    }
                    else
                    {
                        textBlockTituloContaCorrente.Visibility = Visibility.Collapsed;
                        textBlockContaCorrente.Visibility = Visibility.Collapsed;
                    }

                    if (lancamentoSelecionado.Suprimento.ModalidadeCaixa != null && lancamentoSelecionado.Suprimento.ModalidadeCaixa.Id > 0 &&
                        lancamentoSelecionado.Suprimento.ModalidadeCaixa.TipoModalidadeCaixa != null && lancamentoSelecionado.Suprimento.ModalidadeCaixa.TipoModalidadeCaixa.Id > 0)
                    {
                        textBlockTituloModalidadeCaixa.Visibility = Visibility.Visible;
                        textBlockModalidadeCaixa.Visibility = Visibility.Visible;
                        textBlockModalidadeCaixa.Text = string.Format("{0} - {1}", lancamentoSelecionado.Suprimento.ModalidadeCaixa.TipoModalidadeCaixa.Id, lancamentoSelecionado.Suprimento.ModalidadeCaixa.TipoModalidadeCaixa.Descricao);
                    }
                    else
                    {
                        textBlockTituloModalidadeCaixa.Visibility = Visibility.Collapsed;
                        textBlockModalidadeCaixa.Visibility = Visibility.Collapsed;
                    }

                    if (!lancamentoSelecionado.Suprimento.Observacao.IsNullOrEmpty())
                    {
                        textBlockTituloObservacao.Text = "Observação:";
                        textBlockTituloObservacao.Visibility = Visibility.Visible;
                        textBlockObservacao.Visibility = Visibility.Visible;
                        textBlockObservacao.Text = lancamentoSelecionado.Suprimento.Observacao;
                    }
                    else
                    {
                        textBlockTituloObservacao.Visibility = Visibility.Collapsed;
                        textBlockObservacao.Visibility = Visibility.Collapsed;
                    }

                    // A supply has no withdrawal type, so the two blocks Sangria may have shown
                    // are hidden again.
                    textBlockTituloTipoRetirada.Visibility = Visibility.Collapsed;
                    textBlockTipoRetirada.Visibility = Visibility.Collapsed;

                    stackPanelDadosVenda.Visibility = Visibility.Collapsed;
                    stackPanelDadosMovimentoCaixa.Visibility = Visibility.Visible;
                    stackPanelDadosAfericao.Visibility = Visibility.Collapsed;
                    stackPanelGridItensLancamento.Visibility = Visibility.Collapsed;
                    stackPanelGridPagamentosLancamento.Visibility = Visibility.Collapsed;

                    textBlockNenhumLancamentoSelecionado.Visibility = Visibility.Collapsed;
                    gridDetalhesLancamento.Visibility = Visibility.Visible;

                    textBlockTituloTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTituloTipoDespesa.Visibility = Visibility.Collapsed;
                    textBlockTipoDespesa.Visibility = Visibility.Collapsed;
                }
                else if (lancamentoSelecionado.Despesa != null)//DADOS DO MOVIMENTO DE DESPESA
                {
                    // Despesa uses the same panel, adds the DespesaNivel3 line, and gives the
                    // observation the title "Descrição:".
                    buttonOpcoes.IsEnabled = false;

                    if (lancamentoSelecionado.Despesa.Funcionario != null && lancamentoSelecionado.Despesa.Funcionario.Id > 0)
                    {
                        textBlockTituloFuncionario.Visibility = Visibility.Visible;
                        textBlockNomeFuncionario.Visibility = Visibility.Visible;
                        textBlockNomeFuncionario.Text = string.Format("{0} - {1}", lancamentoSelecionado.Despesa.Funcionario.Codigo, lancamentoSelecionado.Despesa.Funcionario.Nome);
                    }
                    else
                    {
                        textBlockTituloFuncionario.Visibility = Visibility.Collapsed;
                        textBlockNomeFuncionario.Visibility = Visibility.Collapsed;
                    }

                    if (lancamentoSelecionado.Despesa.ContaCorrente != null && lancamentoSelecionado.Despesa.ContaCorrente.Id > 0)
                    {
                        textBlockTituloContaCorrente.Visibility = Visibility.Visible;
                        textBlockContaCorrente.Visibility = Visibility.Visible;
                        textBlockContaCorrente.Text = string.Format("{0} - {1}", lancamentoSelecionado.Despesa.ContaCorrente.Id, lancamentoSelecionado.Despesa.ContaCorrente.Descricao);
                    }
                    else
                    {
                        textBlockTituloContaCorrente.Visibility = Visibility.Collapsed;
                        textBlockContaCorrente.Visibility = Visibility.Collapsed;
                    }

                    if (lancamentoSelecionado.Despesa.ModalidadeCaixa != null && lancamentoSelecionado.Despesa.ModalidadeCaixa.Id > 0 &&
                        lancamentoSelecionado.Despesa.ModalidadeCaixa.TipoModalidadeCaixa != null && lancamentoSelecionado.Despesa.ModalidadeCaixa.TipoModalidadeCaixa.Id > 0)
                    {
                        textBlockTituloModalidadeCaixa.Visibility = Visibility.Visible;
                        textBlockModalidadeCaixa.Visibility = Visibility.Visible;
                        textBlockModalidadeCaixa.Text = string.Format("{0} - {1}", lancamentoSelecionado.Despesa.ModalidadeCaixa.TipoModalidadeCaixa.Id, lancamentoSelecionado.Despesa.ModalidadeCaixa.TipoModalidadeCaixa.Descricao);
                    }
                    else
                    {
                        textBlockTituloModalidadeCaixa.Visibility = Visibility.Collapsed;
                        textBlockModalidadeCaixa.Visibility = Visibility.Collapsed;
                    }

                    // The expense type is taken from DespesaNivel3 alone and shown as its Id and
                    // Descricao.
                    if (lancamentoSelecionado.Despesa.DespesaNivel3 != null && lancamentoSelecionado.Despesa.DespesaNivel3.Id > 0)
                    {
                        textBlockTituloTipoDespesa.Visibility = Visibility.Visible;
                        textBlockTipoDespesa.Visibility = Visibility.Visible;
                        textBlockTipoDespesa.Text = string.Format("{0} - {1}", lancamentoSelecionado.Despesa.DespesaNivel3.Id, lancamentoSelecionado.Despesa.DespesaNivel3.Descricao);
                    }
                    else
                    {
                        textBlockTituloTipoDespesa.Visibility = Visibility.Collapsed;
                        textBlockTipoDespesa.Visibility = Visibility.Collapsed;
                    }

                    if (!lancamentoSelecionado.Despesa.Observacao.IsNullOrEmpty())
                    {
                        // The shared observation block is titled "Descrição:" here, and the
                        // Sangria and Suprimento branches set it back to "Observação:".
                        textBlockTituloObservacao.Text = "Descrição:";
                        textBlockTituloObservacao.Visibility = Visibility.Visible;
                        textBlockObservacao.Visibility = Visibility.Visible;
                        textBlockObservacao.Text = lancamentoSelecionado.Despesa.Observacao;
                    }
                    else
                    {
                        textBlockTituloObservacao.Visibility = Visibility.Collapsed;
                        textBlockObservacao.Visibility = Visibility.Collapsed;
                    }

                    textBlockTituloTipoRetirada.Visibility = Visibility.Collapsed;
                    textBlockTipoRetirada.Visibility = Visibility.Collapsed;

                    textBlockTituloTipoReceita.Visibility = Visibility.Collapsed;
                    textBlockTipoReceita.Visibility = Visibility.Collapsed;

                    // Like the other cash movements, an expense shows no items or payments grid.
                    stackPanelDadosVenda.Visibility = Visibility.Collapsed;
                    stackPanelDadosMovimentoCaixa.Visibility = Visibility.Visible;
                    stackPanelDadosAfericao.Visibility = Visibility.Collapsed;
                    stackPanelGridItensLancamento.Visibility = Visibility.Collapsed;
                    stackPanelGridPagamentosLancamento.Visibility = Visibility.Collapsed;

                    textBlockNenhumLancamentoSelecionado.Visibility = Visibility.Collapsed;
                    gridDetalhesLancamento.Visibility = Visibility.Visible;
                }
                else if (lancamentoSelecionado.Receita != null)//DADOS DO MOVIMENTO DE RECEITA
                {
                    //Carregando detalhes do pagamento
                    if (lancamentoSelecionado.Receita.Pagamentos.IsNullOrEmpty())
                    {
                        // A null or empty payment list triggers one query for
                        // TiposOperacaoCaixa.Receita by Receita.Id. The result is kept on the
                        // entity for later selections.
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando detalhes do lançamento");
                        lancamentoSelecionado.Receita.Pagamentos = Business.Pagamento.RecuperarPagamentosOperacaoSelectDireto(TiposOperacaoCaixa.Receita, lancamentoSelecionado.Receita.Id);
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }

                    // Revenue entries always enable the options button, regardless of their data.
                    buttonOpcoes.IsEnabled = true;

                    if (lancamentoSelecionado.Receita.Funcionario != null && lancamentoSelecionado.Receita.Funcionario.Id > 0)
                    {
                        textBlockTituloFuncionario.Visibility = Visibility.Visible;
                        textBlockNomeFuncionario.Visibility = Visibility.Visible;
                        textBlockNomeFuncionario.Text = string.Format("{0} - {1}", lancamentoSelecionado.Receita.Funcionario.Codigo, lancamentoSelecionado.Receita.Funcionario.Nome);
                    }
                    else
                    {
                        textBlockTituloFuncionario.Visibility = Visibility.Collapsed;
                        textBlockNomeFuncionario.Visibility = Visibility.Collapsed;
                    }

                    if (lancamentoSelecionado.Receita.ContaCorrente != null && lancamentoSelecionado.Receita.ContaCorrente.Id > 0)
                    {
                        textBlockTituloContaCorrente.Visibility = Visibility.Visible;
                        textBlockContaCorrente.Visibility = Visibility.Visible;
                        textBlockContaCorrente.Text = string.Format("{0} - {1}", lancamentoSelecionado.Receita.ContaCorrente.Id, lancamentoSelecionado.Receita.ContaCorrente.Descricao);
                    }
                    else
                    {
                        textBlockTituloContaCorrente.Visibility = Visibility.Collapsed;
                        textBlockContaCorrente.Visibility = Visibility.Collapsed;
                    }

                    if (lancamentoSelecionado.Receita.ModalidadeCaixa != null && lancamentoSelecionado.Receita.ModalidadeCaixa.Id > 0 &&
                        lancamentoSelecionado.Receita.ModalidadeCaixa.TipoModalidadeCaixa != null && lancamentoSelecionado.Receita.ModalidadeCaixa.TipoModalidadeCaixa.Id > 0)
                    {
                        textBlockTituloModalidadeCaixa.Visibility = Visibility.Visible;
                        textBlockModalidadeCaixa.Visibility = Visibility.Visible;
                        textBlockModalidadeCaixa.Text = string.Format("{0} - {1}", lancamentoSelecionado.Receita.ModalidadeCaixa.TipoModalidadeCaixa.Id, lancamentoSelecionado.Receita.ModalidadeCaixa.TipoModalidadeCaixa.Descricao);
                    }
                    else
                    {
                        textBlockTituloModalidadeCaixa.Visibility = Visibility.Collapsed;
                        textBlockModalidadeCaixa.Visibility = Visibility.Collapsed;
                    }

                    // The revenue type line follows the same rule as the other lookups: a
                    // reference with an Id above zero, shown as Id and Descricao.
                    if (lancamentoSelecionado.Receita.TipoReceita != null && lancamentoSelecionado.Receita.TipoReceita.Id > 0)
                    {
                        textBlockTituloTipoReceita.Visibility = Visibility.Visible;
                        textBlockTipoReceita.Visibility = Visibility.Visible;
                        textBlockTipoReceita.Text = string.Format("{0} - {1}", lancamentoSelecionado.Receita.TipoReceita.Id, lancamentoSelecionado.Receita.TipoReceita.Descricao);
                    }
                    else
                    {
                        textBlockTituloTipoReceita.Visibility = Visibility.Collapsed;
                        textBlockTipoReceita.Visibility = Visibility.Collapsed;
                    }

                    if (!lancamentoSelecionado.Receita.Observacao.IsNullOrEmpty())
                    {
                        // As for Despesa, the shared observation block is titled "Descrição:".
                        textBlockTituloObservacao.Text = "Descrição:";
                        textBlockTituloObservacao.Visibility = Visibility.Visible;
                        textBlockObservacao.Visibility = Visibility.Visible;
                        textBlockObservacao.Text = lancamentoSelecionado.Receita.Observacao;
                    }
                    else
                    {
                        textBlockTituloObservacao.Visibility = Visibility.Collapsed;
                        textBlockObservacao.Visibility = Visibility.Collapsed;
                    }

                    textBlockTituloTipoRetirada.Visibility = Visibility.Collapsed;
                    textBlockTipoRetirada.Visibility = Visibility.Collapsed;

                    textBlockTituloTipoDespesa.Visibility = Visibility.Collapsed;
                    textBlockTipoDespesa.Visibility = Visibility.Collapsed;

                    stackPanelDadosVenda.Visibility = Visibility.Collapsed;
                    stackPanelDadosMovimentoCaixa.Visibility = Visibility.Visible;
                    stackPanelDadosAfericao.Visibility = Visibility.Collapsed;
                    stackPanelGridItensLancamento.Visibility = Visibility.Collapsed;

                    // The payment columns are adjusted before the grid is bound to the revenue
                    // payments. The quittance and exchange paths call the same helper after
                    // binding instead.
                    acertarColunasGridPagamentos(lancamentoSelecionado);

                    stackPanelGridPagamentosLancamento.Visibility = Visibility.Visible;
                    // Revenue is the only cash movement that also shows a payments grid.
                    dataGridPagamentosLancamento.ItemsSource = lancamentoSelecionado.Receita.Pagamentos;

                    textBlockNenhumLancamentoSelecionado.Visibility = Visibility.Collapsed;
                    gridDetalhesLancamento.Visibility = Visibility.Visible;
                }
                else if (lancamentoSelecionado.Haver != null)//DADOS DO MOVIMENTO DE HAVER
                {
                    // Credit entries (Haver) always enable the options button and use their own
                    // panel instead of the cash-movement one.
                    buttonOpcoes.IsEnabled = true;
                    stackPanelDadosHaver.Visibility = Visibility.Visible;
                    // The client is shown by Codigo and Nome with no Id check, unlike the
                    // conditional client lines in the other branches.
                    textBlockNomeClienteHaver.Text = string.Format("{0} - {1}", lancamentoSelecionado.Haver.Cliente.Codigo, lancamentoSelecionado.Haver.Cliente.Nome);

                    if (lancamentoSelecionado.Haver.Conveniado != null && lancamentoSelecionado.Haver.Conveniado.Id > 0)
                    {
                        textBlockTituloConveniadoHaver.Visibility = Visibility.Visible;
                        textBlockNomeConveniadoHaver.Visibility = Visibility.Visible;
                        textBlockNomeConveniadoHaver.Text = string.Format("{0} - {1}", lancamentoSelecionado.Haver.Conveniado.Codigo, lancamentoSelecionado.Haver.Conveniado.Nome);
                    }
                    else
                    {
                        textBlockTituloConveniadoHaver.Visibility = Visibility.Collapsed;
                        textBlockNomeConveniadoHaver.Visibility = Visibility.Collapsed;
                    }

                    // The Haver type shows the document kind and hides the advance fields. Any
                    // other Tipo is treated as an advance, which gives the client column a width
                    // of 86 and shows the plate, driver and authorized-by lines.
                    if (lancamentoSelecionado.Haver.Tipo == TiposHaverAdiantamento.Haver)
                    {
                        // new GridLength() is the default value, which is Auto, so the client
                        // column sizes to its content when the advance grid is hidden.
                        columDefinitionCliente.Width = new GridLength();
                        // TiposDocumentoHaver.Dinheiro shows "Dinheiro", and every other document
                        // type shows "Cheque(s)".
                        textBlockTipoHaver.Text = lancamentoSelecionado.Haver.TipoDocumento == TiposDocumentoHaver.Dinheiro ? "Dinheiro" : "Cheque(s)";
                        textBlockTituloTipoHaver.Visibility = Visibility.Visible;
                        textBlockTipoHaver.Visibility = Visibility.Visible;

                        gridCamposAdiantamento.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        // In advance mode the client column is fixed at 86 device-independent
                        // pixels instead of sizing to its content.
                        columDefinitionCliente.Width = new GridLength(86);
                        textBlockTituloTipoHaver.Visibility = Visibility.Collapsed;
                        textBlockTipoHaver.Visibility = Visibility.Collapsed;

                        gridCamposAdiantamento.Visibility = Visibility.Visible;

                        // Each advance field is shown only when its text is not null or empty, and
                        // hidden otherwise.
                        if (!lancamentoSelecionado.Haver.Placa.IsNullOrEmpty())
                        {
                            textBlockTituloPlacaAdiantamento.Visibility = Visibility.Visible;
                            textBlockPlacaAdiantamento.Visibility = Visibility.Visible;
                            textBlockPlacaAdiantamento.Text = lancamentoSelecionado.Haver.Placa;
                        }
                        else
                        {
                            textBlockPlacaAdiantamento.Visibility = Visibility.Collapsed;
                            textBlockTituloPlacaAdiantamento.Visibility = Visibility.Collapsed;
                        }

                        // The driver here is the advance's own Motorista, shown in its own blocks,
                        // separate from the sale's driver line.
                        if (!lancamentoSelecionado.Haver.Motorista.IsNullOrEmpty())
                        {
                            textBlockTituloMotoristaAdiantamento.Visibility = Visibility.Visible;
                            textBlockMotoristaAdiantamento.Visibility = Visibility.Visible;
                            textBlockMotoristaAdiantamento.Text = lancamentoSelecionado.Haver.Motorista;
                        }
                        else
                        {
                            textBlockMotoristaAdiantamento.Visibility = Visibility.Collapsed;
                            textBlockTituloMotoristaAdiantamento.Visibility = Visibility.Collapsed;
                        }

                        if (!lancamentoSelecionado.Haver.AutorizadoPor.IsNullOrEmpty())
                        {
                            textBlockTituloAutorizadoPorAdiantamento.Visibility = Visibility.Visible;
                            textBlockAutorizadoPorAdiantamento.Visibility = Visibility.Visible;
                            textBlockAutorizadoPorAdiantamento.Text = lancamentoSelecionado.Haver.AutorizadoPor;
                        }
                        else
                        {
                            textBlockTituloAutorizadoPorAdiantamento.Visibility = Visibility.Collapsed;
                            textBlockAutorizadoPorAdiantamento.Visibility = Visibility.Collapsed;
                        }
                    }

                    // Haver leaves the cash-movement, item and payment panels alone, so they stay
                    // collapsed from the reset.
                    gridDetalhesLancamento.Visibility = Visibility.Visible;
                }
                else
                {
                    // Quitacao and TrocaFormasPgto are tested one after the other rather than with
                    // else-if. An entry holding both shows both panels, and the exchange payments
                    // then replace the quittance payments as the grid's source.
                    if (lancamentoSelecionado.Quitacao != null)
                    {
                        gridDetalhesLancamento.Visibility = Visibility.Visible;
                        // A registered client shows Codigo and Nome. Without one, the document
                        // number is shown instead.
                        if (lancamentoSelecionado.Quitacao.Cliente != null && lancamentoSelecionado.Quitacao.Cliente.Id > 0)
                        {
                            textBlockTituloClienteQuitacao.Text = "Cliente:";
                            textBlockNomeClienteQuitacao.Text = string.Format("{0} - {1}", lancamentoSelecionado.Quitacao.Cliente.Codigo, lancamentoSelecionado.Quitacao.Cliente.Nome);
                        }
                        else
                        {
                            // The title is "CNPJ:" when CNPJValido() accepts the number and "CPF:"
                            // for any other value.
                            textBlockTituloClienteQuitacao.Text = lancamentoSelecionado.Quitacao.NumeroCPFCNPJ.CNPJValido() ? "CNPJ:" : "CPF:";
                            textBlockNomeClienteQuitacao.Text = lancamentoSelecionado.Quitacao.NumeroCPFCNPJ;
                        }

                        // No else is needed because the reset already hid both quittance
                        // observation blocks.
                        if (!lancamentoSelecionado.Quitacao.Observacao.IsNullOrTrimEmpty())
                        {
                            textBlockTituloObservacaoQuitacao.Visibility = Visibility.Visible;
                            textBlockObservacaoQuitacao.Visibility = Visibility.Visible;
                            textBlockObservacaoQuitacao.Text = lancamentoSelecionado.Quitacao.Observacao;
                        }

                        // The receipt number is always written, with no check for a missing
                        // receipt.
                        textBlockNumeroReciboQuitacao.Text = lancamentoSelecionado.Quitacao.IdRecibo.ToString();
                        // The quittance payments are bound as stored. Unlike revenue and exchange,
                        // no query fills an empty list here.
                        dataGridPagamentosLancamento.ItemsSource = lancamentoSelecionado.Quitacao.Pagamentos;
                        stackPanelGridPagamentosLancamento.Visibility = Visibility.Visible;

                        stackPanelDadosQuitacao.Visibility = Visibility.Visible;

                        acertarColunasGridPagamentos(lancamentoSelecionado);
                    }

                    if (lancamentoSelecionado.TrocaFormasPgto != null)
                    {
                        // An empty list triggers one query for TiposOperacaoCaixa.TrocaFormasPgto
                        // by Id. No status message is shown around this query.
                        if (lancamentoSelecionado.TrocaFormasPgto.Pagamentos.IsNullOrEmpty())
                        {
                            lancamentoSelecionado.TrocaFormasPgto.Pagamentos = Business.Pagamento.RecuperarPagamentosOperacaoSelectDireto(TiposOperacaoCaixa.TrocaFormasPgto, lancamentoSelecionado.TrocaFormasPgto.Id);
                        }

                        // The details grid is made visible at the start of this block rather than
                        // at the end, as in the quittance block above.
                        gridDetalhesLancamento.Visibility = Visibility.Visible;
                        if (lancamentoSelecionado.TrocaFormasPgto.Cliente != null && lancamentoSelecionado.TrocaFormasPgto.Cliente.Id > 0)
                        {
                            textBlockNomeClienteTroca.Text = string.Format("{0} - {1}", lancamentoSelecionado.TrocaFormasPgto.Cliente.Codigo, lancamentoSelecionado.TrocaFormasPgto.Cliente.Nome);
                            textBlockTituloClienteTroca.Visibility = Visibility.Visible;
                            textBlockNomeClienteTroca.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            textBlockTituloClienteTroca.Visibility = Visibility.Collapsed;
                            textBlockNomeClienteTroca.Visibility = Visibility.Collapsed;
                        }

                        // The exchange has its own conveniado blocks. They are hidden, but not
                        // cleared, when the conveniado is missing.
                        if (lancamentoSelecionado.TrocaFormasPgto.Conveniado != null && lancamentoSelecionado.TrocaFormasPgto.Conveniado.Id > 0)
                        {
                            textBlockNomeConveniadoTroca.Text = string.Format("{0} - {1}", lancamentoSelecionado.TrocaFormasPgto.Conveniado.Codigo, lancamentoSelecionado.TrocaFormasPgto.Conveniado.Nome);
                            textBlockTituloConveniadoTroca.Visibility = Visibility.Visible;
                            textBlockNomeConveniadoTroca.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            textBlockTituloConveniadoTroca.Visibility = Visibility.Collapsed;
                            textBlockNomeConveniadoTroca.Visibility = Visibility.Collapsed;
                        }

                        //Veiculo
                        if (lancamentoSelecionado.TrocaFormasPgto.Veiculo != null && !lancamentoSelecionado.TrocaFormasPgto.Veiculo.Placa.IsNullOrTrimEmpty())
                        {
                            // The exchange has its own vehicle blocks and shows them without the
                            // PreVendaHabilitarInformacoesVeiculo profile check that sales and
                            // pre-orders use.
                            textBlockVeiculoTroca.Text = lancamentoSelecionado.TrocaFormasPgto.Veiculo.Placa + (lancamentoSelecionado.TrocaFormasPgto.Veiculo.Marca.IsNullOrTrimEmpty() ? String.Empty : " - " + lancamentoSelecionado.TrocaFormasPgto.Veiculo.Marca);
                            textBlockTituloVeiculoTroca.Visibility = Visibility.Visible;
                            textBlockVeiculoTroca.Visibility = Visibility.Visible;
                        }
                        else if (!lancamentoSelecionado.TrocaFormasPgto.PlacaVeiculo.IsNullOrTrimEmpty())
                        {
                            // As in the sale branch, the loose PlacaVeiculo string is the fallback
                            // when no Veiculo has a plate.
                            textBlockVeiculoTroca.Text = lancamentoSelecionado.TrocaFormasPgto.PlacaVeiculo;
                            textBlockTituloVeiculoTroca.Visibility = Visibility.Visible;
                            textBlockVeiculoTroca.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            textBlockTituloVeiculoTroca.Visibility = Visibility.Collapsed;
                            textBlockVeiculoTroca.Visibility = Visibility.Collapsed;
                        }

                        //Motorista
                        if (!lancamentoSelecionado.TrocaFormasPgto.Motorista.IsNullOrTrimEmpty())
                        {
                            textBlockTituloMotoristaTroca.Visibility = Visibility.Visible;
                            textBlockMotoristaTroca.Visibility = Visibility.Visible;
                            textBlockMotoristaTroca.Text = lancamentoSelecionado.TrocaFormasPgto.Motorista;
                        }
                        else
                        {
                            textBlockTituloMotoristaTroca.Visibility = Visibility.Collapsed;
                            textBlockMotoristaTroca.Visibility = Visibility.Collapsed;
                        }

                        //Kilometragem
                        if (lancamentoSelecionado.TrocaFormasPgto.Kilometragem > 0)
                        {
                            // A reading of zero or less hides the KM line, as in the sale branch,
                            // and the same applies to the hour meter below.
                            textBlockTituloKMTroca.Visibility = Visibility.Visible;
                            textBlockKMTroca.Visibility = Visibility.Visible;
                            textBlockKMTroca.Text = lancamentoSelecionado.TrocaFormasPgto.Kilometragem.ToString();
                        }
                        else
                        {
                            textBlockTituloKMTroca.Visibility = Visibility.Collapsed;
                            textBlockKMTroca.Visibility = Visibility.Collapsed;
                        }

                        //Horímetro
                        if (lancamentoSelecionado.TrocaFormasPgto.Horimetro > 0)
                        {
                            textBlockTituloHorimetroTroca.Visibility = Visibility.Visible;
                            textBlockHorimetroTroca.Visibility = Visibility.Visible;
                            textBlockHorimetroTroca.Text = lancamentoSelecionado.TrocaFormasPgto.Horimetro.ToString();
                        }
                        else
                        {
                            textBlockTituloHorimetroTroca.Visibility = Visibility.Collapsed;
                            textBlockHorimetroTroca.Visibility = Visibility.Collapsed;
                        }

                        // The grid is bound and its panel shown before
                        // acertarColunasGridPagamentos runs, the reverse of the order in the
                        // revenue branch.
                        dataGridPagamentosLancamento.ItemsSource = lancamentoSelecionado.TrocaFormasPgto.Pagamentos;
                        stackPanelGridPagamentosLancamento.Visibility = Visibility.Visible;

                        stackPanelDadosTrocaFormasPgto.Visibility = Visibility.Visible;

                        acertarColunasGridPagamentos(lancamentoSelecionado);
                    }
                }
            }
        }
    }
}
