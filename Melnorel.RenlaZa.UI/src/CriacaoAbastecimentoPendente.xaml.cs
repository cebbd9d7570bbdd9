/*
 * Records a pending fuel dispensing entered by hand. The cashier picks a nozzle through the search
 * field, and the nozzle's fuel or product supplies the unit price. Typing either a quantity or an
 * amount makes the other one be computed from that price. The window keeps the selected nozzle,
 * unit price, quantity and amount in fields, which the text-box handlers and the selection handler
 * write. The OK handler validates the text boxes, asks for confirmation and saves a new pending
 * record built from the fields, then clears the screen so another entry can follow; only Cancel
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public partial class CriacaoAbastecimentoPendente : BaseWindow
    {
        /// <summary>
        /// Set only by the selection handler and cleared by limparDadosAbastecimento; every
        /// calculation and the save require it to be non-null.
        /// </summary>
        private Bico bicoSelecionado;
        /// <summary>
        /// Unit price of the selected nozzle; it is zero after clearing, and a selection that
        /// leaves it at zero or below is rejected.
        /// </summary>
        private Double precoUnitario;
        /// <summary>
        /// Quantity and amount are kept in step: whichever one the cashier typed is parsed and the
        /// other is derived from precoUnitario. These fields, not the text boxes, are what gets
        /// saved.
        /// </summary>
        private Double quantidade;
        private Double valor;

        public CriacaoAbastecimentoPendente()
        {
            // Starts with no nozzle, so the calculation handlers do nothing until one is chosen.
            this.bicoSelecionado = null;
            InitializeComponent();

            //Eventos da BotoesOkCancelar
            this.telaCriacaoAbastecimentoPendente.BarraBotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOKCancelar_eventoCancelarClick);
            this.telaCriacaoAbastecimentoPendente.BarraBotoesOKCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOKCancelar_eventoOKClick);

            //Eventos do campo de pesquisa de Bico
            this.telaCriacaoAbastecimentoPendente.CampoPesquisaBico.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaBico_eventoPesquisaAcionada);
            this.telaCriacaoAbastecimentoPendente.CampoPesquisaBico.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaBico_eventoObjetoSelecionado);
            // The search field looks up a typed code with this method and shows the Id and
            // DescricaoCombustivel properties of the result as code and description.
            this.telaCriacaoAbastecimentoPendente.CampoPesquisaBico.MetodoPesquisa = Business.Bico.RecuperarPorId;
            this.telaCriacaoAbastecimentoPendente.CampoPesquisaBico.NomePropriedadeCodigo = "Id";
            this.telaCriacaoAbastecimentoPendente.CampoPesquisaBico.NomePropriedadeDescricao = "DescricaoCombustivel";
            this.telaCriacaoAbastecimentoPendente.CampoPesquisaBico.MensagemObjetoNaoEncontrado = "Bico não encontrado.";

            //Eventos dos Campos de Abastecimento
            this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.LostFocus += new RoutedEventHandler(InfoTextBoxQuantidade_LostFocus);
            this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.LostFocus += new RoutedEventHandler(InfoTextBoxValor_LostFocus);
            this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.PreviewKeyDown += new KeyEventHandler(InfoTextBoxQuantidade_PreviewKeyDown);
            this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.PreviewKeyDown += new KeyEventHandler(InfoTextBoxValor_PreviewKeyDown);
        }

        #region Eventos da Tela

        private void InfoTextBoxValor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only plain Return or Tab trigger the calculation; Shift+Tab and every other key pass
            // through untouched.
            if ((e.Key == Key.Return || e.Key == Key.Tab) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Does nothing until a nozzle is selected, or while the amount box is blank.
                if (this.bicoSelecionado != null && !this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.Text.IsNullOrTrimEmpty())
                {
                    this.calcularQuantidade();
                }
            }
        }

        private void InfoTextBoxValor_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.bicoSelecionado != null && !this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.Text.IsNullOrTrimEmpty())
            {
                this.calcularQuantidade();
            }
        }

        private void calcularQuantidade()
        {
            this.valor = Convert.ToDouble(this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.Text);
            this.quantidade = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(this.valor, this.precoUnitario);
            this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.Text = this.quantidade.ToString("0.000");
            // When this runs from the key handler, moving focus to OK makes the amount box lose
            // focus. InfoTextBoxValor_LostFocus then repeats the calculation on the same text and
            // gets the same result.
            this.telaCriacaoAbastecimentoPendente.BarraBotoesOKCancelar.ButtonOKSetFocus();
        }

        private void InfoTextBoxQuantidade_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return || e.Key == Key.Tab) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // A blank quantity jumps to the amount box, so the cashier can enter a money
                // amount instead of a quantity.
                if (this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.Text.IsNullOrTrimEmpty())
                    FocusHelper.Focus(this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor);
                else if (this.bicoSelecionado != null && !this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.Text.IsNullOrTrimEmpty())
                {
                    this.calcularValorTotal();
                }
            }
        }

        private void InfoTextBoxQuantidade_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.bicoSelecionado != null && !this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.Text.IsNullOrTrimEmpty())
            {
                this.calcularValorTotal();
            }
        }

        /// <summary>
        /// Quantity-to-amount path: parses the quantity and asks Business.Venda for the item total
        /// at the unit price. It also passes whether the system setting calls for rounding the
        /// total of fuel items. The amount is then shown without fixed formatting, and focus moves
        /// to OK.
        /// </summary>
        private void calcularValorTotal()
        {
            this.quantidade = Convert.ToDouble(this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.Text);
            this.valor = Business.Venda.CalcularValorTotalItem(this.quantidade, this.precoUnitario, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ItemCombustivel));
            this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.Text = this.valor.ToString();
            this.telaCriacaoAbastecimentoPendente.BarraBotoesOKCancelar.ButtonOKSetFocus();
        }

        #region Eventos do Campo de Pesquisa de Bico

        /// <summary>
        /// Called by the search field with the chosen nozzle, or with null when the selection is
        /// cleared.
        /// </summary>
        private void CampoPesquisaBico_eventoObjetoSelecionado(object objetoSelecionado)
        {
            // Clearing the selection empties price, quantity and amount and restores the default
            // unit label.
            if (objetoSelecionado == null)
            {
                this.bicoSelecionado = null;
                this.telaCriacaoAbastecimentoPendente.InfoTextBoxPreco.Clear();
                this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.Clear();
                this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.Clear();
                this.telaCriacaoAbastecimentoPendente.TextBlockUnidadeMedida.Text = "LT =";
            }
            else
            {
                this.bicoSelecionado = (Bico)objetoSelecionado;

                Data.PrecoCombustivel precoVigente = null;
                string nomeCombustivelProduto = string.Empty;

                // A nozzle's tank holds either a fuel or a product, and fuel is checked first. For
                // fuel, the unit comes from the fuel type and the price is the fuel's current
                // price as applied by the nozzle.
                if(this.bicoSelecionado.Tanque.Combustivel != null)
                {
                    this.telaCriacaoAbastecimentoPendente.TextBlockUnidadeMedida.Text = this.bicoSelecionado.Tanque.Combustivel.Tipo.SiglaUnidadeMedida + " =";
                    precoVigente = Business.Combustivel.RecuperarPrecoVigente(this.bicoSelecionado.Tanque.Combustivel);
                    this.precoUnitario = this.bicoSelecionado.ObterPrecoUnitario(precoVigente);
                    nomeCombustivelProduto = "combustível";
                }
                else if(this.bicoSelecionado.Tanque.Produto != null)
                {
                    this.telaCriacaoAbastecimentoPendente.TextBlockUnidadeMedida.Text = this.bicoSelecionado.Tanque.Produto.SiglaUnidadeMedida + " =";
                    // A missing cash-sale price becomes 0 here, which the check below rejects.
                    this.precoUnitario = this.bicoSelecionado.Tanque.Produto.PrecoVendaVista.GetValueOrDefault();
                    nomeCombustivelProduto = "produto";
                }

                // Example: a product whose PrecoVendaVista is null gives precoUnitario 0. The
                // alert then names "produto" and the whole screen is cleared, nozzle selection
                // included.
                if (this.precoUnitario <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Nenhum preço cadastrado para esse {0}.", nomeCombustivelProduto), TiposMensagem.Alerta);
                    this.limparDadosAbastecimento();
                }
                else
                {
                    // Valid price: show it, discard any quantity or amount typed for a previous
                    // nozzle, and start entry at the quantity box.
                    this.telaCriacaoAbastecimentoPendente.InfoTextBoxPreco.Text = this.precoUnitario.ToString();
                    this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.Text = string.Empty;
                    this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.Text = string.Empty;
                    FocusHelper.Focus(this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade);
                }
            }
        }

        /// <summary>
        /// Runs when the cashier asks for the list instead of typing a code. It shows every nozzle
        /// whose BicoFora flag is false in a two-column picker. A picked nozzle is handed back
        /// through the event args; cancelling the picker leaves ObjetoSelecionado untouched.
        /// </summary>
        private void CampoPesquisaBico_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando bicos");

            List<Bico> listaBicos = Business.Bico.RecuperarTodos(true).Where(b => !b.BicoFora).ToList();

            List<ColunaResultadoPesquisa> cabecalhoPesquisa = new List<ColunaResultadoPesquisa>();
            cabecalhoPesquisa.Clear();
            cabecalhoPesquisa.Add(new ColunaResultadoPesquisa("BicoFormatado", "Bico", 50));
            cabecalhoPesquisa.Add(new ColunaResultadoPesquisa("DescricaoCombustivel", "Combustível", 250));

            Pesquisa pesquisa = new Pesquisa("Bicos", cabecalhoPesquisa, listaBicos);
            if (pesquisa.Executar(string.Empty))
            {
                pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
            }
        }

        #endregion

        #region EventoBotoesOKCancelar

        private void BarraBotoesOKCancelar_eventoOKClick()
        {
            // Stops with a message at the first invalid field, so nothing is saved.
            if (!this.validarCamposTela())
                return;

            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Confirma a inclusão do abastecimento ?", TiposMensagem.Pergunta))
            {
                AbastecimentoPendente abastecimentoPendente = new AbastecimentoPendente();
                // The Id is drawn from the named sequence only after the cashier confirms;
                // declining draws none.
                abastecimentoPendente.Id = Business.DAO.ObterProximoIdTabela(Business.Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1);
                abastecimentoPendente.Bico = this.bicoSelecionado;

                // Mirrors the selection handler: the record carries the fuel when the tank has
                // one, otherwise the product.
                if(this.bicoSelecionado.Tanque.Combustivel != null)
                {
                    abastecimentoPendente.Combustivel = this.bicoSelecionado.Tanque.Combustivel;
                }
                else if (this.bicoSelecionado.Tanque.Produto != null)
                {
                    abastecimentoPendente.Produto = this.bicoSelecionado.Tanque.Produto;
                }

                // A manual entry gets fixed values: both timestamps are the current local time,
                // PDV number 0 and situation ADESCARREGAR.
                abastecimentoPendente.DataHora = DateTime.Now;
                abastecimentoPendente.DataHoraAutomacao = DateTime.Now;
                abastecimentoPendente.NumeroPDV = 0;
                abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.ADESCARREGAR;
                // Totals are read from the text boxes, the same values that were validated.
                abastecimentoPendente.ValorTotal = this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.Text.ToDouble();
                abastecimentoPendente.Quantidade = this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.Text.ToDouble();
                abastecimentoPendente.PrecoUnitario = this.precoUnitario;

                Business.DAO.Salvar(abastecimentoPendente);

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Abastecimento incluso com sucesso !");

                // Clearing after the save keeps the window open for the next entry.
                this.limparDadosAbastecimento();
            }
        }

        private bool validarCamposTela()
        {
            if(this.bicoSelecionado == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione um bico");
                return false;
            }
            else if(this.telaCriacaoAbastecimentoPendente.InfoTextBoxPreco.Text.ToDouble() <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O preço deve ser maior que zero");
                return false;
            }
            else if(this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.Text.ToDouble() <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A quantidade deve ser maior que zero");
                return false;
            }
            else if(this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.Text.ToDouble() <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor deve ser maior que zero");
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Resets screen and fields together, so no value from the previous nozzle survives. The
        /// search field gets both LimparSelecao and a null ObjetoSelecionado before focus returns
        /// to it.
        /// </summary>
        private void limparDadosAbastecimento()
        {
            this.telaCriacaoAbastecimentoPendente.InfoTextBoxPreco.Text = string.Empty;
            this.telaCriacaoAbastecimentoPendente.InfoTextBoxQuantidade.Text = string.Empty;
            this.telaCriacaoAbastecimentoPendente.InfoTextBoxValor.Text = string.Empty;
            this.telaCriacaoAbastecimentoPendente.CampoPesquisaBico.LimparSelecao();
            this.telaCriacaoAbastecimentoPendente.CampoPesquisaBico.ObjetoSelecionado = null;
            this.bicoSelecionado = null;
            this.quantidade = 0;
            this.precoUnitario = 0;
            this.valor = 0;
            this.telaCriacaoAbastecimentoPendente.CampoPesquisaBico.SetFocus();
        }

        private void BarraBotoesOKCancelar_eventoCancelarClick()
        {
            // Setting DialogResult closes the window, which must have been opened with ShowDialog.
            this.DialogResult = false;
        }
        #endregion
        
        #endregion

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.telaCriacaoAbastecimentoPendente.CampoPesquisaBico.SetFocus();
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key pressed anywhere in the window is first offered to the OK/Cancel bar's
            // shortcut handling.
            this.telaCriacaoAbastecimentoPendente.BarraBotoesOKCancelar.TratarTeclaAtalho(e);
        }
    }
}
