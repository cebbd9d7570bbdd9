/*
 * Holds a register user's login data, role code and the group, permission and restriction sets,
 * and exposes the role code as an enum. Equality and hashing are both computed by reflection over
 * the same subset of public properties. Because of this, two separately loaded instances with
 * matching values compare equal and hash alike. The three sets carry a JSON converter attribute
 * that names OrderedSet of the element type.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Usuário.
    /// </summary>
    public class Usuario
    {
        /// <summary>
        /// Id (chave primária no banco de dados).
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Login do usuário.
        /// </summary>
        public virtual string Login { get; set; }

        /// <summary>
        /// Senha do usuário.
        /// </summary>
        public virtual string Senha { get; set; }

        /// <summary>
        /// Papel do usuário.
        /// </summary>
        public virtual string Papel { get; set; }

        /// <summary>
        /// Obtém ou define se é obrigatória a alteração da senha no login.
        /// </summary>
        public virtual Boolean ExigirAlteracaoSenha { get; set; }

        /// <summary>
        /// Data de inclusão do usuário.
        /// </summary>
        public virtual Nullable<DateTime> DataInclusao { get; set; }

        /// <summary>
        /// Grupos ao qual o usuário pertence.
        /// </summary>
        [JsonConverter(typeof(JsonConcreteTypeConverter<OrderedSet<Grupo>>))]
        public virtual ISet<Grupo> Grupos { get; set; }

        /// <summary>
        /// Permissões do usuário.
        /// </summary>
        [JsonConverter(typeof(JsonConcreteTypeConverter<OrderedSet<PermissaoAcesso>>))]
        public virtual ISet<PermissaoAcesso> Permissoes { get; set; }

        /// <summary>
        /// Restrições do usuário.
        /// </summary>
        [JsonConverter(typeof(JsonConcreteTypeConverter<OrderedSet<PermissaoAcesso>>))]
        public virtual ISet<PermissaoAcesso> Restricoes { get; set; }

        /// <summary>
        /// Transforma o papel textual presente na propriedade Papel para um objeto enum PapeisUsuario.
        /// </summary>
        public virtual PapeisUsuario PapelUsuario
        {
            get
            {
                // Operador is the fallback. A null Papel, or any code other than "O", "S" or "A"
                // (a lowercase "s" included), yields Operador.
                PapeisUsuario r = PapeisUsuario.Operador;
                switch (Papel)
                {
                    case "O":
                        r = PapeisUsuario.Operador;
                        break;
                    case "S":
                        r = PapeisUsuario.Supervisor;
                        break;
                    case "A":
                        r = PapeisUsuario.Administrador;
                        break;
                }
                return r;
            }
        }

        #region Conformidade para NHibernate
        /// <summary>
        /// Define a igualdade entre objetos genéricos.
        /// </summary>
        /// <param name="obj">Objeto para comparar .</param>
        public override Boolean Equals(Object obj)
        {
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;
            // Only properties whose type is primitive, String, DateTime or TimeSpan are compared:
            // Id, Login, Senha, Papel and ExigirAlteracaoSenha. DataInclusao (a nullable
            // DateTime), the enum PapelUsuario and the three sets are ignored.
            System.Reflection.PropertyInfo[] properties = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (var p in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var val1 = p.GetValue(this, null);
                var val2 = p.GetValue(obj, null);
                // Two nulls count as a match, while exactly one null is a mismatch.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if (val1 == null && val2 != null || val1 != null && val2 == null)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Uses the same property filter as Equals and orders by name, so the format slots line
            // up identically on every call and equal users produce equal hashes.
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                        .Cast<System.Reflection.PropertyInfo>()
                        .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                        .OrderBy(p => p.Name);

            String full = String.Empty;
            Object[] values = new Object[properties.Count()];
            int i = 0;
            foreach (var item in properties)
            {
                // Builds a pattern such as "{0}|{1}|{2}|{3}|{4}|". In name order, the values True,
                // 7, "op1", "A" and "x" format to "True|7|op1|A|x|", and that string's hash is
                // returned. A null value formats as empty text.
                full += "{" + i + "}|";
                values[i] = item.GetValue(this, null);
                i++;
            }
            // The hash depends on mutable fields, so changing any of them after the user is placed
            // in a hashed set changes its hash.
            var hashCode = String.Format(full, values).GetHashCode();
            return hashCode;
        }
        #endregion
    }
}
