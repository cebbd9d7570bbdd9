/*
 * Models a Requisicao linked to a Cliente, Conveniado, Extrato and NFModelo1 note, together with
 * its ParcelaCrediario installments and a bindable list type for them. Requisicao keeps its
 * parcels in a set, and each parcel points back to its Requisicao. Both classes compare and hash
 * by reflection over public primitive, string, DateTime and TimeSpan properties. Those links are
 * therefore skipped, and comparing a requisition never walks into its parcels or back. Situacao is
 * kept as an enum with an Int16 twin in both classes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Equality covers Id, Placa, NumeroPDV, the three dates, Valor, EmpresaId, PFWinId and
    /// SituacaoNumerica. It does not cover Cliente, Conveniado, Extrato, NotaFiscal,
    /// DetalhePagamentoNotaPrazo or Parcelas.
    /// </summary>
    public class Requisicao
    {
        public virtual int Id
        {
            get;
            set;
        }

        public virtual Cliente Cliente
        {
            get;
            set;
        }

        public virtual Conveniado Conveniado
        {
            get;
            set;
        }

        public virtual Extrato Extrato
        {
            get;
            set;
        }

        public virtual NFModelo1 NotaFiscal
        {
            get;
            set;
        }

        public virtual string Placa
        {
            get;
            set;
        }

        public virtual Int16 NumeroPDV
        {
            get;
            set;
        }

        public virtual DateTime DataMovimento
        {
            get;
            set;
        }

        public virtual DateTime DataFechamento
        {
            get;
            set;
        }

        public virtual DateTime DataInclusao
        {
            get;
            set;
        }

        public virtual Double Valor
        {
            get;
            set;
        }

        public virtual Int32 EmpresaId
        {
            get;
            set;
        }

        public virtual int PFWinId
        {
			get;
			set;
		}

		public virtual DetalhePagamentoNotaPrazo DetalhePagamentoNotaPrazo
		{
			get;
			set;
		}

		public virtual SituacoesNotaPrazo Situacao
		{
			get;
			set;
		}

		/// <summary>
		/// Both accessors go through Situacao. The setter casts any short without checking it
		/// against the SituacoesNotaPrazo members.
		/// </summary>
		public virtual Int16 SituacaoNumerica
		{
			get
			{
				return (Int16)Situacao;
			}
			set
			{
				Situacao = (SituacoesNotaPrazo)value;
			}
		}

		/// <summary>
		/// ParcelaCrediario hashes by its own scalar values. A parcel whose compared fields change
		/// after it joins this set then hashes differently from when it was added.
		/// </summary>
		public virtual Iesi.Collections.Generic.ISet<ParcelaCrediario> Parcelas
		{
			get;
			set;
		}
		
		public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            var objType = this.GetType();
            // Object links, the enum Situacao and the Parcelas set fail this filter. Only scalar
            // values and the Situacao twin are compared.
            foreach (var prop in objType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);
                // Placa is the only property that can be null here. Two null plates count as
                // equal.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 == null && val2 != null || val1 != null && val2 == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Joins the ten scalar values in name order and hashes the result, so it agrees with
        /// Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var type = this.GetType();
            var propriedades = type
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                .OrderBy(x => x.Name);

            var formatter = string.Empty;
            var campos = new object[propriedades.Count()];
            var count = 0;
            foreach (var val in propriedades)
            {
                formatter += string.Format("{{{0}}}|", count);
                campos[count] = val.GetValue(this, null);
                count++;
            }
            // Slot order is DataFechamento, DataInclusao, DataMovimento, EmpresaId, Id, NumeroPDV,
            // PFWinId, Placa, SituacaoNumerica, Valor. A null Placa formats as empty.
            return string.Format(formatter, campos).GetHashCode();
        }
    }

    /// <summary>
    /// One installment of a Requisicao. It holds its own due date, value, number and situation,
    /// plus a plain int RequisicaoPFWinId next to the Requisicao link.
    /// </summary>
    public class ParcelaCrediario
    {
        public virtual int Id
        {
            get;
            set;
        }

        public virtual Requisicao Requisicao
        {
            get;
            set;
        }

        public virtual Boleto Boleto
        {
            get;
            set;
        }

        public virtual DateTime DataVencimento
        {
            get;
            set;
        }

        public virtual string NumeroDocumento
        {
            get;
            set;
        }

        public virtual Double Valor
        {
            get;
            set;
        }

        public virtual Int32 EmpresaId
        {
            get;
            set;
        }

        /// <summary>
        /// A plain int, so unlike the Requisicao reference it does take part in equality and
        /// hashing.
        /// </summary>
        public virtual int RequisicaoPFWinId
        {
            get;
            set;
        }
      
        public virtual int NumeroParcela
        {
            get;
            set;
        }

        public virtual SituacoesNotaPrazo Situacao
        {
            get;
            set;
        }

        /// <summary>
        /// Numeric twin of Situacao. It is the only path by which the situation enters equality.
        /// </summary>
        public virtual Int16 SituacaoNumerica
        {
            get
            {
                return (Int16)Situacao;
            }
            set
            {
                Situacao = (SituacoesNotaPrazo)value;
            }
        }

        /// <summary>
        /// A double, compared exactly through Double.Equals like Valor.
        /// </summary>
        public virtual double PorcentagemValorTotalCrediario
        {
            get;
            set;
        }

        public virtual int DiasParaVencimento
        {
            get;
            set;
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            var objType = this.GetType();
            // Requisicao and Boleto are skipped, so comparing two parcels never loads or compares
            // their requisitions.
            foreach (var prop in objType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 == null && val2 != null || val1 != null && val2 == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Joins the ten scalar values in name order and hashes the result, so it agrees with
        /// Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var type = this.GetType();
            var propriedades = type
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                .OrderBy(x => x.Name);

            var formatter = string.Empty;
            var campos = new object[propriedades.Count()];
            var count = 0;
            foreach (var val in propriedades)
            {
                formatter += string.Format("{{{0}}}|", count);
                campos[count] = val.GetValue(this, null);
                count++;
            }
            // Slots run DataVencimento, DiasParaVencimento, EmpresaId, Id, NumeroDocumento,
            // NumeroParcela, PorcentagemValorTotalCrediario, RequisicaoPFWinId, SituacaoNumerica,
            // Valor.
            return string.Format(formatter, campos).GetHashCode();
        }
    }

    /// <summary>
    /// Adds nothing to BindingList&lt;ParcelaCrediario&gt; and only names that list type. The base
    /// list raises ListChanged as items are added, removed or replaced.
    /// </summary>
    public class ListaParcelasCrediario : BindingList<ParcelaCrediario>
    {
    }
}
