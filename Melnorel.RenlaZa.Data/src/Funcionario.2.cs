/*
 * Extends Pessoa with employment data and gives it reflection-based Equals and GetHashCode.
 * Qualifying properties inherited from Pessoa take part alongside those declared here.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Funcionario : Pessoa
    {
        /// <summary>
        /// DateTime?, int? and short? are Nullable types, neither primitive nor in the filter list.
        /// So DataAdmissao, DataSaida, Turno and NumeroPDVTransferencia never affect Equals or
        /// GetHashCode.
        /// </summary>
        public virtual DateTime? DataAdmissao { get; set; }
        public virtual DateTime? DataSaida { get; set; }
        public virtual string Cargo { get; set; }
        public virtual string Funcao { get; set; }
        public virtual string SenhaVenda { get; set; }
        public virtual int? Turno { get; set; }
        public virtual short? NumeroPDVTransferencia { get; set; }
        public virtual string NivelAcesso { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if ((object)obj == null || obj.GetType() != this.GetType())
                return false;

            // Of the properties declared in this class, only Cargo, Funcao, SenhaVenda and
            // NivelAcesso pass this filter.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in props)
            {
                var thisValue = property.GetValue(this, null);
                var objValue = property.GetValue(obj, null);

                if (thisValue != null && objValue != null)
                {
                    if (!thisValue.Equals(objValue))
                        return false;

                    continue;
                }

                // Reached only when at least one side is null; it fails when exactly one is.
                if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                     .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new object[props.Count()];
            var x = 0;

            foreach (var property in props)
            {
                // A null string such as an unset Cargo renders as empty text here. So null and ""
                // give the same hash string while Equals still tells them apart.
                format += "{" + x + "}|";
                args[x] = property.GetValue(this, null);
                x++;
            }

            return String.Format(format, args).GetHashCode();
        }
    }
}
