/*
 * Keeps the baseline for computing a tank's fuel stock: the date and shift of the last physical
 * measurement, the quantity measured then, the quantity bought since, and when the record was last
 * updated. Equals and GetHashCode compare records by value over Id, the two dates, the shift
 * number and the two quantities, leaving out Tanque and Combustivel.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class BaseCalculoEstoqueCombustivel
    {
        #region Propriedades

        /// <summary>
        /// Id
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Tanque
        /// </summary>
        public virtual Tanque Tanque { get; set; }

        /// <summary>
        /// Combustivel
        /// </summary>
        public virtual Combustivel Combustivel { get; set; }

        /// <summary>
        /// Data do MovimentoUltimaMedicaoFisica
        /// </summary>
        public virtual DateTime DataMovimentoUltimaMedicaoFisica { get; set; }

        /// <summary>
        /// Turno do MovimentoUltimaMedicaoFisica
        /// </summary>
        public virtual short TurnoMovimentoUltimaMedicaoFisica { get; set; }

        /// <summary>
        /// Quantidade de Combustivel no Tanque na data do MovimentoUltimaMedicaoFisica
        /// </summary>
        public virtual double QuantidadeUltimaMedicaoFisica { get; set; }

        /// <summary>
        /// Quantidade de compra de Combustivel a partir da data do MovimentoUltimaMedicaoFisica
        /// </summary>
        public virtual double QuantidadeCompradaAposUltimaMedicaoFisica { get; set; }

        /// <summary>
        /// Data e Hora de última atualização
        /// </summary>
        public virtual DateTime DataHoraUltimaAtualizacao { get; set; }

        #endregion Propriedades

        #region Implementação de Sobrescritas

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // DateTime.Equals compares ticks and ignores Kind, so two times a fraction of a second
            // apart are unequal while the same ticks marked Local and Utc are equal. Doubles must
            // match exactly.
            foreach (var property in properties.Cast<PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive
                || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)))
            {
                var value = property.GetValue(this, null);
                var outro = property.GetValue(obj, null);
                if (value != null && outro != null)
                {
                    if (!value.Equals(outro))
                        return false;
                }
                else if ((value == null && outro != null) || (value != null && outro == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Ordered by name, the fields are DataHoraUltimaAtualizacao,
            // DataMovimentoUltimaMedicaoFisica, Id, QuantidadeCompradaAposUltimaMedicaoFisica,
            // QuantidadeUltimaMedicaoFisica and TurnoMovimentoUltimaMedicaoFisica, each followed
            // by a bar. For example, 300 bought, 1500.5 measured and shift 2 end the text with
            // "300|1500.5|2|" under a culture that uses a point for decimals.
            var properties = from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)
                             orderby p.Name
                             select p;

            var format = string.Empty;
            var list = new object[properties.Count()];
            var index = 0;
            foreach (var property in properties)
            {
                format += $"{{{index}}}|";
                list[index] = property.GetValue(this, null);
                index++;
            }

            return string.Format(format, list).GetHashCode();
        }

        #endregion Implementação de Sobrescritas
    }
}
