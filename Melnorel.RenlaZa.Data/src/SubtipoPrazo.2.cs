/*
 * Holds an id and a description and gives them value equality by reflection. Equals walks the
 * public properties of primitive, string, DateTime or TimeSpan type, here Id and Descricao.
 * GetHashCode hashes the same two values joined by pipes in name order, so two instances with
 * equal Id and Descricao hash alike.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class SubtipoPrazo
    {

        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An exact runtime type match is required, so a derived-type instance never counts as
            // equal.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            foreach (PropertyInfo propriedadeDoObjetoAtual in GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valorPropriedadeObjetoAtual = propriedadeDoObjetoAtual.GetValue(this, null);
                object valorPropriedadeObjetoComparado = propriedadeDoObjetoAtual.GetValue(obj, null);

                //verifica se nao eh nulo, se eh nulo, tem que ser tambem no objeto comparado
                if (valorPropriedadeObjetoAtual != null && valorPropriedadeObjetoComparado != null)
                {
                    // Descricao is compared ordinally with case, so A and a make two instances
                    // unequal.
                    if (!valorPropriedadeObjetoAtual.Equals(valorPropriedadeObjetoComparado))
                    {
                        return false;
                    }
                }
                else if (valorPropriedadeObjetoAtual == null && valorPropriedadeObjetoComparado != null)
                {
                    return false;
                }
                else if (valorPropriedadeObjetoAtual != null && valorPropriedadeObjetoComparado == null)
                {
                    return false;
                }
            }

            // Reached when every property matched, including the case where both Descricao values
            // are null, which no branch above rejects.
            return true;
        }

        public override int GetHashCode()
        {

            IOrderedEnumerable<PropertyInfo> propertiesToHash = GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string mascaraFormatacao = string.Empty;
            object[] propriedadesFormatacao = new object[propertiesToHash.Count()];
            int i = 0;
            foreach (PropertyInfo propriedade in propertiesToHash)
            {
                mascaraFormatacao += "{" + i + "}|";
                propriedadesFormatacao[i] = propriedade.GetValue(this, null);
                i++;
            }

            // Descricao sorts before Id, so Id 3 with Descricao X gives X|3|, and Id 3 with a null
            // Descricao gives |3|.
            return String.Format(mascaraFormatacao, propriedadesFormatacao).GetHashCode();

        }
    }
}
