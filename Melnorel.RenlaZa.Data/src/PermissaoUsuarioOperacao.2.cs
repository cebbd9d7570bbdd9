using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa as operações a qual um determinado usuário tem permissão referente a configuração de permissões de operações
    /// </summary>
    public class PermissaoUsuarioOperacao
    {
        /// <summary>
        /// Id da tabela
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Usuário ao qual concernete ao registro da tabela
        /// </summary>
        public virtual Usuario Usuario { get; set; }

        /// <summary>
        /// O tipo da operação
        /// </summary>
        public virtual TiposOperacaoPermissaoUsuario TipoOperacao { get; set; }

        /// <summary>
        /// Número referente ao tipo da operação
        /// </summary>
        public virtual short TipoOperacaoNumerico
        {
            // The enum is stored through this short form; a value outside the short range would be
            // truncated by the cast.
            get { return (short)TipoOperacao; }
            set { TipoOperacao = (TiposOperacaoPermissaoUsuario)value; }
        }

        /// <summary>
        /// Identificador da operação, a qual será validada
        /// </summary>
        public virtual int IdentificadorOperacao { get; set; }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // Usuario is a reference type and excluded, so records for different users with the
            // same Id, operation type and identifier compare equal.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType));

            foreach (var p in props)
            {
                var v1 = p.GetValue(this, null);
                var v2 = p.GetValue(obj, null);
                // Every compared property is a value type here, so the null branches only apply if
                // string properties are added.
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                        return false;
                } else if (v1 == null && v2 != null || v1 != null && v2 == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Sorting by name gives a fixed placeholder order shared by every instance of the
            // type.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var str = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var p in props)
            {
                // The properties Id, IdentificadorOperacao and TipoOperacaoNumerico fill slots 0,
                // 1 and 2 in that name order.
                str += "{" + i + "}|";
                values[i++] = p.GetValue(this, null);
            }

            return string.Format(str, values).GetHashCode();
        }
    }
}
