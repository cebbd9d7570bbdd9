/*
 * Represents one instalment of a credit sale: the owning request, an optional bank slip, the due
 * date, document number, value, instalment number, status, share of the total and days until due.
 * Equals and GetHashCode treat two instalments as the same when all of their simple values agree,
 * including Id and the numeric status mirror. The Requisicao and Boleto references are ignored.
 */
namespace Melnorel.RenlaZa.Data
{
    using Iesi.Collections.Generic;
    using System;
    using System.Collections;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using System.Collections.Generic;

    /// <summary>
    /// Entidade <see cref="ParcelaCrediario"/>.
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
        /// Integer reference to the request, kept alongside the Requisicao object; only this
        /// number, not the object, takes part in equality.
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

        public virtual Melnorel.RenlaZa.Data.Enum.SituacoesNotaPrazo Situacao
        {
            get;
            set;
        }

        /// <summary>
        /// Cast mirror of Situacao. Because the enum is not primitive, this short is what equality
        /// and hashing see of the status.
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
        /// Both of these simple values are compared and hashed. Two instalments with the same due
        /// date and value but a different percentage or day count are therefore not equal.
        /// </summary>
        public virtual double PorcentagemValorTotalCrediario { get; set; }

        public virtual int DiasParaVencimento { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            bool result;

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

                // A pair of non-null values is compared with the value's own Equals. For doubles
                // such as Valor this is exact, so 10.0 and 10.000000001 differ.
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

            string objetoACalcularHashCode = string.Empty;
            object[] argumentosDoObjetoACalcularHashCode = new object[properties.Count()];
            int i = 0;

            foreach (PropertyInfo property in properties)
            {
                // Each selected property adds one "{n}|" slot. The ten selected properties here
                // give slots {0} to {9}, and the argument array, sized by Count(), holds exactly
                // ten values.
                objetoACalcularHashCode += "{" + i + "}|";
                argumentosDoObjetoACalcularHashCode[i] = property.GetValue(this, null);
                i++;
            }
            int result = string.Format(objetoACalcularHashCode, argumentosDoObjetoACalcularHashCode).GetHashCode();

            return result;
        }

    }
}
