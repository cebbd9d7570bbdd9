/*
 * Links a product, a second-level product and a PDA to a print queue, and gives the link value
 * equality by reflection. Equals and GetHashCode both consider only public properties of
 * primitive, string, DateTime or TimeSpan type. Only Id qualifies here, since the other four are
 * class references, so both methods reduce to comparing and hashing Id.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class RoteamentoFilaProducaoPDA
    {

       public virtual int Id { get; set; }
       public virtual Produto Produto { get; set; }        
       public virtual ProdutoNivel2 ProdutoNivel2 { get; set; }
       public virtual PDA PDA { get; set; }
       public virtual FilaImpressao FilaImpressaoPDA { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // A different runtime type never matches, so a subclass instance is never equal to an
            // instance of this exact class.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Only Id passes this filter, so two links with Id 7 are equal even when their Produto
            // or FilaImpressaoPDA differ.
            foreach (PropertyInfo propriedadeDoObjetoAtual in GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valorPropriedadeObjetoAtual = propriedadeDoObjetoAtual.GetValue(this, null);
                object valorPropriedadeObjetoComparado = propriedadeDoObjetoAtual.GetValue(obj, null);

                //verifica se nao eh nulo, se eh nulo, tem que ser tambem no objeto comparado
                if (valorPropriedadeObjetoAtual != null && valorPropriedadeObjetoComparado != null)
                {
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

            return true;
        }

        public override int GetHashCode()
        {

            // The query is deferred, so Count and the loop below each run it, and both see the
            // same single property.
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

            // With Id 7 the format mask is {0}| and the hashed text is 7|.
            return String.Format(mascaraFormatacao, propriedadesFormatacao).GetHashCode();

        }
    }
}
