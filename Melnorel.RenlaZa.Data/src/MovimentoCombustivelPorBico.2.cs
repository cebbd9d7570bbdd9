/*
 * Records a nozzle's fuel movement for a date and shift: totalizer readings, calibration and
 * maintenance quantities, sales without automation, and how the row was created, kept both as an
 * enum and as an Int16 mirror. Equality and hashing run over every public primitive, String,
 * DateTime or TimeSpan property. So the Bico link and the enum itself are skipped, while the Int16
 * mirror and DataHoraUltimaAtualizacao are included.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class MovimentoCombustivelPorBico
    {
        public virtual int Id { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual Int16 TurnoMovimento { get; set; }

        public virtual Double TotalAfericoes { get; set; }
        public virtual Double QuantidadeVariacaoPorManutencao { get; set; }
        public virtual Double EncerranteFinalTurnoAnterior { get; set; }
        public virtual Double EncerranteFinal { get; set; }
        public virtual Double QuantidadeTotalVendidaSemAutomacao { get; set; }

        public virtual Boolean CaixaAberto { get; set; }

        public virtual Int32 PFWinId { get; set; }
        public virtual DateTime DataHoraUltimaAtualizacao { get; set; }

        public virtual TiposCriacaoLinhaMovimentoBico TipoCriacaoLinha { get; set; }
        /// <summary>
        /// The casts accept any Int16, even one outside TiposCriacaoLinhaMovimentoBico's defined
        /// members.
        /// </summary>
        public virtual Int16 TipoCriacaoLinhaNumerico
        {
            get { return (Int16)TipoCriacaoLinha; }
            set { TipoCriacaoLinha = (TiposCriacaoLinhaMovimentoBico)value; }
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

            // The last-update timestamp is among the compared properties, so two otherwise
            // identical rows differ once one of them is updated.
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             select p;

            foreach (PropertyInfo property in properties)
            {
                var val1 = property.GetValue(this, null);

                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    // Doubles compare exactly through their boxed Equals, so a computed 0.1+0.2
                    // and 0.3 differ, while NaN equals NaN.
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
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             orderby p.Name ascending
                             select p;
            // Twelve properties sorted by name build a mask from "{0}|" to "{11}|", and the dates
            // and doubles in it are formatted with the current culture.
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
