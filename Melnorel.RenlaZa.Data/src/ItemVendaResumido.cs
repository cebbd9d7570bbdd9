/*
 * Builds a read-only line of a sale for display from an ItemVenda. The constructor copies quantity
 * and price and resolves code, description and unit once, while the remaining properties read the
 * wrapped item each time for WPF bindings. Numero, ValorTotalLiquido,
 * ValorDescontoAcrescimoComSinal and the combo fields are left for the caller to set.
 */
using System;
using System.Windows;
using NHibernate.Criterion;
using NHibernate.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	public class ItemVendaResumido
	{
		public ItemVendaResumido(ItemVenda item)
		{
			this.ItemVenda = item;

			this.Quantidade = this.ItemVenda.Quantidade;
			this.PrecoUnitario = this.ItemVenda.PrecoUnitario;

			// Checks product, then service, and otherwise falls to fuel. An item with neither a
			// product nor a service must therefore carry a Combustivel, or the else branch
			// dereferences null.
			if (item.Produto != null)
			{
				this.Codigo = CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, this.ItemVenda.Produto);
				this.Descricao = this.ItemVenda.Produto.Descricao;
				this.SiglaUnidadeMedida = this.ItemVenda.Produto.SiglaUnidadeMedida;
			}
			else if (item.Servico != null)
			{
				this.Codigo = CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, this.ItemVenda.Servico);
				this.Descricao = this.ItemVenda.Servico.Descricao;
				// Services always show "UN" here rather than a unit read from the service.
				this.SiglaUnidadeMedida = "UN";
			}
			else
			{
				this.Codigo = CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.AbastecimentoManual, this.ItemVenda.Combustivel);
				this.Descricao = item.Combustivel.Descricao;

				if (this.ItemVenda.Combustivel.Tipo != null)
					this.SiglaUnidadeMedida = this.ItemVenda.Combustivel.Tipo.SiglaUnidadeMedida;
				else
					this.SiglaUnidadeMedida = "LT";

				// For fuel with a positive total, the copied quantity is replaced by one derived
				// from total and unit price through the truncation helper. A zero total keeps the
				// item's own quantity.
				if (this.ItemVenda.ValorTotal > 0)
					this.Quantidade = CacheDados.CalcularQuantidadeUsandoTruncamentoValores(this.ItemVenda.ValorTotal, this.PrecoUnitario);
			}
		}

		#region Propriedades

		public ItemVenda ItemVenda { get; set; }

		public int Numero { get; set; }

		public string Codigo { get; private set; }

		public string Descricao { get; private set; }
		
		public string SiglaUnidadeMedida { get; private set; }

		public double Quantidade { get; private set; }

		public double PrecoUnitario { get; private set; }

		public double ValorTotalLiquido { get; set; }

		public double? ValorDescontoAcrescimoComSinal { get; set; }
		
		/// <summary>
		/// Recomputes quantity times price, with rounding decided by the entity type and the
		/// additive flag. It then passes that result with the stored ValorTotal and 0.01 to
		/// ValidarValorCalculado, which gives the value returned.
		/// </summary>
		public double ValorTotalBruto { get { return CacheDados.ValidarValorCalculado(this.ItemVenda.ValorTotal, CacheDados.CalcularValorTotalItem(this.Quantidade, this.PrecoUnitario, CacheDados.VerificarNecessidadeArredondarValorTotalItem(this.ItemVenda.TipoEntidade, this.ItemVenda.AditivoReagente)), 0.01); } }

		public int IdComboMix { get; set; }

		public Guid CtrlComboMix { get; set; }

		public Visibility VisibilidadeLinhaTelaDescontoAcrescimo
		{
			// The discount/surcharge line appears only when the item's amount is non-zero. Any
			// type other than Desconto is labelled and signed as a surcharge.
			get { return this.ItemVenda.ValorDescontoAcrescimo != 0.0d ? Visibility.Visible : Visibility.Collapsed; }
		}

		public string DescricaoDescontoAcrescimo
		{
			get { return this.ItemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto ? "Desconto" : "Acréscimo"; }
		}

		public string TextoValorDescontoAcrescimoComSinal
		{
			get { return this.ItemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto ? "-" + this.ItemVenda.ValorDescontoAcrescimo.ToString("0.00") : "+" + this.ItemVenda.ValorDescontoAcrescimo.ToString("0.00"); }
		}

		public Visibility VisibilidadeLinhaCancelamentoItem
		{
			get { return this.ItemVenda.Situacao == SituacoesItemVenda.Cancelado ? Visibility.Visible : Visibility.Collapsed; }
		}

		public string TextoCancelamentoItem
		{
			get { return string.Format ("Cancelamento item {0} - {1}", this.Codigo, this.Descricao); }
		}

		public Visibility VisibilidadeLinhaInformacoesAtendente
		{
			// Shown only when InformacoesAtendente is non-empty. That happens only when running as
			// the PDA application and the item has an attendant with an Id above zero.
			get { return !Util.IsNullOrEmpty(this.InformacoesAtendente) ? Visibility.Visible : Visibility.Collapsed; }
		}

		public string InformacoesAtendente
		{
			get { return (CacheDados.ExecutandoAplicativoPDA && (this.ItemVenda.Atendente != null && this.ItemVenda.Atendente.Id > 0)) ? string.Format("Atendente {0} - {1}", this.ItemVenda.Atendente.Codigo, this.ItemVenda.Atendente.Nome) : string.Empty; }
		}
		
		#endregion
	}
}
