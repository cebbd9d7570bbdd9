/*
 * Holds one CFOP record with its NaturezaOperacao and gives it value equality through reflection.
 * Equals and GetHashCode both select the public instance properties whose type is string,
 * DateTime, TimeSpan or a primitive. Here that means Id, Cfop, Descricao, Apelido, OutroEstado and
 * Ativo count, while the NaturezaOperacao reference is ignored.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class CFOP
    {
        public virtual int Id { get; set; }
        public virtual string Cfop { get; set; }
        public virtual NaturezaOperacao NaturezaOperacao { get; set; }
        public virtual string Descricao { get; set; }
        public virtual string Apelido { get; set; }
        public virtual string OutroEstado { get; set; }
        public virtual bool Ativo { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // The run-time types must match exactly, so an instance of a subclass never equals a
            // plain CFOP, even with the same values.
            if (obj == null || obj.GetType() != GetType()) return false;

            foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive))
            {
                var val1 = p.GetValue(this, null);
                var val2 = p.GetValue(obj, null);

                // When both values are null the property counts as a match and the loop moves on.
                // When only one is null the objects are unequal.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            var propriedades = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive).OrderBy(p => p.Name);

            var texto = String.Empty;
            var parametros = new object[propriedades.Count()];

            var i = 0;
            foreach (var propriedade in propriedades)
            {
                // Builds a composite format such as "{0}|{1}|". Slot i takes the value of the i-th
                // property in name order, so the hash comes from one joined string like
                // "5|x|True|".
                texto = $"{texto}" + "{" + i.ToString() + "}|";
                parametros[i] = propriedade.GetValue(this, null);
                i++;
            }

            return String.Format(texto, parametros).GetHashCode();
        }
    }
}
