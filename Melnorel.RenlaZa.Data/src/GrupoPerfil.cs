/*
 * Profile group that forms a tree through GrupoPerfilPai and carries a description, order, hint
 * and visibility per terminal type. Equality and hashing reflect over the simple-valued public
 * properties. The parent group is therefore ignored, and visibility takes part only through its
 * short mirror.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	public class GrupoPerfil
	{
        #region Properties

        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual int Ordem { get; set; }

        public virtual string Hint { get; set; }

        /// <summary>
        /// Reference to the parent group. Being an entity type, it is left out of Equals and
        /// GetHashCode, so groups under different parents can still be equal.
        /// </summary>
        public virtual GrupoPerfil GrupoPerfilPai { get; set; }

        public virtual TiposFuncionamentoPerfilTerminal VisibilidadePorTipoTerminal { get; set; }

        /// <summary>
        /// Short view of VisibilidadePorTipoTerminal; writing casts the number back to the enum.
        /// The enum property itself is skipped by the equality filter.
        /// </summary>
        public virtual short VisibilidadePorTipoTerminalNumerico
        {
            get { return (short)VisibilidadePorTipoTerminal; }
            set { VisibilidadePorTipoTerminal = (TiposFuncionamentoPerfilTerminal)value; }
        }

        #endregion
        #region HashCode e Equals

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if ((obj == null) || (obj.GetType() != GetType()))
                return false;

            PropertyInfo[] props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var p in props
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                var valorUm = p.GetValue(this, null);
                var valorDois = p.GetValue(obj, null);

                if (valorUm != null && valorDois != null)
                {
                    if (!valorUm.Equals(valorDois))
                        return false;
                }
                else if (valorUm == null && valorDois != null || valorUm != null && valorDois == null)
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The qualifying names sort as Descricao, Hint, Id, Ordem,
            // VisibilidadePorTipoTerminalNumerico. With Descricao "Vendas", Hint null, Id 2, Ordem
            // 1 and visibility 0, the hashed text is "Vendas||2|1|0|".
            var propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan)}).Contains(p.PropertyType)).OrderBy(p => p.Name);
            var s = String.Empty;
            var d = new object[propriedades.Count()];

            var i = 0;
            foreach (var propriedade in propriedades)
            {
                s += "{" + i + "}|";
                d[i] = propriedade.GetValue(this, null);
                i++;
            }

            return String.Format(s, d).GetHashCode();
        }

        #endregion
    }
}
