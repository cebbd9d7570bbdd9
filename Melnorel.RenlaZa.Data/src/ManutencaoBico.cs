/*
 * Persisted record of one intervention on a nozzle, with its technician, seal numbers, readings
 * before and after, business day, shift and PDV number. Equality and hash compare every primitive,
 * string and DateTime property by reflection. So every scalar field takes part, including Id and
 * HashCodePAFECF, while the Bico reference does not.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class ManutencaoBico
    {
        public virtual int Id { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual DateTime DataHora { get; set; }
        public virtual int NumeroIntervencao { get; set; }
        public virtual string Motivo { get; set; }
        public virtual string CNPJ_Empresa { get; set; }
        public virtual string CPF_Tecnico { get; set; }
        public virtual string NomeTecnico { get; set; }
        public virtual string NumeroLacreRemovido { get; set; }
        public virtual string NumeroLacreAplicado { get; set; }
        public virtual double EncerranteAnterior { get; set; }
        public virtual double EncerrantePosterior { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual short Turno { get; set; }
        public virtual short NumeroPDV { get; set; }

        public virtual TiposRegistroManutencaoBico TipoRegistroManutencaoBico { get; set; }
        /// <summary>
        /// Numeric view of TipoRegistroManutencaoBico that casts in both directions; any short
        /// converts to the enum, even one with no named member. Enums are not primitive types, so
        /// this short is what the reflective Equals and GetHashCode compare for the record type.
        /// </summary>
        public virtual short TipoRegistroManutencaoBicoNumerico
        {
            get
            {
                return (short)TipoRegistroManutencaoBico;
            }
            set
            {
                TipoRegistroManutencaoBico = (TiposRegistroManutencaoBico)value;
            }
        }

        public virtual string JustificativaOcorrencia { get; set; }
        public virtual string MedidasAdotadas { get; set; }
        public virtual DateTime DataHoraUltimaAlteracao { get; set; }
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Same rule as the other records: the exact runtime type, and all scalar properties equal,
        /// with null matching null. Doubles compare exactly, so Encerrante readings that differ in
        /// any digit make two records unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo property in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object thisValue = property.GetValue(this, null);
                object thatValue = property.GetValue(obj, null);

                if (thisValue != null && thatValue != null)
                {
                    if (!thisValue.Equals(thatValue))
                        return false;
                }
                else if (thisValue == null && thatValue == null)
                {
                    // OK, both values are null.
                }
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The format grows by one "{i}|" slot per scalar property in name order, starting from
        /// CNPJ_Empresa, and the joined text is hashed. DateTime and double values enter it as
        /// their current-culture text.
        /// </summary>
        public override int GetHashCode()
        {
            var keys = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string format = string.Empty;
            object[] values = new object[keys.Count()];
            int i = 0;
            foreach (var k in keys)
            {
                format += "{" + i + "}|";
                values[i] = k.GetValue(this, null);
                i++;
            }

            var hashCode = string.Format(format, values).GetHashCode();
            return hashCode;
        }
    }
}
