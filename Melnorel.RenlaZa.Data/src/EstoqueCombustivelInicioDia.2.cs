using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Fuel stock at the start of the day. Equals and GetHashCode reflect over Id, Quantidade, the
    /// document DateTime, ReplicarParaPFWin and HashCodePAFECF. Combustivel is left out, so two
    /// records that differ only in fuel compare equal.
    /// </summary>
    public class EstoqueCombustivelInicioDia
    {
        public virtual int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Indica com qual combustível está relacionado o estoque do início do dia.
        /// </summary>
        public virtual Combustivel Combustivel
        {
            get;
            set;
        }

        /// <summary>
        /// Quantidade do início do dia
        /// </summary>
        public virtual Double Quantidade
        {
            get;
            set;
        }

        /// <summary>
        /// Indica a data e hora do primeiro documento não cancelado, de espécie ECF Estabelecimento (venda, recarga ou sangria) realizado.
        /// </summary>
        public virtual DateTime DataHoraPrimeiroDocumentoECFEstabelecimento
        {
            get;
            set;
        }

        /// <summary>
        /// Indica se o item deve ser replicado diretamente para o PFWin.
        /// </summary>
        public virtual Boolean ReplicarParaPFWin
        {
            get;
            set;
        }

        /// <summary>
        /// Hash do conteúdo do registro para controle de integridade do PAF-ECF
        /// </summary>
        public virtual Int32 HashCodePAFECF
        {
            get;
            set;
        }

        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != this.GetType()) return false;

            // HashCodePAFECF is an Int32, so it takes part in the comparison itself. Changing it
            // makes otherwise equal records unequal.
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string),
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)))
            {
                var valueThis = property.GetValue(this, null);
                var valueOther = property.GetValue(obj, null);

                if (valueThis != null && valueOther != null)
                {
                    if (valueThis.Equals(valueOther))
                        continue;
                    else
                        return false;
                }
                else
                {
                    if ((valueThis == null && valueOther != null) || (valueThis != null && valueOther == null))
                        return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string), 
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var format = String.Empty;
            var parms = new Object[properties.Count()];

            var i = 0;

            foreach (var prop in properties)
            {
                // The DateTime and the double are written using the current culture, so the joined
                // text can differ between cultures even when the values do not.
                format += "{" + i + "}|";
                parms[i] = prop.GetValue(this, null);

                i += 1;
            }

            return String.Format(format, parms).GetHashCode();
        }
    }
}
