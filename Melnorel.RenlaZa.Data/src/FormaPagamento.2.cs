/*
 * Describes a payment form with an order, a class and display texts for screen, ECF and fiscal
 * output, plus FormaPagamentoPadrao and ValorFormaTroco. FormaPagamento compares and hashes by
 * reflection over its primitive, string, DateTime and TimeSpan public properties. The getters are
 * called, so the fallback descriptions are the values compared. ValorFormaTroco turns a change
 * form into a short label.
 */
using System;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class FormaPagamento
    {
        /// <summary>
        /// The fields hold only what was set; the getters below substitute Descricao when they are
        /// blank.
        /// </summary>
        private string descricaoFiscal;
        private string descricaoECF;

        public virtual int Id { get; set; }
        public virtual int Ordem { get; set; }
        public virtual string Descricao { get; set; }

        public virtual ClassesFormaPagamento Classe { get; set; }
        public virtual short ClasseNumerica
        {
            get { return (short)this.Classe; }
            set { this.Classe = (ClassesFormaPagamento)value; }
        }

        public virtual string DescricaoApresentacaoTela { get; set; }

        public virtual string DescricaoECF
        {
            // A null, empty or whitespace-only value falls back to Descricao: descricaoECF "  "
            // with Descricao "Pix" returns "Pix".
            get { return descricaoECF == null || descricaoECF.Trim().Length == 0 ? this.Descricao : descricaoECF; }
            set { descricaoECF = value; }
        }
        public virtual string DescricaoFiscal
        {
            // Here Util.IsNullOrTrimEmpty decides blankness, and Descricao is returned when it
            // reports true.
            get { return Util.IsNullOrTrimEmpty(descricaoFiscal) ? this.Descricao : descricaoFiscal; }
            set { descricaoFiscal = value; }
        }

        public virtual Int32 HashCodePAFECF { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if ((object)obj == null || obj.GetType() != this.GetType())
                return false;

            // Classe is an enum and so not primitive; it is compared only through ClasseNumerica.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in props)
            {
                // Values come through the getters, so a form with descricaoFiscal null and
                // Descricao "Cartao" equals one with descricaoFiscal "Cartao" and the same
                // Descricao.
                var thisValue = property.GetValue(this, null);
                var objValue = property.GetValue(obj, null);

                if (thisValue != null && objValue != null)
                {
                    if (!thisValue.Equals(objValue))
                        return false;

                    continue;
                }

                if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
                    return false;
            }

            return true;

        }

        public override int GetHashCode()
        {
            // Same property set as Equals, ordered by name for a stable argument order.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                     .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new object[props.Count()];
            var x = 0;
            foreach (var property in props)
            {
                format += "{" + x + "}|";
                args[x] = property.GetValue(this, null);
                x++;
            }

            return String.Format(format, args).GetHashCode();
        }
    }

    /// <summary>
    /// Pairs a payment class with its chosen FormaPagamento; its members are not virtual and it
    /// keeps default reference equality.
    /// </summary>
    public class FormaPagamentoPadrao
    {
        public ClassesFormaPagamento Classe { get; set; }
        public FormaPagamento FormaPagamento { get; set; }
    }

    public class ValorFormaTroco
    {
        public FormasTroco Forma { get; set; }
        public Double Valor { get; set; }

        public string DescricaoForma
        {
            get
            {
                // Starts empty, so a FormasTroco value with no case below yields an empty label.
                var str = string.Empty;
                switch(this.Forma)
                {
                    case FormasTroco.Dinheiro:
                        str = "Dinheiro";
                        break;
                    case FormasTroco.ChequeProprio:
                        str = "Cheque Prop.";
                        break;
                    case FormasTroco.ChequeTerceiro:
                        str = "Cheque Terc.";
                        break;
                    case FormasTroco.HaverCliente:
                        str = "Haver";
                        break;
                }

                return str;
            }
        }
    }
}
