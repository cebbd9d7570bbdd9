/*
 * Describes a SAT unit with serial number, activation codes, PDV number and two more fields, and
 * gives it value equality by reflection. Equals checks every public property of primitive, string,
 * DateTime or TimeSpan type, all seven here. GetHashCode formats those same values into one
 * pipe-separated string and hashes it, so equal units yield equal hashes.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class SAT
    {

        public virtual int Id { get; set; }
        public virtual string NumeroSerie { get; set; }
        public virtual string CodigoAtivacaoCriptografado { get; set; }
        public virtual string CodigoAtivacao { get; set; }
        public virtual int PDV { get; set; }
        public virtual bool AssociadoBeltaro { get; set; }
        public virtual string CodigoVinculacaoACSAT { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Runtime types must match exactly, so a derived-type instance is never equal to one
            // of this class.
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
                    // Strings compare by ordinal value with case, so a NumeroSerie of AB and one
                    // of ab make two units unequal.
                    if (!valorPropriedadeObjetoAtual.Equals(valorPropriedadeObjetoComparado))
                    {
                        return false;
                    }
                }
                else if (valorPropriedadeObjetoAtual == null && valorPropriedadeObjetoComparado != null)
                {
                    // A null CodigoAtivacao on one side and a non-null one on the other ends the
                    // comparison as unequal.
                    return false;
                }
                else if (valorPropriedadeObjetoAtual != null && valorPropriedadeObjetoComparado == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Properties are joined in name order, so AssociadoBeltaro comes first and PDV near the end.
        /// A null string contributes empty text.
        /// </summary>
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

            // With AssociadoBeltaro true, Id 2, PDV 4 and every string null, the mask {0}| through
            // {6}| yields True||||2||4|, and the hash of that text is returned.
            return String.Format(mascaraFormatacao, propriedadesFormatacao).GetHashCode();

        }


    }
}
