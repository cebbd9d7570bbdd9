/*
 * Keeps, for each entity type, entity and PDV, how many times it was selected, when it was last
 * selected and its rank by frequency. Every property is an int, long or DateTime, so the
 * reflection-based Equals and GetHashCode take every property into account, Id and the counters
 * included. The two methods read the same property set, so equal records always share a hash.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class RegistroSelecao
    {

        #region CONSTRUCTORS
        public RegistroSelecao() { }

        #endregion


        #region PROPERTIES

        /// <summary>
        /// Propriedade para o mapeamento do [REGISTRO_SELECAO].[PSE_ID]
        /// Chave primária
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Propriedade para o mapeamento do [REGISTRO_SELECAO].[PSE_TIPO_ENTIDADE]
        /// </summary>
        public virtual int TipoEntidade { get; set; }
        
        /// <summary>
        /// Propriedade para o mapeamento do [REGISTRO_SELECAO].[PSE_ID_ENTIDADE]
        /// </summary>
        public virtual int IdEntidade { get; set; }

        /// <summary>
        /// Propriedade para o mapeamento do [REGISTRO_SELECAO].[PSE_PDV]
        /// </summary>
        public virtual int NumeroPDV { get; set; }

        /// <summary>
        /// Propriedade para o mapeamento do [REGISTRO_SELECAO].[PSE_ULTIMA_SELECAO]
        /// </summary>
        public virtual System.DateTime DataHoraUltimaSelecao { get; set; }

        /// <summary>
        /// Propriedade para o mapeamento do [REGISTRO_SELECAO].[PSE_FREQUENCIA_SELECAO]
        /// </summary>
        public virtual long QuantidadeSelecoes { get; set; }

        /// <summary>
        /// Propriedade para o mapeamento do [REGISTRO_SELECAO].[PSE_ORDEM]
        /// </summary>
        public virtual int OrdemFrequenciaUtilizacao { get; set; }    
        #endregion PROPERTIES

        #region METHODS
        /// <summary>
        /// All seven properties qualify, so the same entity on the same PDV is a different record
        /// once its QuantidadeSelecoes, DataHoraUltimaSelecao or OrdemFrequenciaUtilizacao changes.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // The filter keeps DateTime and the primitive int and long types, which covers every
            // property declared here.
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType));

            foreach (var p in properties)
            {
                var thisValue = p.GetValue(this);
                var objValue = p.GetValue(obj);

                // These are all value types and are never null, so each comparison goes through
                // the boxed value's Equals. A boxed int and a boxed long never match, but each
                // property keeps its own type, so this does not arise.
                if (thisValue != null)
                {
                    if (!thisValue.Equals(objValue))
                    {
                        return false;
                    }
                }
                else if (objValue != null || (thisValue != null && objValue == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The values are joined in the order DataHoraUltimaSelecao, Id, IdEntidade, NumeroPDV,
        /// OrdemFrequenciaUtilizacao, QuantidadeSelecoes, TipoEntidade. For example, Id 4 with all
        /// other numbers 1 gives "date|4|1|1|1|1|1|". Recording a new selection changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                                                                                             .OrderBy(p => p.Name);

            var strSomaPropriedades = string.Empty;
            var strParametrosFormatacao = new object[properties.Count()];
            var ix = 0;
            foreach (var p in properties)
            {
                strSomaPropriedades = $"{strSomaPropriedades}{{{ix}}}|";
                strParametrosFormatacao[ix] = p.GetValue(this);
                ix++;
            }

            // The date is formatted with the current culture, so the same record yields the same
            // text within one process.
            var hashCode = string.Format(strSomaPropriedades, strParametrosFormatacao).GetHashCode();

            return hashCode;
        }

        #endregion METHODS

    }
}
