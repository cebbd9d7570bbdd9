/*
 * Holds an open pre-sale tab: fiscal counters, net total and status, consumer and customer
 * identity, vehicle data, authorised change and credit amounts, integration fields, and sets of
 * items and payments. Vehicle properties read through the linked Veiculo and create one on first
 * write. ObterPessoaPreConta prefers Conveniado over Cliente. Equals and GetHashCode reflect over
 * every public primitive, string, DateTime or TimeSpan property, computed ones included. Entity
 * references, collections and the enums themselves are left out; the enums take part only through
 * their Int16 mirrors.
 */
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	public class PreConta
	{
		public virtual int Id { get; set; }

		public virtual DateTime DataHoraInicioOperacaoCPU { get; set; }
		public virtual double ValorTotalLiquido { get; set; }

		public virtual SituacoesVenda Situacao { get; set; }
		/// <summary>
		/// Casts Situacao to Int16 and back with no range check. The same pattern repeats for
		/// FuncoesLiberadasComSenha, ModoIdentificacaoCliente, TipoVenda,
		/// IndicadorValesPromocaoImpressos and IntegradorPreConta.
		/// </summary>
		public virtual Int16 SituacaoNumerica { get { return (Int16)Situacao; } set { Situacao = (SituacoesVenda)value; } }

		/// <summary>
		/// NumeroCRO, NumeroCCF and NumeroCOO are plain ints that are compared and hashed. Unset
		/// they are 0, so two fresh tabs match on them.
		/// </summary>
		public virtual int NumeroCRO { get; set; }
		public virtual int NumeroCCF { get; set; }
		public virtual int NumeroCOO { get; set; }

		public virtual string CPF_CNPJ_Consumidor { get; set; }
		public virtual string Endereco_Consumidor { get; set; }
		public virtual string NomeConsumidor { get; set; }

		/// <summary>
		/// Neither set is compared or hashed, so two tabs with different items or payments can
		/// still be equal.
		/// </summary>
		public virtual Iesi.Collections.Generic.ISet<ItemPreConta> Itens { get; set; }
		public virtual Iesi.Collections.Generic.ISet<Pagamento> Pagamentos { get; set; }
		public virtual Pessoa Cliente { get; set; }


		public virtual bool Iniciada { get; set; }//nhibernate says: NHibernate only supports the "is" prefix for boolean property names

		public virtual Conveniado Conveniado { get; set; }
		public virtual Veiculo Veiculo { get; set; }

		public virtual FuncoesLiberadasComSenha FuncoesLiberadasComSenha { get; set; }
		public virtual Int16 FuncoesLiberadasComSenhaNumerico { get { return (Int16)FuncoesLiberadasComSenha; } set { FuncoesLiberadasComSenha = (FuncoesLiberadasComSenha)value; } }

		public virtual ClienteAvulso ClienteAvulso { get; set; }
		public virtual Funcionario FuncionarioResponsavel { get; set; }

		public virtual string TextoCartaoFidelidade { get; set; }
		public virtual string TextoSaldoCredito { get; set; }
		public virtual string TextoConsumoMedioVeiculo { get; set; }



		public virtual ModosIdentificacaoPessoa ModoIdentificacaoCliente { get; set; }
		public virtual Int16 ModoIdentificacaoClienteNumerico { get { return (Int16)ModoIdentificacaoCliente; } set { ModoIdentificacaoCliente = (ModosIdentificacaoPessoa)value; } }

		public virtual bool UsuarioAutorizouVendaItemUltrapassaSaldoNotaPrazo { get; set; }
		public virtual bool UsuarioAutorizouVendaItemUltrapassaSaldoCheque { get; set; }

		public virtual double ValorPagamentoNotaPrazoAutorizadoUsuario { get; set; }
		public virtual double ValorPagamentoChequeAutorizadoUsuario { get; set; }

		public virtual double ValorDescontoSubtotal { get; set; }

		public virtual double ValorTrocoDinheiroAutorizado { get; set; }
		public virtual double ValorTrocoCartaoAutorizado { get; set; }
		public virtual double ValorTrocoChequeAutorizado { get; set; }

		public virtual bool EmitiuComprovanteRecebimentoNaoFiscalEspecifico { get; set; }

		public virtual int NumeroCONF { get; set; }

		public virtual HaverAdiantamento HaverGerado { get; set; }

		/// <summary>
		/// Int16 is primitive, so NumeroPDVOrigem is compared and hashed like the int counters.
		/// </summary>
		public virtual Int16 NumeroPDVOrigem { get; set; }

		public virtual Cliente ClientePrecoEspecial { get; set; }

		/// <summary>
		/// An ordinary stored int. GetHashCode neither reads it specially nor writes it; it is just
		/// one more value in the formatted string.
		/// </summary>
		public virtual int HashCodePAFECF { get; set; }


		//----------------------------------------------------------------------			
		public virtual TiposVenda TipoVenda { get; set; }
		public virtual Int16 TipoVendaNumerico { get { return (Int16)TipoVenda; } set { TipoVenda = (TiposVenda)value; } }


		//----------------------------------------------------------------------			
		/// <summary>
		/// Esse campo vai subistituir o ClientePrecoEspecial
		/// </summary>
		public virtual string NumCartaoClientePaa { get; set; }

		//----------------------------------------------------------------------	
		public virtual TiposValePromocaoImpressos IndicadorValesPromocaoImpressos { get; set; }
		public virtual Int16 IndicadorValesPromocaoImpressosNumerico { get { return (Int16)IndicadorValesPromocaoImpressos; } set { IndicadorValesPromocaoImpressos = (TiposValePromocaoImpressos)value; } }

		//---------------------------------------------------------------------		
		/// <summary>
		/// Integrador que preencheu este ficha de pre-conta
		/// </summary>
		public virtual IntegradoresPreConta IntegradorPreConta { get; set; }
		public virtual Int16 IntegradorPreContaNumerico { get { return (Int16)IntegradorPreConta; } set { IntegradorPreConta = (IntegradoresPreConta)value; } }

		//---------------------------------------------------------------------		
		public virtual string NumeroDocumentoIntegrador { get; set; }

		//---------------------------------------------------------------------
		/// <summary>
		/// ID da empresa atual que será enviado ao servidor
		/// por causa da integracao
		/// </summary>
		public virtual int EmpresaId { get; set; }

		//---------------------------------------------------------------------
		/// <summary>
		/// Nome da empresa atual que será enviado ao servidor
		/// por causa da integracao
		/// </summary>
		public virtual string NomeEmpresa { get; set; }

		/// <summary>
		/// Retorna o Conveniado ou o Cliente da Fincha de Pré Conta
		/// </summary>
		public virtual Pessoa ObterPessoaPreConta
		{
			// A person counts only when its Id is above zero, so an unsaved Conveniado is skipped.
			// For example, Conveniado Id 0 with Cliente Id 12 returns the Cliente, and if neither
			// qualifies the result is null.
			get
			{
				if (this.Conveniado != null && this.Conveniado.Id > 0)
					return this.Conveniado;

				if (this.Cliente != null && this.Cliente.Id > 0)
					return this.Cliente;

				return null;
			}
		}

		#region Veiculo

		public virtual string PlacaVeiculo
		{
			// Returns an empty string when no Veiculo is attached. A Veiculo with a null Placa
			// still yields null.
			get { return this.Veiculo == null ? string.Empty : this.Veiculo.Placa; }
			set
			{
				// Writing a plate to a tab with no vehicle attaches a new Veiculo, so a later
				// check for Veiculo != null will find one.
				if (this.Veiculo == null)
					this.Veiculo = new Veiculo();

				this.Veiculo.Placa = value;
			}
		}

		public virtual string MarcaVeiculo
		{
			// Reads pass Veiculo.Marca through SubstringEx with 10, while the setter stores the
			// full value. Equals and GetHashCode also run this getter.
			get { return this.Veiculo == null ? string.Empty : this.Veiculo.Marca.SubstringEx(10); }
			set
			{
				if (this.Veiculo == null)
					this.Veiculo = new Veiculo();

				this.Veiculo.Marca = value;
			}
		}

		/// <summary>
		/// Kilometragem, Motorista and Horimetro sit on the tab itself, not on Veiculo, so they
		/// survive replacing the Veiculo.
		/// </summary>
		public virtual int Kilometragem { get; set; }
		public virtual string Motorista { get; set; }
		public virtual int Horimetro { get; set; }

		#endregion


		#region Nova

		public virtual double SaldoAPagar
		{
			get
			{
				// Clamps the net total at zero: a ValorTotalLiquido of -5 gives 0, and 37.5 gives
				// 37.5. Pagamentos are not subtracted here.
				if (ValorTotalLiquido <= 0)
					return 0;

				var valor = ValorTotalLiquido;
				if (valor <= 0)
					return 0;
				return valor;
			}
		}


		//----------------------------------------------------------------------	
		public virtual NFModelo1 NotaFiscal { get; set; }

		/// <summary>
		/// Prencher se PAF estiver prenchido 
		/// Prenche a opção 3 da tela de orçamento.
		/// </summary>
		public virtual string Observacao { get; set; }

		#endregion

		#region Pedido e Sequência

		//----------------------------------------------------------------------	


		/// <summary>
		/// OBSERVAÇÃO DE 4 LINHAS
		/// </summary>
		public virtual string ObservacaoPreConta { get; set; }


		/// <summary>
		/// Referencia da venda associado
		/// </summary>
		public virtual int IdFichaPreConta { get; set; }

		/// <summary>
		/// Guarda o ID da venda do Smart Pos para agilizar carregamento do Melhor Caixa
		/// </summary>
		public virtual string IdVendaSmart { get; set; }

		/// <summary>
		/// Guarda o ID de qual smart Pos está sendo utilizado para enviar a venda e poder fazer operações em lote.
		/// </summary>
		public virtual int IdSmartPos { get; set; }

		#endregion

		#region Relacionamentos Estáticos

		public PreConta()
		{
			// OrderedSet keeps insertion order. Only these two collections are created; every
			// entity reference, such as Cliente, Veiculo or NotaFiscal, starts null.
			Itens = new OrderedSet<ItemPreConta>();
			Pagamentos = new OrderedSet<Pagamento>();
		}

		//----------------------------------------------------------------------			
		public virtual DocumentoECF RelatorioConferenciaPreConta { get; set; }

 
		#endregion

		public override bool Equals(object obj)
		{
			PropertyInfo[] oPropriedades;

			if (ReferenceEquals(this, obj))
				return true;

			if ((obj == null) || (obj.GetType() != GetType()))
				return false;

			oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			// Computed properties are included, so PlacaVeiculo, MarcaVeiculo and SaldoAPagar run
			// their getters on both tabs during the comparison. ObterPessoaPreConta is skipped
			// because its type is Pessoa.
			foreach (PropertyInfo oPropriedade in oPropriedades.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
			{
				object oPropriedadeValorThis = oPropriedade.GetValue(this, null);
				object oPropriedadeValorObj = oPropriedade.GetValue(obj, null);

				if (oPropriedadeValorThis != null && oPropriedadeValorObj != null)
				{
					// The first mismatch returns false at once. String comparison here is ordinal
					// and case-sensitive.
					if (!oPropriedadeValorThis.Equals(oPropriedadeValorObj))
						return false;
				}
				else if ((oPropriedadeValorThis == null && oPropriedadeValorObj != null) || (oPropriedadeValorThis != null && oPropriedadeValorObj == null))
					return false;
			}

			return true;
		}

		//------------------------------------------------------------------------
		public override int GetHashCode()
		{
			// The query is deferred, so Count() and the foreach each run the reflection and sort.
			// The sorted order is the same both times, which keeps each value at its own
			// placeholder index.
			var oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Cast<PropertyInfo>()
				.Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
				.OrderBy(p => p.Name);

			var oFormatoObjeto = string.Empty;
			var oValores = new object[oPropriedades.Count()];
			int iIndice = 0;

			foreach (var oPropriedade in oPropriedades)
			{
				oFormatoObjeto += "{" + iIndice + "}" + "|";
				oValores[iIndice] = oPropriedade.GetValue(this, null);
				iIndice++;
			}

			// Because the hash is built from current values, it changes whenever any included
			// property changes, such as ValorTotalLiquido or a newly set plate.
			return string.Format(oFormatoObjeto, oValores).GetHashCode();
		}
	}

	/// <summary>
	/// Armazena os dados da Ficha de Pre Conta temporária encontrada em consuslta através da Tree sea do painel de configurações Caixa
	/// Utilizado para recuperar a Ficha selecionado e manipular di staus da Ficha para cancelada ou Limpar, quando solicitado 
	/// </summary>
	public class DadosFichaEncontrada
	{
		/// <summary>
		/// A plain holder with no Equals override, so instances compare by reference. Callers set
		/// and read all three values; none is derived here.
		/// </summary>
		public FichaPreConta Ficha { get; set; }

		public SituacoesFichaPreConta SituacaoFichaEncontrada { get; set; }

		public bool RetornarSituacaoAnteriorFicha { get; set; }
	}
}
