/*
 * Records one user operation for the audit trail: when it happened, the login and role, the disk
 * serial, the operation and history text, an optional movement date, authorizing employee, shift
 * and up to four key values, plus links to the access permission and PDV. Equality and hashing
 * compare only its non-nullable simple properties, found by reflection.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TrilhaAuditoria
    {
        public virtual int                  Id { get; set; }
        public virtual DateTime             DataHora { get; set; }
        public virtual string               Login { get; set; }
        public virtual string               Papel { get; set; }
        public virtual string               SerialHD { get; set; }
        public virtual string               Operacao { get; set; }
        public virtual DateTime?            DataMovimento { get; set; }
        public virtual int?                 FuncionarioAutorizador { get; set; }
        public virtual int?                 Turno { get; set; }
        public virtual int?                 PK1 { get; set; }
        public virtual int?                 PK2 { get; set; }
        public virtual int?                 PK3 { get; set; }
        public virtual int?                 PK4 { get; set; }
        public virtual string               Historico { get; set; }
        public virtual PermissaoAcesso      PermissaoAcesso { get; set; }
        public virtual PDV PDV { get; set; }

        /// <summary>
        /// Compared fields are Id, DataHora, Login, Papel, SerialHD, Operacao and Historico. The
        /// nullable DataMovimento, FuncionarioAutorizador, Turno and PK1 to PK4, and the
        /// PermissaoAcesso and PDV properties, are skipped, so entries that differ only there are
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            // Não pode ser comparado com Null, e deve ter o mesmo tipo da Classe
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Pega as propriedades da classe
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>();

            // Compara valor de campos referentes a tipos primitivos
            foreach (var property in properties.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var value = property.GetValue(this, null);
                var otherValue = property.GetValue(obj, null);

                if (value != null && otherValue != null)
                {
                    // DataHora is matched by ticks, so two entries within the same second but at
                    // different instants are unequal.
                    if (value.Equals(otherValue))
                        continue;
                    else
                        return false;
                }
                else if (value == null && otherValue == null)
                    continue;
                else if ((value == null && otherValue != null) || (value != null && otherValue == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sorted by name the slots run DataHora, Historico, Id, Login, Operacao, Papel, SerialHD;
        /// DataHora is written in the current culture's general date format.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var simpleProperties = from p in properties.Cast<PropertyInfo>()
                                   where p.PropertyType.IsPrimitive
                                   || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                   orderby p.Name
                                   select p;

            string formatString = string.Empty;
            object[] formatParams = new object[simpleProperties.Count()];
            int i = 0;
            foreach (var simpleProperty in simpleProperties)
            {
                formatString += "{" + i.ToString() + "}|";
                formatParams[i] = simpleProperty.GetValue(this, null);
                i++;
            }

            // Historico is included in full, so the cost of hashing grows with its length.
            int hashReturn = string.Format(formatString, formatParams).GetHashCode();

            return hashReturn;
        }
    }
}
