using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// POCO com informção um resumo da posição de crédito
    /// </summary>
    public class PosicaoCredito
    {
        /// <summary>
        /// Identificador da posição de crédito
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Valor total de notas a prazo em aberto
        /// </summary>
        public virtual double ValorTotalNotasEmAberto { get; set; }

        /// <summary>
        /// Saldo de crédito para a venda a prazo deste pessoa/veículo
        /// </summary>
        public virtual double SaldoCreditoNotasPrazo { get; set; }

        /// <summary>
        /// Quantidade de notas a prazo em aberto
        /// </summary>
        public virtual int QtdNotasEmAberto { get; set; }

        /// <summary>
        /// Data que irá vencer a primeira nota a prazo parcelada
        /// </summary>
        public virtual DateTime DataVencimentoNotaMaisAntiga { get; set; }

        /// <summary>
        /// Valor total de cheques a prazo em aberto
        /// </summary>
        public virtual double ValorTotalChequesEmAberto { get; set; }

        /// <summary>
        /// Saldo de crédito no caso de cheques
        /// </summary>
        public virtual double SaldoCreditoCheques { get; set; }

        /// <summary>
        /// Quantidade de cheques em aberto
        /// </summary>
        public virtual int QtdChequesEmAberto { get; set; }

        /// <summary>
        /// Compares every public primitive, string and DateTime property, which here is all of
        /// them. Doubles are compared exactly, so totals that differ only by rounding are not
        /// equal.
        /// </summary>
        public override bool Equals(Object obj)
        {

            if (this == obj)
            {
                return true;
            }

            // The types must match exactly. An instance of a derived type never equals a base
            // instance.
            if ((obj == null) || (obj.GetType() != this.GetType()))
            {
                return false;
            }

            foreach (PropertyInfo propertyInfo in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).ToList())
            {
                Object objVal1 = propertyInfo.GetValue(this, null);
                Object objVal2 = propertyInfo.GetValue(obj, null);

                // Two nulls count as equal. A null on only one side means not equal.
                if (objVal1 != null && objVal2 != null)
                {
                    if (objVal1.Equals(objVal2))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if ((objVal1 == null && objVal2 != null) || (objVal1 != null && objVal2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hashes a string built from the properties sorted by name. For example,
        /// QtdChequesEmAberto 2 with QtdNotasEmAberto 1 contributes "...|2|...|1|...". The double
        /// and date values are formatted with the current culture.
        /// </summary>
        public override int GetHashCode()
        {
            IOrderedEnumerable<PropertyInfo> orderedProperties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).OrderBy(p => p.Name);

            String stringFormat = String.Empty;
            Object[] vlrProperties = new Object[orderedProperties.Count()];
            Int32 contadorTokenFormat = 0;
            foreach (PropertyInfo propertyInfo in orderedProperties)
            {
                stringFormat += "{" + contadorTokenFormat.ToString() + "}" + "|";
                vlrProperties[contadorTokenFormat] = propertyInfo.GetValue(this, null);
                contadorTokenFormat++;
            }

            return string.Format(stringFormat, vlrProperties).GetHashCode();
        }
    }
}
