/*
 * Represents one payment-type amount in a cash session and derives the type id, whether the type
 * is credit or debit, and a WPF brush for display from the linked TipoModalidadeCaixa. Equals
 * compares, by reflection, the primitive and string-like public properties: Id, Valor and the
 * three derived values. So Caixa is never compared, and the type only through its id and nature.
 * GetHashCode first reads the global CacheDados.ExibindoGridModalidadesCaixa flag at each call and
 * falls back to the value-based hash only when that flag is off or no positive id is available.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

namespace Melnorel.RenlaZa.Data
{
    public class ModalidadeCaixa
    {
        public virtual int Id { get; set; }
        public virtual TipoModalidadeCaixa TipoModalidadeCaixa { get; set; }
        public virtual Caixa Caixa { get; set; }
        public virtual Double Valor { get; set; }

        public virtual int IdTipoModalidadeCaixa
        {
            get
            {
                // 0 stands for "no type" when the link is null.
                return this.TipoModalidadeCaixa != null ? this.TipoModalidadeCaixa.Id : 0;
            }
        }

        public virtual Boolean Credito
        {
            get
            {
                // Credito and Debito are both false without a type, so a row can be neither.
                if (this.TipoModalidadeCaixa != null)
                {
                    return this.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.Credito;
                }
                else
                {
                    return false;
                }
            }
        }

        public virtual Boolean Debito
        {
            get
            {
                if (this.TipoModalidadeCaixa != null)
                {
                    return this.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.Debito;
                }
                else
                {
                    return false;
                }
            }
        }

        public virtual Brush Forecolor
        {
            get
            {
                // Anything that is not credit, including debit and rows without a type, is painted
                // red.
                return Credito ? Brushes.Blue : Brushes.Red;
            }
        }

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

            // Forecolor is a Brush and is filtered out, so display colour never affects equality.
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             select p;

            foreach (PropertyInfo property in properties)
            {
                var val1 = property.GetValue(this, null);

                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!object.Equals(val1, val2))
                    {
                        return false;
                    }
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                {
                    return false;
                }
            }
            return true;
        }
        public override int GetHashCode()
        {
            /*
             * Verifica se se devem chavear as ModalidadeCaixa pelas propriedades que o caracterizam como única, que poderia resultar em apenas uma
             * linha para cada Caixa/TipoModalidadeCaixa resultando na soma dos valores. Usado na gride de Modalidades do Caixa
             */

            if (CacheDados.ExibindoGridModalidadesCaixa)
            {
                // A saved row's hash is its Id itself, so Id 12 hashes to 12.
                if (Id > 0)
                    return Id;

                // An unsaved row hashes by payment type, provided it has a positive id, as Equals
                // ignores the session. Otherwise it falls through to the value-based hash.
                if (TipoModalidadeCaixa != null && TipoModalidadeCaixa.Id > 0)
                {
                    // The type id is turned into text before hashing, so type 3 hashes like the
                    // string "3".
                    return string.Format("{0}", TipoModalidadeCaixa.Id).GetHashCode();
                }
            }

            // Names sort as Credito, Debito, Id, IdTipoModalidadeCaixa, Valor; a credit row with
            // Id 0, type 3 and Valor 10.5 formats as "True|False|0|3|10.5|", with the decimal
            // separator taken from the current culture.
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             orderby p.Name ascending
                             select p;
            var mask = string.Empty;
            var values = new object[properties.Count()];
            int index = 0;
            foreach (PropertyInfo property in properties)
            {
                mask += "{" + index + "}|";
                values[index] = property.GetValue(this, null);
                index++;
            }
            return string.Format(mask, values).GetHashCode();
        }
    }
}
