/*
 * Holds one row of a code table with three short identifiers, five description strings and an Id,
 * and gives it value equality. Equals compares each public property of primitive, string, DateTime
 * or TimeSpan type, all nine here since short is primitive. GetHashCode formats the same nine
 * values, sorted by name, into one pipe-separated string and hashes it, so rows equal under Equals
 * hash alike.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TabelaNacionalCodigosECF
    {

        public virtual int Id { get; set; }

        public virtual short ID_Marca { get; set; }
        public virtual short ID_Modelo { get; set; }
        public virtual short ID_Versao_Firmware { get; set; }
        public virtual string DescricaoMarca { get; set; }
        public virtual string DescricaoModeloReferencia { get; set; }
        public virtual string DescricaoModeloTabela { get; set; }
        public virtual string VersaoFirmwareReferencia { get; set; }
        public virtual string VersaoFirmwareTabela { get; set; }



        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An exact runtime type is required, so a derived-type instance never equals one of
            // this class.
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
                    // Each value is boxed; shorts compare as shorts and strings ordinally with
                    // case, so two rows that differ only in the case of DescricaoMarca are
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

            // Reached when all nine values matched, strings null on both sides included.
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

            // The mask has nine slots, {0}| through {8}|, and a null string fills its slot with
            // nothing, so a row with every string null still yields a text that holds its four
            // numbers.
            return String.Format(mascaraFormatacao, propriedadesFormatacao).GetHashCode();

        }
    }
}
