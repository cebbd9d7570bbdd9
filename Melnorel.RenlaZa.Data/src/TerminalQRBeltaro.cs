/*
 * Holds one QR-code POS terminal record linked to a PDV, with value equality. Equals and
 * GetHashCode both use reflection over the public primitive, string and DateTime properties. PDV
 * is a class, so it is left out of both: two records that differ only in PDV are equal.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class TerminalQRBeltaro
    {
        public virtual int Id { get; set; }                     // Tabela Pdv_TerminalQRBeltaro
        public virtual PDV PDV { get; set; }                    // Tabela Pdv_TerminalQRBeltaro
        public virtual string IdPOS { get; set; }               // Tabela Pdv_TerminalQRBeltaro
        public virtual string DescricaoPOS { get; set; }        // Tabela Pdv_TerminalQRBeltaro
        public virtual int SmartPosTerminalId { get; set; }        // Tabela Pdv_TerminalQRBeltaro
        public virtual DateTime DataAtivacao { get; set; }      // Tabela Pdv_TerminalQRBeltaro
        public virtual DateTime DataDesativacao { get; set; }   // Tabela Pdv_TerminalQRBeltaro
        public virtual bool Ativo { get; set; }                 // Tabela Pdv_TerminalQRBeltaro

        /// <summary>
        /// Compares Ativo, DataAtivacao, DataDesativacao, DescricaoPOS, Id, IdPOS and
        /// SmartPosTerminalId. DateTime.Equals compares ticks only, so two dates with the same
        /// ticks but a different Kind still match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            // Requires the exact runtime type, so instances of different types are never equal
            // even when their values match.
            if (obj == null || obj.GetType() != GetType())
                return false;
            var atributosClasse = GetType().GetProperties(System.Reflection.BindingFlags.Instance |
                                                              System.Reflection.BindingFlags.Public);
            foreach (var atributo in atributosClasse.Cast<System.Reflection.PropertyInfo>().
                Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var firstObj = atributo.GetValue(this, null);
                var secondObj = atributo.GetValue(obj, null);
                // Each pair counts as matching when both values are null, or when both are
                // non-null and equal.
                if (firstObj != null && secondObj != null)
                {
                    if (!firstObj.Equals(secondObj))
                        return false;
                }
                else if ((firstObj == null && secondObj != null) || (firstObj != null && secondObj == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The seven compared properties are sorted by name into slots {0} to {6}, starting with
        /// Ativo and ending with SmartPosTerminalId, and joined with "|". For example, Ativo true
        /// and Id 5 show up as "True|" in the first slot and "5|" in the fifth. The dates are
        /// written in the current culture's format, so the hash text can differ between cultures.
        /// </summary>
        public override int GetHashCode()
        {
            var atributosClasse = GetType().GetProperties(System.Reflection.BindingFlags.Instance |
                                                              System.Reflection.BindingFlags.Public).
                Cast<System.Reflection.PropertyInfo>().
                Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).
                OrderBy(p => p.Name);
            var formatHashString = String.Empty;
            var hashString = new object[atributosClasse.Count()];
            var atributoIndice = 0;
            foreach (var atributo in atributosClasse)
            {
                formatHashString += "{" + atributoIndice + "}|";
                hashString[atributoIndice] = atributo.GetValue(this, null);
                atributoIndice++;
            }
            // Equal records produce the same text and so the same hash. Changing any compared
            // property, such as Ativo, changes the hash.
            var hashCode = String.Format(formatHashString, hashString).GetHashCode();
            return hashCode;

        }
    }
}
