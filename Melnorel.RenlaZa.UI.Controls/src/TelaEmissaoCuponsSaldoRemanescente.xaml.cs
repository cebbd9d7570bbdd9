/*
 * Shows the progress of issuing remaining-balance coupons, in either a fuel mode or a
 * shelf-product mode. PrepararTela picks the mode and switches the grid's columns, instruction
 * text and price mask to match. AtualizarTela then writes the status line and refills one shared
 * BindingList bound to the grid, dropping groups by a mode-dependent balance threshold. Escape and
 * the cancel button both raise EventoCancelar, and AtualizarTelaInformacaoCancelamentoSolicitado
 * shows the interrupting message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Caixa = Melnorel.RenlaZa.Data.Caixa;

namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Interaction logic for TelaEmissaoCuponsSaldoRemanescente.xaml
	/// </summary>
	public partial class TelaEmissaoCuponsSaldoRemanescente : UserControl
	{
		public delegate void DelegateEventoCancelar();
		public event DelegateEventoCancelar EventoCancelar;

		/// <summary>
		/// Created on the first AtualizarTela and reused afterwards, so the grid stays bound to the
		/// same instance across updates.
		/// </summary>
		private BindingList<GrupoItensSaldoRemanescente> listaGruposItensSaldoRemanescente;

		/// <summary>
		/// Defaults to fuels, so if AtualizarTela runs before PrepararTela it filters with the fuel
		/// threshold.
		/// </summary>
		private ModosOperacaoTelaEmissaoCuponsSaldoRemanescente modoOperacaoTela = ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CuponsCombustiveis;


		#region Construtor e Inicializador

		public TelaEmissaoCuponsSaldoRemanescente()
		{
			InitializeComponent();
		}

		#endregion
		//-----------------------------------------------------------------------------------------------------------

		#region Eventos

		private void buttonCancelar_Click(object sender, RoutedEventArgs e)
		{
			EventoCancelar();
		}

		#endregion
		//-----------------------------------------------------------------------------------------------------------

		#region Publicas

		public void PrepararTela(ModosOperacaoTelaEmissaoCuponsSaldoRemanescente _modoOperacaoTela)
		{
			// Any mode other than CuponsCombustiveis falls into the shelf-product branch.
			if (_modoOperacaoTela == ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CuponsCombustiveis)
			{
				modoOperacaoTela = ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CuponsCombustiveis;
				colQtdCuponsRestante.Visible = true;
				colBico.Visible = true;
				colCombustivel.Visible = true;
				colCodProduto.Visible = false;
				colDescricaoProduto.Visible = false;
				colQtdItensRestante.Visible = false;
				textBlockInstrucao.Text = "Acompanhe a emissão do(s) cupom(ns) de saldo remanescente de combustíveis:";
				// Fuel unit prices show three decimals, for example 5.479; the shelf branch below
				// uses two.
				textEditSettingsPrecoUnitario.Mask = "##0.000;";
			}

			else
			{
				modoOperacaoTela = ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CuponsProdutosPrateleira;
				colQtdCuponsRestante.Visible = false;
				colBico.Visible = false;
				colCombustivel.Visible = false;
				colCodProduto.Visible = true;
				colDescricaoProduto.Visible = true;
				colQtdItensRestante.Visible = true;
				textBlockInstrucao.Text = "Acompanhe a emissão do(s) cupom(ns) de saldo remanescente de produtos da cobertura/prateleira:";
				textEditSettingsPrecoUnitario.Mask = "##0.00;";
				tableViewItemsSaldo.AutoWidth = true;
			}
		}


		public void AtualizarTela(List<GrupoItensSaldoRemanescente> _listaGruposItensSaldoRemanescente, Int32 qtdTotalCupomAEmitir, Int32 cuponsEmitidos, Caixa caixa)
		{
			// STATUS
			if (cuponsEmitidos < qtdTotalCupomAEmitir)
			{
				// With 3 coupons to issue, none issued yet, and a PDV equal to this terminal, this
				// gives "Emitindo cupons (1/3)...". With a total of 1 the word is "cupom", and a
				// different PDV number 5 adds " do PDV 5".
				textBlockStatusEmissaoCupons.Text =
					String.Format("Emitindo cupo{0}{1} ({2}/{3})...",
						(qtdTotalCupomAEmitir > 1 ? "ns" : "m"),
						(caixa.NumeroPDV != Sistema.NumeroTerminal) ? " do PDV " + caixa.NumeroPDV : String.Empty,
						cuponsEmitidos + 1,
						qtdTotalCupomAEmitir);
			}
			else
				textBlockStatusEmissaoCupons.Text = "Emissão de cupons concluída";

			if (listaGruposItensSaldoRemanescente == null)
			{
				listaGruposItensSaldoRemanescente = new BindingList<GrupoItensSaldoRemanescente>();
			}

			// Clearing instead of replacing keeps the list the grid is already bound to, and
			// removes groups left over from the previous call.
			listaGruposItensSaldoRemanescente.Clear();
			foreach (var itemGrupo in _listaGruposItensSaldoRemanescente)
			{
				// Se o Grupo que está sendo adicionado for de combustíveis, mas tiver saldo
				// remanescente menor ou igual a 20 centavos, não adiciona na lista da tela
				if (modoOperacaoTela == ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CuponsCombustiveis && itemGrupo.ValorRestante <= 0.2)
					continue;

				// Se o Grupo que está sendo adicionado for de produtos da prateleira, mas tiver 
				// saldo remanescente menor ou igual a 0.0R$, não adiciona na lista da tela
				if (modoOperacaoTela == ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CuponsProdutosPrateleira && itemGrupo.ValorRestante <= 0.0)
					continue;

				// Adicionando na Lista
				listaGruposItensSaldoRemanescente.Add(itemGrupo);
			}

			gridItensSaldoRemanescente.ItemsSource = listaGruposItensSaldoRemanescente;
			// RefreshData makes the grid redraw the refilled rows even when ItemsSource is the
			// same list as before.
			gridItensSaldoRemanescente.RefreshData();

			UIFunctions.ForcarAtualizacaoTela(textBlockStatusEmissaoCupons);
		}
		public void TratarTeclaPressionada(KeyEventArgs e)
		{
			// Cancelar : ESC
			if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				// Marking the key as handled keeps the Escape press from reaching other handlers.
				// The null event arguments are never read by the click handler.
				e.Handled = true;
				this.buttonCancelar_Click(this, null);
			}
		}

		public void AtualizarTelaInformacaoCancelamentoSolicitado()
		{
			// Shown while emission is being stopped; a later AtualizarTela call overwrites this
			// text.
			textBlockStatusEmissaoCupons.Text = "Interrompendo emissão dos cupons...";

			UIFunctions.ForcarAtualizacaoTela(textBlockStatusEmissaoCupons);
		}

		#endregion
	}
}
