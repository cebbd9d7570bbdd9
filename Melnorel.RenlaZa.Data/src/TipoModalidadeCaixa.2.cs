/*
 * Describes a cash modality type with a description, a financial nature and a used flag. The
 * nature is held as an enum and exposed both as a short and as a one-letter code. Equals and
 * GetHashCode compare by reflection over public properties of primitive, string, DateTime or
 * TimeSpan type. The enum property is excluded, but its short and letter forms are included, so
 * the nature still takes part.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class TipoModalidadeCaixa
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual Enum.NaturezasFinanceiras NaturezaFinanceira { get; set; }
        /// <summary>
        /// Casts both ways between the enum and its short value; the setter accepts any short,
        /// including values with no named member.
        /// </summary>
        public virtual short NaturezaFinanceiraNumerica
        {
            get
            {
                return (short)NaturezaFinanceira;
            }

            set
            {
                NaturezaFinanceira = (Enum.NaturezasFinanceiras)value;
            }
        }
        public virtual bool Utilizado { get; set; }

        public TipoModalidadeCaixa()
        {
        }

        /// <summary>
        /// Only Debito maps to "D"; every other nature, named or not, maps to "C".
        /// </summary>
        public virtual string DescricaoNatureza
        {
            get
            {
                if (NaturezaFinanceira == Enum.NaturezasFinanceiras.Debito) return "D";
                else return "C";
            }
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return (true);
            else if (obj == null || obj.GetType() != GetType())
                return (false);

            // The properties compared are Id, Descricao, NaturezaFinanceiraNumerica, Utilizado and
            // DescricaoNatureza, so the nature is checked in two forms.
            var instanceProps = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in instanceProps)
            {
                object obj1Value = prop.GetValue(this, null);
                object obj2Value = prop.GetValue(obj, null);

                if (obj1Value != null && obj2Value != null)
                {
                    if (!obj1Value.Equals(obj2Value))
                        return false;
                    else
                        continue;
                }
                else if (obj1Value == null && obj2Value != null)
                {
                    return false;
                }
                else if (obj1Value != null && obj2Value == null)
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string format = string.Empty;

            object[] values = new Object[properties.Count()];

            int counter = 0;

            foreach (var prop in properties)
            {
                // Name order is Descricao, DescricaoNatureza, Id, NaturezaFinanceiraNumerica,
                // Utilizado; with Descricao "Cx", a Debito nature of numeric value n, Id 2 and
                // Utilizado true the string is "Cx|D|2|n|True|".
                format += "{" + counter.ToString() + "}|";
                values[counter] = prop.GetValue(this, null);
                counter++;
            }

            return string.Format(format, values).GetHashCode();
        }
    }
}
