/*
 * Describes a card terminal with its descriptions, numbers, serial and active flag, linked to a
 * card network, and gives it value equality. Equals and GetHashCode read by reflection every
 * public property of primitive, string, DateTime or TimeSpan type: Id, Descricao, PDV,
 * GerenciadorTEFId, NumeroTerminal, Ativo, CodigoEstabelecimento and SerialPOS.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class MaquinaCartao
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual int PDV { get; set; }
        public virtual int GerenciadorTEFId { get; set; }
        public virtual string NumeroTerminal { get; set; }
        public virtual bool Ativo { get; set; }
        public virtual string CodigoEstabelecimento { get; set; }
        public virtual string SerialPOS { get; set; }

        /// <summary>
        /// Members are virtual so NHibernate can proxy them. This reference is not a compared type,
        /// so it is left out of equality and hashing.
        /// </summary>
        public virtual RedeAdministradoraCartao RedeAdministradoraCartao { get; set; }

        /// <summary>
        /// Only an object of the exact same runtime type can match. After that, every compared
        /// property must be equal through its own Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;
            else
            {
                var propertyInfos = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                foreach (var item in propertyInfos.Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                {
                    var valualeThis = item.GetValue(this, null);
                    var valueObj = item.GetValue(obj, null);
                    if (valualeThis != null && valueObj != null)
                    {
                        if (!(valualeThis.Equals(valueObj)))
                            return false;
                    }
                    else
                    {
                        // Reached when at least one side is null. Both null counts as a match, and
                        // exactly one null returns false.
                        if (!(valualeThis == null && valueObj == null) && ((valualeThis == null && valueObj != null) || (valualeThis != null && valueObj == null)))
                            return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Sorts the compared properties by name, from Ativo to SerialPOS, so each value keeps a
        /// fixed slot whatever order reflection returns. It then fills "{0}|{1}|..." and hashes the
        /// text; a null string becomes an empty slot.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Cast<System.Reflection.PropertyInfo>()
                    .Where(p => (p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                    .OrderBy(p => p.Name);

            var format = string.Empty;
            var values = new object[properties.Count()];

            int i = 0;
            foreach (var item in properties)
            {
                format += "{" + i.ToString() + "}|";
                values[i] = item.GetValue(this, null);
                i += 1;
            }

            return string.Format(format, values).GetHashCode();
        }
    }
}
