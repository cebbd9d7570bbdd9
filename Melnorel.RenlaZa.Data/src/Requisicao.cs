/*
 * Records a credit sale made at a till: the customer or partner account it is charged to, the
 * vehicle plate, the till number, the movement, closing and entry dates, the total value, the
 * status and its set of instalments. Associations such as Cliente, Extrato, NotaFiscal and the
 * instalment set are left out of equality. Equality looks only at simple values: the ints, short,
 * double, strings and dates, plus the numeric status mirror. GetHashCode builds its text from
 * those same values, so equal instances hash alike.
 */
namespace Melnorel.RenlaZa.Data
{
    using System.Collections;
    using System.Collections.Generic;
    using Iesi.Collections.Generic;
    using System;
    using System.Data;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Entidade <see cref="Requisicao"/>.
    /// </summary>
    public class Requisicao
    {
        /// <summary>
        /// Identificador
        /// </summary>
        public virtual int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Cliente
        /// </summary>
        public virtual Cliente Cliente
        {
            get;
            set;
        }

        /// <summary>
        /// Conveniado (no Posto Fiscal)
        /// </summary>
        public virtual Conveniado Conveniado
        {
            get;
            set;
        }

        /// <summary>
        /// Extrato
        /// </summary>
        public virtual Extrato Extrato
        {
            get;
            set;
        }

        /// <summary>
        /// Nota Fiscal
        /// </summary>
        public virtual NFModelo1 NotaFiscal
        {
            get;
            set;
        }

        /// <summary>
        /// Required. Placa do veículo.
        /// </summary>
        public virtual string Placa
        {
            get;
            set;
        }

        /// <summary>
        /// <para>Número do Ponto de Venda (caixa) onde foi efetuada a venda.</para>
        /// <para>Cada CF possui um valor único que identifica seu ponto de venda.</para>
        /// </summary>
        public virtual short NumeroPDV
        {
            get;
            set;
        }

        /// <summary>
        /// Data do movimento da venda.
        /// </summary>
        public virtual DateTime DataMovimento
        {
            get;
            set;
        }

        /// <summary>
        /// Data e hora do fechamento da venda.
        /// </summary>
        public virtual DateTime DataFechamento
        {
            get;
            set;
        }

        /// <summary>
        /// Data e hora do registro da venda.
        /// </summary>
        public virtual DateTime DataInclusao
        {
            get;
            set;
        }

        /// <summary>
        /// Valor total da venda.
        /// </summary>
        public virtual double Valor
        {
            get;
            set;
        }

        /// <summary>
        /// Empresa.
        /// </summary>
        public virtual int EmpresaId
        {
            get;
            set;
        }

        /// <summary>
        /// PFWin.
        /// </summary>
        public virtual int PFWinId
        {
            get;
            set;
        }
        public virtual DetalhePagamentoNotaPrazo DetalhePagamentoNotaPrazo { get; set; }

        /// <summary>
        /// The status enum is not a primitive type, so Equals and GetHashCode skip it; its state
        /// takes part in them through SituacaoNumerica instead.
        /// </summary>
        public virtual Melnorel.RenlaZa.Data.Enum.SituacoesNotaPrazo Situacao
        {
            get;
            set;
        }

        /// <summary>
        /// Short mirror of Situacao, read and written by casting. A number with no matching enum
        /// member is still stored and read back unchanged. Both properties share one backing value,
        /// so assigning either one changes the other.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get
            {
                return (short)Situacao;
            }
            set
            {
                Situacao = (Enum.SituacoesNotaPrazo)value;
            }
        }

        /// <summary>
        /// Instalments of this sale; each ParcelaCrediario carries a Requisicao reference of its
        /// own. This class neither compares nor hashes the set.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ParcelaCrediario> Parcelas
        {
            get;
            set;
        }

        #region Object Overrides

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            bool result;

            // Only an object of exactly the same runtime type can be equal; anything else,
            // including null, returns false before reflection runs.
            if (obj == null || obj.GetType() != GetType())
            {
                result = false;
                return result;
            }

            IEnumerable<PropertyInfo> properties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new [] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType));

            foreach (PropertyInfo property in properties)
            {
                object value1 = property.GetValue(this, null);
                object value2 = property.GetValue(obj, null);

                // Values are compared with their own Equals, so Valor must match exactly as a
                // double and the dates must match to the tick.
                if (value1 != null && value2 != null)
                {
                    if (!value1.Equals(value2))
                    {
                        result = false;
                        return result;
                    }
                }
                else if (value1 == null && value2 != null || value1 != null && value2 == null)
                {
                    result = false;
                    return result;
                }
            }

            result = true;

            return result;
        }

        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> properties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new [] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            // Properties are ordered by name so the format text is stable. For example, Placa
            // "ABC1234" and NumeroPDV 3 land in their alphabetical slots of "{0}|{1}|...". A null
            // Placa formats as an empty slot. DateTime and double values are rendered with the
            // current culture.
            string objetoACalcularHashCode = string.Empty;
            object[] argumentosDoObjetoACalcularHashCode = new object[properties.Count()];
            int i = 0;

            foreach (PropertyInfo property in properties)
            {
                objetoACalcularHashCode += "{" + i + "}|";
                argumentosDoObjetoACalcularHashCode[i] = property.GetValue(this, null);
                i++;
            }
            int result = string.Format(objetoACalcularHashCode, argumentosDoObjetoACalcularHashCode).GetHashCode();

            return result;
        }

        #endregion

    }
}
