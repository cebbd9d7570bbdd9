/*
 * Holds one item of a NotaFiscalAcobertamentoCupomPendente, linked to an AbastecimentoAutomacao,
 * Combustivel and Bico, with quantity, unit price and total. CodigoFiscal and Descricao are
 * derived from the fuel. Because they are string properties, the reflective Equals and GetHashCode
 * include them along with Id, NumeroItem and the three amounts, while every reference property is
 * ignored.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
   public class ItemNotaFiscalAcobertamentoCupomPendente
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual NotaFiscalAcobertamentoCupomPendente NotaFiscalAcobertamentoCupomPendente { get; set; }
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual int NumeroItem { get; set; }
        public virtual double Quantidade { get; set; }
        public virtual double PrecoUnitario { get; set; }
        public virtual double ValorTotal { get; set; }
        /// <summary>
        /// Only a fuel with an Id above 0 yields a code, looked up in CacheDados as an
        /// AbastecimentoAutomacao item. A null fuel, or one with Id 0 or less, gives an empty
        /// string.
        /// </summary>
        public virtual string CodigoFiscal
        {
            get
            {
                if (Combustivel != null && Combustivel.Id > 0)
                {
                    return CacheDados.ObterCodigoFiscalItem(Enum.TiposEntidadeItemVenda.AbastecimentoAutomacao, Combustivel);
                }

                return string.Empty;
            }
        }

        public virtual string Descricao
        {
            get
            {
                // Uses the same fuel test as CodigoFiscal, so an item has either both a code and a
                // description or neither.
                if (this.Combustivel != null && this.Combustivel.Id > 0)
                {
                    return this.Combustivel.Descricao;
                }

                return string.Empty;
            }
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Compares by value: the same reference is equal, null or another runtime type is not, and
        /// then each primitive, string, DateTime or TimeSpan property must match. Because
        /// CodigoFiscal is among those properties, every comparison calls CacheDados for both
        /// items.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            foreach (PropertyInfo propInfo in from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance) where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) select p)
            {
                object valor1 = propInfo.GetValue(this, null);
                object valor2 = propInfo.GetValue(obj, null);

                if (valor1 != null && valor2 != null)
                {
                    if (!valor1.Equals(valor2))
                    {
                        return false;
                    }
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Hashes a string built from the same properties sorted by name: CodigoFiscal, Descricao,
        /// Id, NumeroItem, PrecoUnitario, Quantidade and ValorTotal fill {0}| to {6}|. An item with
        /// no fuel, Id 5 and NumeroItem 1 starts as "||5|1|".
        /// </summary>
        public override int GetHashCode()
        {
            var properties = from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                             where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                             orderby p.Name
                             select p;

            string format = string.Empty;
            object[] args = new object[properties.Count()];
            int counter = 0;

            foreach (PropertyInfo propInfo in properties)
            {
                format += "{" + counter + "}|";
                args[counter] = propInfo.GetValue(this, null);
                counter++;
            }

            return String.Format(format, args).GetHashCode(); ;
        }
        #endregion
    }
}
