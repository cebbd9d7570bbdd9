/*
 * Holds one queued task record with its type, state, error-handling mode, payload, result and
 * VendaId, and gives it value equality. Each enum property has a short twin that reads and writes
 * the same stored value. Equals and GetHashCode both use reflection over the public primitive,
 * string, DateTime and TimeSpan properties, so the enums take part only through their short twins.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Tarefa
    {
        public virtual int Id { get; set; }
        public virtual TiposTarefa TipoTarefa { get; set; }
        /// <summary>
        /// Casts through the enum both ways. Reading returns the number of the stored TiposTarefa,
        /// and writing any short stores it even if no enum member has that value.
        /// </summary>
        public virtual short TipoTarefaNumerica { get { return (short)TipoTarefa; } set { TipoTarefa = (TiposTarefa)value; } }
        public virtual int IdentificadorFila { get; set; }
        public virtual DateTime DataHora { get; set; }
        public virtual string Conteudo { get; set; }
        public virtual SituacoesTarefa Situacao { get; set; }
        /// <summary>
        /// Same pattern as TipoTarefaNumerica: SituacaoNumerica and Situacao share one value, so
        /// setting either one changes both.
        /// </summary>
        public virtual short SituacaoNumerica { get { return (short)Situacao; } set { Situacao = (SituacoesTarefa)value; } }
        public virtual TiposTratamentoErroExecucaoTarefa TipoTratamentoErroExecucaoTarefa { get; set; }
        public virtual short TipoTratamentoErroExecucaoTarefaNumerico { get { return (short)TipoTratamentoErroExecucaoTarefa; } set { TipoTratamentoErroExecucaoTarefa = (TiposTratamentoErroExecucaoTarefa)value; } }
        public virtual bool AguardarDecisaoAposOcorrenciaErro { get; set; }
        public virtual bool ErroExecucao { get; set; }
        public virtual string MensagemResultadoExecucao { get; set; }
        public virtual string Resposta { get; set; }
        public virtual int VendaId { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            // Requires the exact runtime type, so a subclass instance is never equal to a base
            // instance even when their values match.
            if (obj == null || obj.GetType() != GetType())
                return false;
            var atributosClasse = GetType().GetProperties(System.Reflection.BindingFlags.Instance |
                                                              System.Reflection.BindingFlags.Public);
            // IsPrimitive is false for enums and classes, so TipoTarefa and the other enum
            // properties are skipped here; their short twins carry the comparison instead.
            foreach (var atributo in atributosClasse.Cast<System.Reflection.PropertyInfo>().
                Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var firstObj = atributo.GetValue(this, null);
                var secondObj = atributo.GetValue(obj, null);
                // Each pair counts as matching when both values are null, or when both are
                // non-null and Equals on the boxed values is true.
                if (firstObj != null && secondObj != null)
                {
                    if (!firstObj.Equals(secondObj))
                        return false;
                }
                else if ((firstObj == null && secondObj != null) || (firstObj != null && secondObj == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Hashes a text built from the same property set that Equals compares, so equal instances
        /// get equal hashes. Sorting by name fixes each property's position. For example,
        /// properties with values 7 and "abc" give the format "{0}|{1}|" and the text "7|abc|".
        /// Changing any of these properties changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
            var atributosClasse = GetType().GetProperties(System.Reflection.BindingFlags.Instance |
                                                              System.Reflection.BindingFlags.Public).
                Cast<System.Reflection.PropertyInfo>().
                Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).
                OrderBy(p => p.Name);
            var formatHashString = String.Empty;
            var hashString = new object[atributosClasse.Count()];
            var atributoIndice = 0;
            foreach(var atributo in atributosClasse)
            {
                formatHashString += "{" + atributoIndice + "}|";
                hashString[atributoIndice] = atributo.GetValue(this, null);
                atributoIndice++;
            }
            // String.Format writes a null as empty text, so null and "" give the same text and the
            // same hash, although Equals still tells them apart.
            var hashCode = String.Format(formatHashString, hashString).GetHashCode();
            return hashCode;

        }
    }
}
