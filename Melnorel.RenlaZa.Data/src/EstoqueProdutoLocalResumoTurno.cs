/*
 * Models one shelf-stock row of a shift as edited in a grid. Values read from the database sit in
 * plain properties, and the operator's entries sit in backing fields that fall back to those
 * values until written. Typed quantities are stored as magnitudes, and their sign comes from the
 * chosen operation type, which defaults to the sign of the stored transfer. Computed properties
 * chain from these entries to the opening, new current and leftover quantities, and each setter
 * raises PropertyChanged for the computed values that depend on it.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data
{
    public class EstoqueProdutoLocalResumoTurno : INotifyPropertyChanged
    {
		public int IdEstoqueProdutoLocal { get; set; }
		public Produto Produto { get; set; }
		public virtual int IndiceNaLista { get; set; }
        public virtual int OrdemExposicaoPrateleira { get; set; }
        public virtual double QtdReposicao { get; set; }
		public virtual double QtdEstoqueTotalRecuperadaBD { get; set; }
		public virtual double QtdEstoqueDepositoRecuperadaBD { get { return Math.Round(this.QtdEstoqueTotalRecuperadaBD - this.QtdAtualRecuperadaBD, 3); } }

		/// <summary>
		/// Undoes the shift's movements: current 8, sold 5 and a stored transfer of +3 give 8 + 5 -
		/// 3 = 10.
		/// </summary>
		public double QtdInicialTurno { get { return Math.Round(this.QtdAtualRecuperadaBD + this.QtdVendida - this.QtdTransferidaRecuperadaBDRelativa, 3); } }
		public double QtdVendida { get; set; }
		
		public double QtdTransferidaRecuperadaBDRelativa { get; set; }
		public double QtdContadaRecuperadaBD { get; set; }
		public double QtdAtualRecuperadaBD { get; set; }
		public TiposOperacaoTransferenciaLocalEstoque? TipoOperacaoRecuperadoBD
		{
			get
			{
				// Only the sign of the stored relative transfer decides the type; zero yields
				// null.
				if (this.QtdTransferidaRecuperadaBDRelativa > 0)
					return TiposOperacaoTransferenciaLocalEstoque.EntradaNaPrateleira;
				else if (this.QtdTransferidaRecuperadaBDRelativa < 0)
					return TiposOperacaoTransferenciaLocalEstoque.SaidaDaPrateleira;
				else
					return null;
			}
			// Writes are ignored, because the value is always derived from
			// QtdTransferidaRecuperadaBDRelativa.
			set { }
		}

		/// <summary>
		/// double.MinValue marks a value not yet typed; assigning it again brings back the fallback
		/// to the stored magnitude.
		/// </summary>
		private double qtdTransferidaDigitadaGrid = double.MinValue;
		public double QtdTransferidaDigitadaGrid
		{
			get
			{
				if (this.qtdTransferidaDigitadaGrid != double.MinValue)
					return this.qtdTransferidaDigitadaGrid;
				else
					return Math.Abs(this.QtdTransferidaRecuperadaBDRelativa);
			}
			set
			{
				// The check is against the backing field, so the first real write is stored and
				// raises notifications even when it equals the fallback.
				if (this.qtdTransferidaDigitadaGrid == value)
					return;

				this.qtdTransferidaDigitadaGrid = value;
				// The notification names the dependents NovaQtdAtualCalculada and
				// QtdSaldoRemanescente, not this property.
				if (this.PropertyChanged != null)
					this.PropertyChanged(this, new PropertyChangedEventArgs("NovaQtdAtualCalculada"));
				if (this.PropertyChanged != null)
					this.PropertyChanged(this, new PropertyChangedEventArgs("QtdSaldoRemanescente"));
			}
		}
		public double QtdTransferidaDigitadaGridRelativa
		{
			get
			{
				// Applies the type's sign: typed 4 with SaidaDaPrateleira gives -4, and with no
				// type the result is 0.
				if (this.TipoOperacaoDigitadoGrid == TiposOperacaoTransferenciaLocalEstoque.EntradaNaPrateleira)
					return this.QtdTransferidaDigitadaGrid;
				else if (this.TipoOperacaoDigitadoGrid == TiposOperacaoTransferenciaLocalEstoque.SaidaDaPrateleira)
					return this.QtdTransferidaDigitadaGrid * -1;
				else
					return 0;
			}
		}
		/// <summary>
		/// Rounded to two decimals; typed +4 against stored +3 gives 1.
		/// </summary>
		public double QtdDiferencaTransferenciaAlterada { get { return Math.Round(this.QtdTransferidaDigitadaGridRelativa - this.QtdTransferidaRecuperadaBDRelativa, 2); } }

		private double qtdContadaDigitadaGrid = double.MinValue;
		public double QtdContadaDigitadaGrid
		{ 
			get
			{
				if (this.qtdContadaDigitadaGrid != double.MinValue)
					return this.qtdContadaDigitadaGrid;
				else
					return Math.Abs(this.QtdContadaRecuperadaBD);
			}
			set
			{
				if (this.qtdContadaDigitadaGrid == value)
					return;

				this.qtdContadaDigitadaGrid = value;
				if (this.PropertyChanged != null)
					this.PropertyChanged(this, new PropertyChangedEventArgs("QtdSaldoRemanescente"));
			}
		}
		/// <summary>
		/// Null means no choice yet, and the getter then returns the stored type, so assigning null
		/// reverts to it.
		/// </summary>
		private TiposOperacaoTransferenciaLocalEstoque? tipoOperacaoDigitadoGrid;
		public TiposOperacaoTransferenciaLocalEstoque? TipoOperacaoDigitadoGrid
		{
			get
			{
				if (this.tipoOperacaoDigitadoGrid == null)
					return this.TipoOperacaoRecuperadoBD;
				else
					return this.tipoOperacaoDigitadoGrid;
			}
			set
			{
				if (this.tipoOperacaoDigitadoGrid == value)
					return;

				this.tipoOperacaoDigitadoGrid = value;
				if (this.PropertyChanged != null)
					this.PropertyChanged(this, new PropertyChangedEventArgs("NovaQtdAtualCalculada"));
				if (this.PropertyChanged != null)
					this.PropertyChanged(this, new PropertyChangedEventArgs("QtdSaldoRemanescente"));
			}
		}

		public double NovaQtdAtualCalculada
		{
			get
			{
				// When unchanged, the stored current quantity is returned. Otherwise the typed
				// transfer replaces the stored one: opening 10, sold 5 and Entrada 4 give 9.
				if (this.DadosTransferenciaAlterados)
				{

					double qtdAtual = Math.Round(this.QtdInicialTurno - this.QtdVendida + this.QtdTransferidaDigitadaGridRelativa, 3);
					return qtdAtual;
				}
				else
					return this.QtdAtualRecuperadaBD;
			}
		}

		/// <summary>
		/// New current quantity minus the typed count: 9 - 7 gives 2.
		/// </summary>
		public double QtdSaldoRemanescente { get { return Math.Round(this.NovaQtdAtualCalculada - this.QtdContadaDigitadaGrid, 3); } }

		public string DescricaoTipo
		{
			get
			{
				if (this.TipoOperacaoDigitadoGrid == null)
					return string.Empty;
				else if (this.TipoOperacaoDigitadoGrid == TiposOperacaoTransferenciaLocalEstoque.EntradaNaPrateleira)
					return "Entrada";
				else
					return "Saída";

			}
			set
			{
				// Any other text assigns null, so the getter falls back to the stored type.
				if (value == "Entrada")
					this.TipoOperacaoDigitadoGrid = TiposOperacaoTransferenciaLocalEstoque.EntradaNaPrateleira;
				else if (value == "Saída")
					this.TipoOperacaoDigitadoGrid = TiposOperacaoTransferenciaLocalEstoque.SaidaDaPrateleira;
				else
					this.TipoOperacaoDigitadoGrid = null;
			}
		}
		public bool DadosTransferenciaAlterados
		{
			get
			{
				// Stored -3 retyped as Entrada 3 counts as a change; a type chosen while typed and
				// stored quantities are both 0 does not.
				if (Math.Abs(this.QtdTransferidaRecuperadaBDRelativa) != this.QtdTransferidaDigitadaGrid || (this.TipoOperacaoRecuperadoBD != this.TipoOperacaoDigitadoGrid && this.QtdTransferidaDigitadaGrid != 0))
					return true;
				else
					return false;
			}
		}//Verifica se o operador inseriu informações sobre nova quantidade

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
