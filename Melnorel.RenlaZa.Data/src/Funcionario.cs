/*
 * Employee entity extending Pessoa with admission and exit dates, Cargo, Funcao, sale password,
 * turn, transfer PDV number and access level. Equality and hashing use reflection over its
 * simple-valued public properties, including those inherited from Pessoa.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	public class Funcionario : Pessoa
	{
        /// <summary>
        /// Nullable types such as DateTime?, int? and short? are neither primitive nor in the
        /// accepted type list. DataAdmissao, DataSaida, Turno and NumeroPDVTransferencia therefore
        /// never affect Equals or GetHashCode.
        /// </summary>
        public virtual DateTime? DataAdmissao { get; set; }

        public virtual DateTime? DataSaida { get; set; }

        public virtual string Cargo { get; set; }

        public virtual string Funcao { get; set; }

        public virtual string SenhaVenda { get; set; }

        public virtual int? Turno { get; set; }

        public virtual short? NumeroPDVTransferencia { get; set; }

        public virtual string NivelAcesso { get; set; }
        #region HashCode e Equals

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if ((obj == null) || (obj.GetType() != GetType()))
                return false;

            PropertyInfo[] props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // Of the properties declared in this class, only the strings Cargo, Funcao, SenhaVenda
            // and NivelAcesso pass this filter.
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
            // The strings, together with Pessoa's qualifying values, fill the slots in name order:
            // Cargo comes before Funcao, then NivelAcesso, then SenhaVenda. The joined text is
            // what gets hashed.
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
