/*
 * Holds one row of a table that links ECF brand, model and firmware ids to their reference and
 * table descriptions, with value equality by reflection. Equals and GetHashCode read every public
 * property typed as primitive, string, DateTime or TimeSpan. Short is primitive, so all nine
 * properties take part, the three short ids included.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TabelaNacionalCodigosECF
    {
        public virtual int Id { get; set; }
        public virtual short ID_Marca { get; set; }
        public virtual short ID_Modelo { get; set; }
        public virtual short ID_Versao_Firmware { get; set; }
        public virtual string DescricaoMarca { get; set; }
        public virtual string DescricaoModeloReferencia { get; set; }
        public virtual string DescricaoModeloTabela { get; set; }
        public virtual string VersaoFirmwareReferencia { get; set; }
        public virtual string VersaoFirmwareTabela { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo thisProperty in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object thisValue = thisProperty.GetValue(this, null);
                object objValue = thisProperty.GetValue(obj, null);

                // A boxed short's Equals returns false against a boxed int, but both values here
                // come from the same short property, so their types always match.
                if ((thisValue != null && objValue != null))
                {
                    if (!thisValue.Equals(objValue))
                    {
                        return false;
                    }
                }
                else if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
                {
                    return false;
                }
            }

            // This is reached only when no compared property differed.
            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var format = String.Empty;
            var values = new object[properties.Count()];
            var i = 0;

            foreach (var property in properties)
            {
                // Each property gets one slot, so nine properties give the format
                // "{0}|{1}|...|{8}|", and a null string fills its slot with empty text.
                format += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }

            // String.GetHashCode then reduces the joined text to an int, so different rows can
            // share a hash, but equal rows always share one.
            return String.Format(format, values).GetHashCode();
        }
    }
}
