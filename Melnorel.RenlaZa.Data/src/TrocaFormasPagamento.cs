/*
 * Holds one payment-method exchange at a register: the total, the payments made against it, the
 * change items, the fiscal device and customer context, and status flags. SaldoAPagar works out
 * the balance still owed from ValorTotal and Pagamentos. ObterPessoaResponsavelOperacao picks the
 * responsible person from Conveniado or Cliente. Equality and hashing use reflection over the
 * simple-typed public properties, and these include the computed SaldoAPagar, so comparing or
 * hashing two instances also walks their payment sets. The constructor creates both sets, so a new
 * instance starts with empty sets rather than null ones.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
	public class TrocaFormasPagamento
	{
		#region Propriedades

		public virtual int Id { get; set; }
		public virtual Caixa Caixa { get; set; }
		public virtual DateTime DataHoraCPU { get; set; }
		public virtual int NumeroCOO { get; set; }
		public virtual double ValorTotal { get; set; }
		public virtual Iesi.Collections.Generic.ISet<Pagamento> Pagamentos { get; set; }
		public virtual Iesi.Collections.Generic.ISet<ItemTrocoOperacao> ItensTroco { get; set; }
        public virtual bool CanceladaPeloUsuario { get; set; }
		public virtual bool OcorreuErro { get; set; }
		public virtual bool EmitiuComprovanteRecebimentoNaoFiscalEspecifico { get; set; }
		public virtual bool EmAndamento { get; set; }
		public virtual ECF ECF { get; set; }
		public virtual DateTime DataMovimentoECF { get; set; }
		public virtual Cliente Cliente { get; set; }
		public virtual Conveniado Conveniado { get; set; }
		public virtual Veiculo Veiculo { get; set; }
		public virtual string PlacaVeiculo { get; set; }
		public virtual string MarcaVeiculo { get; set; }
		public virtual string Motorista { get; set; }
		public virtual int Kilometragem { get; set; }
		public virtual int Horimetro { get; set; }
		public virtual string CPF_CNPJ_Cliente { get; set; }
		public virtual bool BloquearPagamentoCheque { get; set; }

		public virtual HaverAdiantamento HaverGerado { get; set; }
        public virtual Funcionario Funcionario { get; set; }
		#endregion

		#region Propriedades Complementares

		/// <summary>
		/// Returns what is still owed and is never negative. It gives 0 when ValorTotal is zero or
		/// less; otherwise it subtracts each payment's Valor from ValorTotal and rounds to two
		/// decimals after every step, so floating-point residue cannot build up. Example: a total
		/// of 100.00 with payments of 30.10 and 50.05 gives 69.90 and then 19.85; a single payment
		/// of 120.00 would give -20.00, which the final check turns into 0.
		/// </summary>
		public virtual double SaldoAPagar
		{
			get
			{
				if (ValorTotal <= 0) return 0;
				double saldoaPagar = ValorTotal;
				// Pagamentos is read on every call, so the set must be non-null whenever
				// ValorTotal is above zero.
				foreach (Pagamento pagto in Pagamentos)
				{
					saldoaPagar = Math.Round(saldoaPagar - pagto.Valor, 2);
				}
				if (saldoaPagar <= 0) return 0;
				return saldoaPagar;
			}
		}

		/// <summary>
		/// Conveniado wins when both are set. A reference whose Id is zero or less counts as
		/// absent, so an unsaved Conveniado falls through to Cliente, and the result is null when
		/// neither has a positive Id.
		/// </summary>
		public virtual Pessoa ObterPessoaResponsavelOperacao
		{
			get
			{
				if (this.Conveniado != null && this.Conveniado.Id > 0) return this.Conveniado;
				else if (this.Cliente != null && this.Cliente.Id > 0) return this.Cliente;
				else return null;
			}
        }
		#endregion

		#region Construtor
		/// <summary>
		/// OrderedSet keeps payments and change items in insertion order, and SaldoAPagar has a set
		/// to iterate from the moment the object is built.
		/// </summary>
		public TrocaFormasPagamento()
		{
			this.ItensTroco = new Iesi.Collections.Generic.OrderedSet<ItemTrocoOperacao>();
			this.Pagamentos = new Iesi.Collections.Generic.OrderedSet<Pagamento>();
        }
		
        #endregion

        #region Sobrescritas de Comparação 
        /// <summary>
        /// Equal only for the same runtime type with matching primitive, String, DateTime and
        /// TimeSpan properties. Id and SaldoAPagar are compared; entity references, both sets and
        /// ObterPessoaResponsavelOperacao are skipped.
        /// </summary>
        public override bool Equals(object obj) {
            if(this == obj)
                return true;

            if(obj == null || obj.GetType() != this.GetType())
                return false;

            PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Instance | 
  					                                                  BindingFlags.Public);

            var propertiesToCompare = properties.Cast<PropertyInfo>()
                                                .Where(p => p.PropertyType.IsPrimitive || 
                                                               (new Type[] { typeof(String), 
                                                                             typeof(DateTime), 
                                                                             typeof(TimeSpan) 
                                                               }).Contains(p.PropertyType));

            foreach(PropertyInfo prop in propertiesToCompare) {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                if(value1 != null && value2 != null) {
                    if(!value1.Equals(value2))
                        return false;
                }
                else if( value1 == null && value2 != null || 
                        value1 != null && value2 == null) {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode() {
            var propertiesToCompare = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                                .Cast<PropertyInfo>()
                                                .Where(p => p.PropertyType.IsPrimitive || 
                                                             (new Type[] { typeof(String), 
                                                                             typeof(DateTime), 
                                                                             typeof(TimeSpan) 
                                                               }).Contains(p.PropertyType))
                                                .OrderBy(p => p.Name);

            string hashCodePattern = String.Empty;
            object[] propValues = new object[propertiesToCompare.Count()];
            int countProps = 0;

            foreach(var prop in propertiesToCompare)
            {
                hashCodePattern += "{" + countProps + "}|";
                propValues[countProps] = prop.GetValue(this, null);
                countProps++;
            }

            // Builds a pattern such as "{0}|{1}|..." over the same properties sorted by name, so
            // the order is stable. It fills the pattern with the current values, where null
            // becomes empty text, and hashes the result, so equal instances hash alike.
            return String.Format(hashCodePattern, propValues).GetHashCode();
        }

		#endregion
	
	}
}
