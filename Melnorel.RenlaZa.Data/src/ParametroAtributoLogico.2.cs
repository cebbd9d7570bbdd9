/*
 * Gives a logical attribute parameter value-based equality over all seven of its properties, since
 * each is an int or a string. Equals compares them one by one, and GetHashCode hashes a text made
 * from the same values, so equal instances hash alike.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ParametroAtributoLogico
    {
        #region Propriedades Gerenciadas ORM

        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual int TipoEntidade { get; set; }
        public virtual int TipoClassePessoa { get; set; }
        public virtual string TipoDado { get; set; }
        public virtual string ValorPadrao { get; set; }
        public virtual int Ordem { get; set; }

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // An instance of a derived runtime type never equals one of this exact type.
            if (obj == null || (obj.GetType() != this.GetType())) return false;

            var retorno = true;

            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            // Descricao, TipoDado and ValorPadrao may be null. When both sides are null, the loop
            // moves on with them treated as equal. When only one side is null, the instances
            // differ.
            foreach (var info in properties)
            {
                var valueThis = info.GetValue(this, null);
                var valueTo = info.GetValue(obj, null);

                if (valueThis != null && valueTo != null)
                {
                    if (!valueThis.Equals(valueTo))
                    { return false; }

                    continue;
                }

                if ((valueThis == null && valueTo != null) || (valueThis != null && valueTo == null))
                    return false;
            }

            return retorno;
        }

        public override int GetHashCode()
        {
            // The sorted order is Descricao, Id, Ordem, TipoClassePessoa, TipoDado, TipoEntidade,
            // ValorPadrao, so the text is the same for equal instances.
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var stringFormat = string.Empty;
            var objetos = new object[properties.Count()];

            var i = 0;
            foreach (var propertie in properties)
            {
                // A null string renders as empty text. A null Descricao and an empty one therefore
                // hash alike, though Equals keeps them apart.
                stringFormat += "{" + i + "}|";

                objetos[i] = propertie.GetValue(this, null);

                i++;
            }

            return string.Format(stringFormat, objetos).GetHashCode();
        }

        #endregion

    }
}
