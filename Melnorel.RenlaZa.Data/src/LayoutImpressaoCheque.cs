/*
 * Holds the print positions for one bank's cheque layout: a Y/X pair for the amount, the two
 * written-out amount lines (each with a length), the payee, city, day, month, year and note, plus
 * the line count and the continuous-form flag. Equals and GetHashCode compare layouts by value,
 * reading by reflection every public property whose type is primitive, string, DateTime or
 * TimeSpan, so the Banco reference is never part of the comparison.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class LayoutImpressaoCheque
    {
        public virtual int Id { get; set; }
        public virtual Banco Banco { get; set; }
        public virtual string Descricao { get; set; }
        public virtual bool FormularioContinuo { get; set; }
        public virtual short NumeroLinhas { get; set; }
        public virtual short ValorY { get; set; }
        public virtual short ValorX { get; set; }
        public virtual short Extenso1Y { get; set; }
        public virtual short Extenso1X { get; set; }
        public virtual short Extenso1Tamanho { get; set; }
        public virtual short Extenso2Y { get; set; }
        public virtual short Extenso2X { get; set; }
        public virtual short Extenso2Tamanho { get; set; }
        public virtual short NominalY { get; set; }
        public virtual short NominalX { get; set; }
        public virtual short CidadeY { get; set; }
        public virtual short CidadeX { get; set; }
        public virtual short DiaY { get; set; }
        public virtual short DiaX { get; set; }
        public virtual short MesY { get; set; }
        public virtual short MesX { get; set; }
        public virtual short AnoY { get; set; }
        public virtual short AnoX { get; set; }
        public virtual short ObservacaoY { get; set; }
        public virtual short ObservacaoX { get; set; }
        public virtual DateTime DataInclusao { get; set; }

        public override bool Equals(Object obj)
        {
            if (this == obj)
                return true;
            // Objects of a different runtime type are never equal, even if every value matches.
            if ((obj == null) || (obj.GetType() != this.GetType()))
                return false;

            // The filter keeps numeric, bool, string and DateTime properties, including Id and
            // DataInclusao, and leaves out Banco.
            var properties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType));

            foreach (var prop in properties)
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);
                // Two nulls count as equal; a null on only one side makes the objects differ.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The same property filter as Equals keeps the two consistent; sorting by name fixes
            // the order so equal objects build the same string.
            var properties =
                GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                .OrderBy(p => p.Name);
            var format = string.Empty;
            var vals = new object[properties.Count()];

            int i = 0;
            foreach (var prop in properties)
            {
                // Builds a pattern such as "{0}|{1}|" with one slot per property, so the formatted
                // values are separated by bars before hashing.
                format += "{" + i + "}|";
                vals[i] = prop.GetValue(this, null);
                i++;
            }

            // Null values format as empty text, so the hash is taken from the whole bar-joined
            // string of values.
            return string.Format(format, vals).GetHashCode();
        }

    }
}
