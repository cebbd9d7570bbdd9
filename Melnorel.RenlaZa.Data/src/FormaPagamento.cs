/*
 * Describes a payment method with an order, a class and several labels. The ECF and fiscal labels
 * fall back to Descricao when left blank. IsAPrazo is derived from the class alone. Equals and
 * GetHashCode compare the simple-valued public properties through their getters, so the fallback
 * labels are compared as returned rather than as stored.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	public class FormaPagamento
	{
        #region Atributos

        /// <summary>
        /// Backing fields for the two labels that have a fallback. They may hold null or blank
        /// text, which the getters replace with Descricao.
        /// </summary>
        private string descricaoFiscal, descricaoECF;

        #endregion

        #region Properties

        public virtual int Id { get; set; }

        public virtual int Ordem { get; set; }

        public virtual string Descricao { get; set; }

        public virtual ClassesFormaPagamento Classe { get; set; }

        /// <summary>
        /// Short view of Classe for the equality methods, which skip enum properties. Setting it
        /// replaces Classe.
        /// </summary>
        public virtual short ClasseNumerica
        {
            get { return (short)Classe; }
            set { Classe = (ClassesFormaPagamento)value; }
        }

        public virtual string DescricaoApresentacaoTela { get; set; }

        public virtual string DescricaoECF
        {
            // Returns Descricao when the stored label is null, empty or only whitespace. For
            // example, descricaoECF "  " with Descricao "Cartao" yields "Cartao".
            get { return String.IsNullOrEmpty(descricaoECF) || descricaoECF.Trim().Length == 0 ? Descricao : descricaoECF; }
            set { descricaoECF = value; }
        }

        public virtual string DescricaoFiscal
        {
            // Same fallback to Descricao, decided here by Util.IsNullOrTrimEmpty on the
            // stored value.
            get { return Util.IsNullOrTrimEmpty(descricaoFiscal) ? Descricao : descricaoFiscal; }
            set { descricaoFiscal = value; }
        }

        public virtual Boolean IsAPrazo
        {
            get
            {
                // True only for CartaFrete, Crediario and NotaPrazo; every other class gives
                // false.
                return Classe == ClassesFormaPagamento.CartaFrete || 
                        Classe == ClassesFormaPagamento.Crediario || 
                        Classe == ClassesFormaPagamento.NotaPrazo;
            }
        }

        public virtual int HashCodePAFECF { get; set; }
        #endregion

        #region HashCode e Equals

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if ((obj == null) || (obj.GetType() != GetType()))
                return false;

            PropertyInfo[] props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var p in props
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                var valorUm = p.GetValue(this, null);
                var valorDois = p.GetValue(obj, null);

                if (valorUm != null && valorDois != null)
                {
                    if (!valorUm.Equals(valorDois))
                        return false;
                }
                else if (valorUm == null && valorDois != null || valorUm != null && valorDois == null)
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The hash text uses the same qualifying properties as Equals, ordered by name. It
            // therefore includes IsAPrazo, ClasseNumerica, HashCodePAFECF and the labels after
            // fallback.
            var propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan)}).Contains(p.PropertyType)).OrderBy(p => p.Name);
            var s = String.Empty;
            var d = new object[propriedades.Count()];

            var i = 0;
            foreach (var propriedade in propriedades)
            {
                s += "{" + i + "}|";
                d[i] = propriedade.GetValue(this, null);
                i++;
            }

            return String.Format(s, d).GetHashCode();
        }

        #endregion
    }
}
