/*
 * Records a fuel's stock quantity at the start of a day, tied to the time of the establishment's
 * first printer document, together with a replication flag and the PAF-ECF configuration hash.
 * Equality and hashing take Id, Quantidade, that date-time, ReplicarParaPFWin and HashCodePAFECF
 * by reflection. The Combustivel reference is left out, so which fuel the row is for does not
 * affect either.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class EstoqueCombustivelInicioDia
    {
        public virtual int Id { get; set; }

        public virtual Combustivel Combustivel { get; set; }

        public virtual double Quantidade { get; set; }

        public virtual DateTime DataHoraPrimeiroDocumentoECFEstabelecimento { get; set; }

        /// <summary>
        ///     Flag que diz se deve replicar o registro atual ou não para a PFWin
        /// </summary>
        public virtual bool ReplicarParaPFWin { get; set; }

        /// <summary>
        /// Armazena o HashCode da configuração do PAF-ECF para identificar de que empresa o documento fiscal do ECF pertence
        /// Principalmente para poder diferenciar uma empresa da outra nas bases Remotas (DRE) do PostoFacil quando um segundo PAF-ECF for homologado
        /// </summary>
        public virtual int HashCodePAFECF { get; set; }

        //Implementação dos métodos Equals() e GetHashCode() para realizar uma comparação entre instâncias do objeto baseada nos valores do objeto
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            // ReplicarParaPFWin is a bool and is compared, so changing the flag makes the row
            // unequal to a copy taken before the change.
            foreach (var prop in props.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                                          (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object valOriginal = prop.GetValue(this, null);
                object valOutroObj = prop.GetValue(obj, null);

                if (valOriginal != null && valOutroObj != null)
                {
                    // Quantidade is a double compared exactly. DateTime equality compares ticks
                    // only, so two times that differ just in Kind are equal.
                    if (!valOriginal.Equals(valOutroObj))
                        return false;
                }
                else if (!(valOriginal == null && valOutroObj == null) || (valOriginal != null && valOutroObj == null)) return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // In name order the slots are DataHoraPrimeiroDocumentoECFEstabelecimento,
            // HashCodePAFECF, Id, Quantidade and ReplicarParaPFWin, with the bool shown as True or
            // False.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                        .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                      (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                        .OrderBy(x => x.Name);

            string format = string.Empty;
            object[] args = new object[props.Count()];

            int i = 0;

            foreach (System.Reflection.PropertyInfo p in props)
            {
                format += "{" + i.ToString() + "}|";
                args[i] = p.GetValue(this, null);
                i++;
            }

            int hashCode = string.Format(format, args).GetHashCode();

            return hashCode;
        }
    }
}
