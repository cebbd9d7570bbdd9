/*
 * Defines data classes for point-of-sale operations, plus one fixed-width message builder and
 * parser. TransacaoSeicon is used in a set order: fill its properties, send ToString() as the
 * request record, then pass the reply text to ExtrairDadosRespostaSeicon. That method fills the
 * reply fields and checks that the echoed query number matches the one generated in the
 * constructor. Most other classes are property bags with virtual members. Several override Equals
 * and GetHashCode by reflecting over their own public properties of primitive, String, DateTime or
 * TimeSpan type, so references to other objects, enums and nullable numbers play no part in their
 * identity. ConversorSiglaUnidadeMedida is a static lookup that returns only its default until its
 * dictionary is assigned from outside.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Iesi.Collections;
using System.Text;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
	/// One request/reply exchange. The caller sets the request properties, ToString() produces the
	/// outgoing record, and ExtrairDadosRespostaSeicon fills Status, AutorizacaoOperacao, Saldo and
	/// the other reply properties on the same instance.
	/// </summary>
	public class TransacaoSeicon
	{
		/// <summary>
		/// Set once in the constructor and exposed read-only. It goes into every request record and
		/// is later compared with the number echoed in the reply.
		/// </summary>
		private String numeroConsulta;
		private DateTime dataHora;

		public TransacaoSeicon()
		{
			// The format yields 17 digits, so PadLeft adds three leading zeros to fill the
			// 20-character query-number field. Instances created within the same millisecond get
			// the same number.
			numeroConsulta = DateTime.Now.ToString("yyyyMMddHHmmssfff").PadLeft(20, '0');
			dataHora = DateTime.Now;
		}

		public TiposTransacaoSeicon TipoTransacaoSeicon { get; set; }
		public String NumeroCartao { get; set; }
		public Double Valor { get; set; }
		public Int32 Parcelas { get; set; }
		public String Senha { get; set; }
		public Caixa Caixa { get; set; }
		public Funcionario Operador { get; set; }
		public Empresa Loja { get; set; }
		public String Observacao { get; set; }
		public Int64 IdentificadorOperacao { get; set; }
		public String NumeroConsulta
		{
			get { return numeroConsulta; }
		}
		public String AutorizacaoVendaACancelar { get; set; }
		public String AutorizacaoOperacao { get; set; }
		public String Status { get; set; }
		public Boolean TransacaoAprovada { get; set; }
		public Double Saldo { get; set; }
		public Boolean SolicitarSenha { get; set; }

		public String NumeroConsultaResposta { get; set; }
		public Boolean ErroConexao { get; set; }
		public Boolean ErroRequisicao { get; set; }
		/// <summary>
		/// Evaluated from Status on every read. TransacaoAprovada is a stored copy set by
		/// ExtrairDadosRespostaSeicon and can be changed independently afterwards.
		/// </summary>
		public Boolean SucessoOperacao { get { return Status == "OK"; } }
		public Boolean NumeroConsultaValidado { get; set; }

		public DateTime DataHora
		{
			get { return dataHora; } 
		}

		/// <summary>
		/// Builds the request record field by field: type 2, card 20, a constant 2, value 12,
		/// installments 2, password 10, PDV 10, operator 20, store 20, note 100, operation id 10,
		/// query number 20, authorization 10, totalling 238 characters. Padding never truncates, so
		/// a longer value widens the record and shifts every later field. NumeroCartao, Senha,
		/// Observacao, Caixa and Loja must be non-null, or a NullReferenceException is thrown.
		/// </summary>
		public override string ToString()
		{
			// Any transaction type other than the two handled cases is sent as "S2".
			String numeroTipoTransacaoSeicon = "S2";

			switch (TipoTransacaoSeicon)
			{
				case TiposTransacaoSeicon.Pagamento:
					numeroTipoTransacaoSeicon = "S1";
					break;
				case TiposTransacaoSeicon.CancelamentoPagamento:
					numeroTipoTransacaoSeicon = "S3";
					break;
			}

			StringBuilder transacao = new StringBuilder();

			transacao.Append(numeroTipoTransacaoSeicon);
			transacao.Append(NumeroCartao.PadLeft(20, '0'));
			transacao.Append("00");
			// The decimal separator is forced to a comma and the value zero-filled to 12
			// characters. For example, 12.5 becomes "12,50" and then "000000012,50". ToString uses
			// the current culture, so a culture with digit grouping or a different separator
			// changes the text.
			transacao.Append((Valor.ToString("0.00").Replace('.', ',').PadLeft(12, '0')));
			// For example, 3 becomes "03". A value of 100 or more produces three digits and widens
			// the record.
			transacao.Append(Parcelas.ToString("00"));
			transacao.Append(Senha.PadRight(10));
			transacao.Append(String.Format("PDV {0}", Caixa.NumeroPDV).PadRight(10));
			// A missing operator or operator name becomes 20 spaces. Otherwise the name goes
			// through Util.SubstringEx with 20 and is right-padded to 20.
			transacao.Append((Operador != null && Operador.Nome != null ? Util.SubstringEx(Operador.Nome, 20) : String.Empty).PadRight(20));
			transacao.Append((Util.ObterApenasNumeros(Loja.CNPJ)).PadRight(20));
			transacao.Append(Observacao.PadRight(100));
			transacao.Append(IdentificadorOperacao.ToString().PadLeft(10, '0'));
			transacao.Append(NumeroConsulta.PadLeft(20, '0'));
			// A null authorization becomes ten zeros, so the field is present in payment requests
			// too.
			transacao.Append((AutorizacaoVendaACancelar ?? String.Empty).PadLeft(10, '0'));

			return transacao.ToString();
		}

		/// <summary>
		/// Reads the reply by fixed offsets: authorization at 2 (20 chars), status at 22 (50),
		/// balance at 134 (12), password flag at 146 (1), query number at 234 (20). The reply must
		/// be at least 254 characters long, or Substring throws ArgumentOutOfRangeException.
		/// Returns this, so the call can be chained after construction.
		/// </summary>
		public TransacaoSeicon ExtrairDadosRespostaSeicon(String respostaTransacaoSeicon)
		{
			AutorizacaoOperacao = respostaTransacaoSeicon.Substring(2, 20).Trim();
			// Leading zeros are stripped only when Util.ObterApenasNumeros returns the value
			// unchanged. For example, "00001234" becomes "1234", while a value that the call would
			// alter keeps its zeros.
			if (Util.ObterApenasNumeros(AutorizacaoOperacao) == AutorizacaoOperacao)
			{
				AutorizacaoOperacao = AutorizacaoOperacao.TrimStart('0');
			}

			Status = respostaTransacaoSeicon.Substring(22, 50).Trim();
			// Parsed with the current culture, so the balance text must match that culture's
			// number format, or a FormatException is thrown.
			Saldo = Double.Parse(respostaTransacaoSeicon.Substring(134, 12));
			// Only an uppercase "T" at offset 146 sets the flag. Any other character leaves it
			// false.
			SolicitarSenha = respostaTransacaoSeicon.Substring(146, 1) == "T";
			NumeroConsultaResposta = respostaTransacaoSeicon.Substring(234, 20).Trim();
			TransacaoAprovada = Status == "OK";
			// The local number is always 20 digits with no spaces, so trimming the reply's field
			// still allows an exact match when the reply echoes the number unchanged.
			NumeroConsultaValidado = NumeroConsulta == NumeroConsultaResposta;

			return this;
		}

	}

	/// <summary>
	/// Record of one item moved between two pre-accounts. Equality and hashing use Id,
	/// IdFichaOrigem, IdFichaDestino and DataHoraTransferencia only; ItemTransferido is an object
	/// reference and is ignored.
	/// </summary>
	public class TransferenciaItensEntrePreContas
	{
		public virtual Int32 Id { get; set; }
		public virtual Int32 IdFichaOrigem { get; set; }
		public virtual Int32 IdFichaDestino { get; set; }
		public virtual ItemPreConta ItemTransferido { get; set; }
		public virtual DateTime DataHoraTransferencia { get; set; }

		#region Metodos sobreescritos (Equals e GetHashCode)   

		/// <summary>
		/// Property-by-property value comparison, repeated in the classes below. Identical
		/// references are equal, otherwise the runtime types must match and every selected property
		/// must agree.
		/// </summary>
		public override bool Equals(Object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			// GetType() must match exactly, so an instance of a derived type is never equal to a
			// base-type instance with the same values.
			if (obj == null || obj.GetType() != GetType())
			{
				return false;
			}

			// Selects public properties whose type is primitive (Int16, Int32, Int64, Double,
			// Boolean and similar) or String, DateTime or TimeSpan. Enums, Nullable<T>, Decimal
			// and class references do not pass this filter.
			foreach (System.Reflection.PropertyInfo propertyInfo in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				Object thisValue = propertyInfo.GetValue(this, null);
				Object objValue = propertyInfo.GetValue((Object)obj, null);

				// Both values are boxed, so Equals compares by value. For Double, NaN compares
				// equal to NaN here.
				if (thisValue != null && objValue != null)
				{
					if (thisValue.Equals(objValue) == true)
					{
						continue;
					}
					return false;
				}

				// Exactly one null means unequal. When both are null, the loop moves on to the
				// next property.
				if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Hashes the text built from the same property set that Equals uses, so instances that are
		/// equal produce the same code. For a type whose selected properties sort as Descricao, Id,
		/// Sigla with values "Metro", 3, "M", the format "{0}|{1}|{2}|" yields "Metro|3|M|", whose
		/// string hash is returned.
		/// </summary>
		public override int GetHashCode()
		{
			String nomesPropriedadesConcatenadas = String.Empty;
			// One slot for each selected property, which matches the number of placeholders the
			// loop appends.
			Object[] valoresPropriedadesRefletidas = new Object[GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).Count()];
			Int32 indicePropriedade = 0;

			// Sorting by name fixes the placeholder order, so the text does not depend on the
			// order in which GetProperties returns properties.
			var lista = from property in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)) orderby property.Name select property;

			foreach (System.Reflection.PropertyInfo propertyInfo in lista)
			{
				nomesPropriedadesConcatenadas += ("{" + indicePropriedade.ToString() + "}|");
				valoresPropriedadesRefletidas[indicePropriedade] = propertyInfo.GetValue(this, null);
				indicePropriedade++;
			}

			// Null values format as empty text, and Double and DateTime values format with the
			// current culture. Because the hash follows mutable properties, changing one after the
			// object is placed in a hashed collection changes its code.
			return String.Format(nomesPropriedadesConcatenadas, valoresPropriedadesRefletidas).GetHashCode();
		}

		#endregion

	}

	/// <summary>
	/// One stock movement of a product into or out of a storage location.
	/// </summary>
	public class TransferenciaLocalEstoque
	{
		#region Construtores

		public TransferenciaLocalEstoque()
		{
		}

		#endregion

		#region Propriedades

		public virtual Int32 Id { get; set; }

		public virtual Int32 PFWinId { get; set; }

		public virtual Produto Produto { get; set; }

		public virtual LocalEstoque LocalEstoque { get; set; }

		public virtual TiposOperacaoTransferenciaLocalEstoque TipoOperacao { get; set; }

		/// <summary>
		/// Int16 view of TipoOperacao. Because Int16 is primitive and the enum is not, this
		/// property is how the operation type takes part in Equals and GetHashCode.
		/// </summary>
		public virtual Int16 TipoOperacaoNumerico
		{
			get
			{
				return ((Int16)TipoOperacao);
			}
			set
			{
				TipoOperacao = (TiposOperacaoTransferenciaLocalEstoque)value;
			}
		}

		public virtual Double Quantidade { get; set; }

		public virtual Boolean ColocarNaFilaReplicacao { get; set; }

		/// <summary>
		/// Signed quantity: positive only for EntradaNaPrateleira and negated for every other
		/// operation type. For example, Quantidade 5 under any other type gives -5.
		/// </summary>
		public virtual Double QuantidadeRelativa
		{
			get
			{
				if (TipoOperacao != TiposOperacaoTransferenciaLocalEstoque.EntradaNaPrateleira)
				{
					return Quantidade * (-1);
				}

				return Quantidade;
			}
		}

		public virtual DateTime DataMovimento { get; set; }
		public virtual Int32 Turno { get; set; }

		#endregion

		#region Metodos sobreescritos (Equals e GetHashCode)

		/// <summary>
		/// Same reflective comparison as above, over Id, PFWinId, TipoOperacaoNumerico, Quantidade,
		/// ColocarNaFilaReplicacao, QuantidadeRelativa, DataMovimento and Turno. Produto and
		/// LocalEstoque are not compared.
		/// </summary>
		public override bool Equals(Object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj == null || obj.GetType() != GetType())
			{
				return false;
			}

			foreach (System.Reflection.PropertyInfo propertyInfo in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				Object thisValue = propertyInfo.GetValue(this, null);
				Object objValue = propertyInfo.GetValue((Object)obj, null);

				if (thisValue != null && objValue != null)
				{
					if (thisValue.Equals(objValue) == true)
					{
						continue;
					}
					return false;
				}

				if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Hashes the formatted values of the same properties that Equals compares, in name order.
		/// </summary>
		public override int GetHashCode()
		{
			String nomesPropriedadesConcatenadas = String.Empty;
			Object[] valoresPropriedadesRefletidas = new Object[GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).Count()];
			Int32 indicePropriedade = 0;

			var lista = from property in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)) orderby property.Name select property;

			foreach (System.Reflection.PropertyInfo propertyInfo in lista)
			{
				nomesPropriedadesConcatenadas += ("{" + indicePropriedade.ToString() + "}|");
				valoresPropriedadesRefletidas[indicePropriedade] = propertyInfo.GetValue(this, null);
				indicePropriedade++;
			}

			return String.Format(nomesPropriedadesConcatenadas, valoresPropriedadesRefletidas).GetHashCode();
		}

		#endregion
	}

	/// <summary>
	/// Operation that exchanges payment forms on a cash register, holding the total, the payments
	/// applied so far and the change items.
	/// </summary>
	public class TrocaFormasPagamento
	{
		/// <summary>
		/// Both sets start empty so that SaldoAPagar and callers can iterate them at once.
		/// Assigning null through the setters brings back the null case.
		/// </summary>
		public TrocaFormasPagamento()
		{
			ItensTroco = new Iesi.Collections.Generic.OrderedSet<ItemTrocoOperacao>();
			Pagamentos = new OrderedSet<Pagamento>();
		}


		public virtual Int32 Id { get; set; }

		public virtual Caixa Caixa { get; set; }

		public virtual DateTime DataHoraCPU { get; set; }

		public virtual Int32 NumeroCOO { get; set; }

		public virtual Double ValorTotal { get; set; }

		public virtual Iesi.Collections.Generic.ISet<Pagamento> Pagamentos { get; set; }

		public virtual Iesi.Collections.Generic.ISet<ItemTrocoOperacao> ItensTroco { get; set; }

		public virtual Boolean CanceladaPeloUsuario { get; set; }

		public virtual Boolean OcorreuErro { get; set; }

		public virtual Boolean EmitiuComprovanteRecebimentoNaoFiscalEspecifico { get; set; }

		public virtual Boolean EmAndamento { get; set; }

		public virtual ECF ECF { get; set; }

		public virtual DateTime DataMovimentoECF { get; set; }

		public virtual Cliente Cliente { get; set; }

		public virtual Conveniado Conveniado { get; set; }

		public virtual Veiculo Veiculo { get; set; }

		public virtual String PlacaVeiculo { get; set; }

		public virtual String MarcaVeiculo { get; set; }

		public virtual String Motorista { get; set; }

		public virtual Int32 Kilometragem { get; set; }

		// Esse campo é necessário para localizar o cliente no caso
		// de o cliente/conveniado/veículo estar meramente informando na venda
		// e não ser uma operação que deve identificar uma pessoa.
		// Dessa forma pode ser feito o update do CPF/CNPJ do cliente para ele
		// obrigatoriamente ficar com o CPF/CNPJ ao qual ele está associado.
		public virtual String CPF_CNPJ_Cliente { get; set; }

		public virtual Boolean BloquearPagamentoCheque { get; set; }

		public virtual HaverAdiantamento HaverGerado { get; set; }

		public virtual Funcionario Funcionario { get; set; }




		/// <summary>
		/// Remaining balance. A zero or negative ValorTotal returns 0 without reading Pagamentos.
		/// Otherwise each payment value is subtracted and the result rounded, and anything at or
		/// below zero returns 0. For example, 100 with payments 30.333 and 50 gives 69.67 and then
		/// 19.67.
		/// </summary>
		public virtual Double SaldoAPagar
		{
			get
			{
				if (ValorTotal <= 0)
				{
					return 0;
				}

				Double total = ValorTotal;

				foreach (var p in Pagamentos)
				{
					// Rounding to two places after each subtraction keeps floating-point residue
					// from accumulating across many payments.
					total = Math.Round(total - p.Valor, 2);
				}

				if (total <= 0)
				{
					return 0;
				}

				return total;
			}
		}

		/// <summary>
		/// A Conveniado with a positive Id takes priority over the Cliente. Returns null when
		/// neither has a positive Id.
		/// </summary>
		public virtual Pessoa ObterPessoaResponsavelOperacao
		{
			get
			{
				if (Conveniado != null && Conveniado.Id > 0)
				{
					return Conveniado;
				}

				if (Cliente != null && Cliente.Id > 0)
				{
					return Cliente;
				}

				return null;
			}
		}


		#region Metodos sobreescritos (Equals e GetHashCode)  

		/// <summary>
		/// Same reflective comparison as above. Object references and the two sets are skipped, so
		/// payments affect equality only through the computed SaldoAPagar, which is a Double and is
		/// compared.
		/// </summary>
		public override bool Equals(Object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj == null || obj.GetType() != GetType())
			{
				return false;
			}

			foreach (System.Reflection.PropertyInfo propertyInfo in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				Object thisValue = propertyInfo.GetValue(this, null);
				Object objValue = propertyInfo.GetValue((Object)obj, null);

				if (thisValue != null && objValue != null)
				{
					if (thisValue.Equals(objValue) == true)
					{
						continue;
					}
					return false;
				}

				if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// The query is deferred: Count() runs it once to size the array, and the foreach runs it
		/// again in the same name order.
		/// </summary>
		public override int GetHashCode()
		{
			var lista = from property in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
						.Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
						orderby property.Name select property;


			String nomesPropriedadesConcatenadas = String.Empty;
			Object[] valoresPropriedadesRefletidas = new Object[lista.Count()];
			Int32 indicePropriedade = 0;

			foreach (System.Reflection.PropertyInfo propertyInfo in lista)
			{
				nomesPropriedadesConcatenadas += ("{" + indicePropriedade.ToString() + "}|");
				valoresPropriedadesRefletidas[indicePropriedade] = propertyInfo.GetValue(this, null);
				indicePropriedade++;
			}

			return String.Format(nomesPropriedadesConcatenadas, valoresPropriedadesRefletidas).GetHashCode();
		}

		#endregion
	}

	/// <summary>
	/// Stores the last meter reading of one nozzle and the id of the last dispensing record
	/// received from automation. Bico is a reference and is not used in equality or hashing.
	/// </summary>
	public class UltimoEncerranteBico
	{
		public virtual Int32 Id { get; set; }

		public virtual Bico Bico { get; set; }

		public virtual Double UltimoEncerrante { get; set; }

		public virtual Int32 IdUltimoAbastecimentoRecebidoAutomacao { get; set; }

		public virtual DateTime DataHoraUltimoEncerrante { get; set; }


		#region Metodos sobreescritos (Equals e GetHashCode)  

		public override bool Equals(Object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj == null || obj.GetType() != GetType())
			{
				return false;
			}

			foreach (System.Reflection.PropertyInfo propertyInfo in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				Object thisValue = propertyInfo.GetValue(this, null);
				Object objValue = propertyInfo.GetValue((Object)obj, null);

				if (thisValue != null && objValue != null)
				{
					if (thisValue.Equals(objValue) == true)
					{
						continue;
					}
					return false;
				}

				if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
				{
					return false;
				}
			}

			return true;
		}

		public override int GetHashCode()
		{
			var lista = from property in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
						.Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
						orderby property.Name select property;


			String nomesPropriedadesConcatenadas = String.Empty;
			Object[] valoresPropriedadesRefletidas = new Object[lista.Count()];
			Int32 indicePropriedade = 0;

			foreach (System.Reflection.PropertyInfo propertyInfo in lista)
			{
				nomesPropriedadesConcatenadas += ("{" + indicePropriedade.ToString() + "}|");
				valoresPropriedadesRefletidas[indicePropriedade] = propertyInfo.GetValue(this, null);
				indicePropriedade++;
			}

			return String.Format(nomesPropriedadesConcatenadas, valoresPropriedadesRefletidas).GetHashCode();
		}

		#endregion

	}

	/// <summary>
	/// Measurement unit. Id, Descricao and Sigla are all used in equality and hashing.
	/// </summary>
	public class UnidadeMedida
	{
		#region Propriedades

		public virtual Int32 Id { get; set; }

		public virtual String Descricao { get; set; }

		public virtual String Sigla { get; set; }

		#endregion

		#region Metodos sobreescritos (Equals e GetHashCode)  

		public override bool Equals(Object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj == null || obj.GetType() != GetType())
			{
				return false;
			}

			foreach (System.Reflection.PropertyInfo propertyInfo in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				Object thisValue = propertyInfo.GetValue(this, null);
				Object objValue = propertyInfo.GetValue((Object)obj, null);

				if (thisValue != null && objValue != null)
				{
					if (thisValue.Equals(objValue) == true)
					{
						continue;
					}
					return false;
				}

				if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
				{
					return false;
				}
			}

			return true;
		}

		public override int GetHashCode()
		{
			var lista = from property in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
						.Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
						orderby property.Name select property;


			String nomesPropriedadesConcatenadas = String.Empty;
			Object[] valoresPropriedadesRefletidas = new Object[lista.Count()];
			Int32 indicePropriedade = 0;

			foreach (System.Reflection.PropertyInfo propertyInfo in lista)
			{
				nomesPropriedadesConcatenadas += ("{" + indicePropriedade.ToString() + "}|");
				valoresPropriedadesRefletidas[indicePropriedade] = propertyInfo.GetValue(this, null);
				indicePropriedade++;
			}

			return String.Format(nomesPropriedadesConcatenadas, valoresPropriedadesRefletidas).GetHashCode();
		}

		#endregion
	}

	/// <summary>
	/// Maps unit ids to their abbreviations through a dictionary that is shared across the whole
	/// process.
	/// </summary>
	public static class ConversorSiglaUnidadeMedida
	{
		/// <summary>
		/// Public and static, so every caller sees the same instance. It stays null until some code
		/// assigns it.
		/// </summary>
		public static Dictionary<Int32, String> UnidadesMedidaProduto;

		public static String ObterSigla(Int32 idUnidadeMedida)
		{
			// A null dictionary or an unknown id both fall back to "UN". For example, id 7 missing
			// from the dictionary returns "UN".
			if (UnidadesMedidaProduto == null || UnidadesMedidaProduto.ContainsKey(idUnidadeMedida) == false)
			{
				return "UN";
			}
			else
			{
				return UnidadesMedidaProduto[idUnidadeMedida];
			}
		}
	}

	/// <summary>
	/// Record of a promotional voucher printed for a fiscal document. It does not override Equals,
	/// so two instances are equal only when they are the same reference.
	/// </summary>
	public class ValeGerado
	{
		#region Propriedades

		public virtual Int32 Id { get; set; }

		public virtual DateTime DataHora { get; set; }

		public virtual Int32 PDV { get; set; }

		public virtual TiposDocumentoFiscal TipoDocumentoFiscal { get; set; }

		/// <summary>
		/// Int16 views of the enum properties, converting by direct cast in both directions with no
		/// range check on the value.
		/// </summary>
		public virtual Int16 TipoDocumentoFiscalNumerico
		{
			get
			{
				return ((Int16)TipoDocumentoFiscal);
			}
			set
			{
				TipoDocumentoFiscal = ((TiposDocumentoFiscal)value);
			}
		}

		public virtual String SerieDocumentoFiscal { get; set; }

		public virtual Int64 NumeroDocumentoFiscal { get; set; }

		public virtual Int32 IdCliente { get; set; }

		public virtual Int32 IdClienteAvulso { get; set; }

		public virtual String CPF_CNPJ_Consumidor { get; set; }

		public virtual Double ValorVenda { get; set; }

		public virtual TiposValePromocaoImpressos TipoVale { get; set; }

		public virtual Int16 TipoValeNumerico
		{
			get
			{
				return ((Int16)TipoVale);
			}
			set
			{
				TipoVale = ((TiposValePromocaoImpressos)value);
			}
		}

		public virtual Int32 NumeroVale { get; set; }

		public virtual Double QuantidadeTotalAbastecida { get; set; }

		public virtual Double ValorVale { get; set; }

		public virtual Double PontosGerados { get; set; }

		#endregion
	}

	/// <summary>
	/// Value of an integration parameter, optionally scoped to a product group, product, fuel,
	/// service or company. Nullable&lt;Int32&gt; is not primitive, so the scope ids are outside the
	/// reflective Equals and GetHashCode; two records with the same Id and Valor compare equal
	/// whatever their scopes.
	/// </summary>
	public class ValorParametroIntegracaoSistema
	{
		public virtual Int32 Id { get; set; }
		public virtual ParametroIntegracaoSistema Parametro { get; set; }
		public virtual Int32? ProdutoNivel1Id { get; set; }
		public virtual Int32? ProdutoId { get; set; }
		public virtual Int32? CombustivelId { get; set; }
		public virtual Int32? ServicoId { get; set; }
		public virtual Int32? EmpresaId { get; set; }
		public virtual String Valor { get; set; }

		#region Metodos sobreescritos (Equals e GetHashCode)

		public override bool Equals(Object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj == null || obj.GetType() != GetType())
			{
				return false;
			}

			foreach (System.Reflection.PropertyInfo propertyInfo in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				Object thisValue = propertyInfo.GetValue(this, null);
				Object objValue = propertyInfo.GetValue((Object)obj, null);

				if (thisValue != null && objValue != null)
				{
					if (thisValue.Equals(objValue) == true)
					{
						continue;
					}
					return false;
				}

				if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
				{
					return false;
				}
			}

			return true;
		}

		public override int GetHashCode()
		{
			String nomesPropriedadesConcatenadas = String.Empty;
			Object[] valoresPropriedadesRefletidas = new Object[GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).Count()];
			Int32 indicePropriedade = 0;

			var lista = from property in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)) orderby property.Name select property;

			foreach (System.Reflection.PropertyInfo propertyInfo in lista)
			{
				nomesPropriedadesConcatenadas += ("{" + indicePropriedade.ToString() + "}|");
				valoresPropriedadesRefletidas[indicePropriedade] = propertyInfo.GetValue(this, null);
				indicePropriedade++;
			}

			return String.Format(nomesPropriedadesConcatenadas, valoresPropriedadesRefletidas).GetHashCode();
		}

		#endregion
	}

	/// <summary>
	/// Per-person value of a logical attribute parameter. Equality and hashing use only Id and
	/// Valor; ParametroAtributoLogico and Pessoa are references and are skipped.
	/// </summary>
	public class ValorParametroPessoa
	{
		#region Propriedades

		public virtual Int32 Id { get; set; }

		public virtual String Valor { get; set; }

		public virtual ParametroAtributoLogico ParametroAtributoLogico { get; set; }

		public virtual Pessoa Pessoa { get; set; }

		#endregion

		#region Metodos sobreescritos (Equals e GetHashCode)  

		public override bool Equals(Object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj == null || obj.GetType() != GetType())
			{
				return false;
			}

			foreach (System.Reflection.PropertyInfo propertyInfo in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				Object thisValue = propertyInfo.GetValue(this, null);
				Object objValue = propertyInfo.GetValue((Object)obj, null);

				if (thisValue != null && objValue != null)
				{
					if (thisValue.Equals(objValue) == true)
					{
						continue;
					}
					return false;
				}

				if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
				{
					return false;
				}
			}

			return true;
		}

		public override int GetHashCode()
		{
			var lista = from property in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
						.Where(p => p.PropertyType.IsPrimitive || new Type[3] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
						orderby property.Name select property;


			String nomesPropriedadesConcatenadas = String.Empty;
			Object[] valoresPropriedadesRefletidas = new Object[lista.Count()];
			Int32 indicePropriedade = 0;

			foreach (System.Reflection.PropertyInfo propertyInfo in lista)
			{
				nomesPropriedadesConcatenadas += ("{" + indicePropriedade.ToString() + "}|");
				valoresPropriedadesRefletidas[indicePropriedade] = propertyInfo.GetValue(this, null);
				indicePropriedade++;
			}

			return String.Format(nomesPropriedadesConcatenadas, valoresPropriedadesRefletidas).GetHashCode();
		}

		#endregion
	}
}
