/*
 * Holds one selection record and gives it value equality. Equals compares, one by one, every
 * public property whose type is primitive, string, DateTime or TimeSpan, which here is all seven,
 * Id included. GetHashCode formats the same properties, sorted by name, into one pipe-separated
 * string and hashes that text, so equal records produce equal hashes.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class RegistroSelecao
    {

        public virtual int Id { get; set; }
        public virtual int TipoEntidade { get; set; }
        public virtual int IdEntidade { get; set; }
        public virtual int NumeroPDV { get; set; }
        public virtual System.DateTime DataHoraUltimaSelecao { get; set; }
        public virtual long QuantidadeSelecoes { get; set; }
        public virtual int OrdemFrequenciaUtilizacao { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Runtime types must match exactly, so an instance of a derived type never equals one
            // of this type, even with the same values.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // A property of another type, such as decimal or an enum, would be skipped here and in
            // GetHashCode alike.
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

            // With Id 5, IdEntidade 40, NumeroPDV 1, OrdemFrequenciaUtilizacao 2,
            // QuantidadeSelecoes 3 and TipoEntidade 7, the text is the date in the current
            // culture's format followed by |5|40|1|2|3|7|, because DataHoraUltimaSelecao sorts
            // first.
            return String.Format(mascaraFormatacao, propriedadesFormatacao).GetHashCode();

        }
    }
}
