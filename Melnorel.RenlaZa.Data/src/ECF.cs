/*
 * Describes a fiscal printer with its numbers, firmware details, timestamps and flags, and
 * compares printers by every one of its properties. All nineteen are primitive, string or
 * DateTime, so Equals needs every value, the Id and the timestamps included, to match, and
 * GetHashCode folds all nineteen into one formatted string.
 */
using System.Linq;
namespace Melnorel.RenlaZa.Data
{
    public class ECF
    {
        public virtual int Id { get; set; }
        /// <summary>
        /// short is a primitive type, so the short numbers take part just like the ints.
        /// </summary>
        public virtual short NumeroECF { get; set; }
        public virtual string NomeFabricante { get; set; }
        public virtual string Modelo { get; set; }
        public virtual string Tipo { get; set; }
        public virtual string NumeroSerie { get; set; }
        public virtual string VersaoFirmware { get; set; }
        public virtual string CodigoNacional { get; set; }
        /// <summary>
        /// DateTime.Equals compares ticks and ignores Kind, so a local value and a UTC value with
        /// the same ticks are equal.
        /// </summary>
        public virtual System.DateTime DataHoraGravacaoFirmware { get; set; }
        public virtual System.DateTime DataHoraGravacaoUsuario { get; set; }
        public virtual string IndicadorMFAdicional { get; set; }
        public virtual short NumeroUsuario { get; set; }
        public virtual short IdFabricante { get; set; }
        public virtual short ContadorReinicioOperacao { get; set; }
        public virtual System.DateTime DataMovimento { get; set; }
        public virtual System.DateTime DataHoraSincronismoDados { get; set; }
        public virtual bool VerificouCadastrosECF { get; set; }
        public virtual bool Convenio0909 { get; set; }
        public virtual int HashCodePAFECF { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var selProperties =
                from p in properties.Cast<System.Reflection.PropertyInfo>()
                where p.PropertyType.IsPrimitive || new[]
                {
                    typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)
                }.Contains(p.PropertyType)
                select p;

            foreach (var propertyInfo in selProperties)
            {
                var value = propertyInfo.GetValue(this, null);
                var objValue = propertyInfo.GetValue(obj, null);
                if (value != null &&
                    objValue != null)
                {
                    // A single differing value, such as a later DataHoraSincronismoDados, is
                    // enough to make two records unequal.
                    if (!value.Equals(objValue))
                        return false;
                }
                else if (((value == null) && (objValue != null)) ||
                         ((value != null) && (objValue == null))
                )
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            // With nineteen properties the format runs up to {18}, and in name order the slots
            // begin CodigoNacional, ContadorReinicioOperacao, Convenio0909.
            var selProperties =
               from p in properties.Cast<System.Reflection.PropertyInfo>()
               where p.PropertyType.IsPrimitive || new[]
               {
                    typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)
               }.Contains(p.PropertyType)
               orderby p.Name
               select p;
            string s = string.Empty;
            var values = new object[selProperties.Count()];
            int i = 0;
            foreach (var property in selProperties)
            {
                s += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }
            // DateTime values are written in the culture's default format, which drops fractions
            // of a second, so timestamps differing only in milliseconds give the same hash text
            // while Equals tells them apart.
            return string.Format(s, values).GetHashCode();
        }
    }
}
