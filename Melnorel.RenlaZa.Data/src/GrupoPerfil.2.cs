/*
 * Describes a profile group in a parent-child hierarchy, with ordering, hint text and visibility
 * per terminal type, and compares instances by value through reflection. The filter skips the
 * parent link and the enum property. Equality rests on Id, Descricao, Ordem, Hint and
 * VisibilidadePorTipoTerminalNumerico.
 */
using System;
using System.Reflection;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class GrupoPerfil
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual int Ordem { get; set; }
        public virtual string Hint { get; set; }

        /// <summary>
        /// As a class-typed property the parent is left out of Equals, so groups with equal fields
        /// but different parents compare equal.
        /// </summary>
        public virtual GrupoPerfil GrupoPerfilPai { get; set; }

        public virtual TiposFuncionamentoPerfilTerminal VisibilidadePorTipoTerminal { get; set; }
        /// <summary>
        /// Casts the enum both ways; the setter accepts any short, named member or not.
        /// </summary>
        public virtual short VisibilidadePorTipoTerminalNumerico
        {
            get { return (short)this.VisibilidadePorTipoTerminal; }
            set { this.VisibilidadePorTipoTerminal = (TiposFuncionamentoPerfilTerminal)value; }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if ((object)obj == null || obj.GetType() != this.GetType())
                return false;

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

                // Reached only when a side is null: Hint null on one side and "x" on the other
                // returns false.
                if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Name order is Descricao, Hint, Id, Ordem, VisibilidadePorTipoTerminalNumerico:
            // "Vendas", null, 4, 1, 2 formats to "Vendas||4|1|2|".
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                     .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new object[props.Count()];
            var x = 0;

            foreach (var property in props)
            {
                format += "{" + x + "}|";
                args[x] = property.GetValue(this, null);
                x++;
            }

            return String.Format(format, args).GetHashCode();
        }
    }
}
