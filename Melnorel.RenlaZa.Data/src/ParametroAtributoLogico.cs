/*
 * Holds one attribute parameter record and gives it value equality by reflection. Equals and
 * GetHashCode select the same properties, those typed primitive, string, DateTime or TimeSpan, so
 * equal objects build the same key string and get the same hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ParametroAtributoLogico
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual int TipoEntidade { get; set; }
        public virtual int TipoClassePessoa { get; set; }
        public virtual string TipoDado { get; set; }
        public virtual string ValorPadrao { get; set; }
        public virtual int Ordem { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // The exact runtime types must match, so an instance of a subclass never equals an
            // instance of this class, even when every value agrees.
            if (obj == null || obj.GetType() != GetType())
                return false;

            // Every property here is an int or a string, so all of them take part in the
            // comparison, Id included.
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => 
                    p.PropertyType.IsPrimitive || 
                    new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                // A null on both sides counts as a match. A null on only one side makes the
                // objects differ.
                if (value1 != null && value2 != null)
                {
                    if (!value1.Equals(value2))
                        return false;
                    else
                        continue;
                }
                else if (value1 == null && value2 != null || value1 != null && value2 == null)
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name fixes the key order: Descricao, Id, Ordem, TipoClassePessoa,
            // TipoDado, TipoEntidade, ValorPadrao give "{0}|...|{6}|", and a null value formats as
            // empty text.
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p =>
                     p.PropertyType.IsPrimitive ||
                     new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string stringFormat = string.Empty;
            object[] stringObjects = new object[props.Count()];

            int i = 0;
            foreach (PropertyInfo prop in props)
            {
                stringFormat += "{" + i.ToString() + "}|";
                stringObjects[i] = prop.GetValue(this, null);
                i++;
            }

            int hash = string.Format(stringFormat, stringObjects).GetHashCode();
            return hash;
        }

    }
}
