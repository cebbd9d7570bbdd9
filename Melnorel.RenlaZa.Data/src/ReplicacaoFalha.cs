/*
 * Records one failed replication of a table row: the task, the primary key (as text and as a
 * number), the table name and operation, the error message, timestamps, and whether it was
 * resolved or caused by a deadlock. The replication direction is held as an enum and mirrored as a
 * short and as a readable label. Equality and hashing reflect over the scalar properties, so the
 * short and the label stand in for the enum there.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Linked to Modules: [RenlaZa] > Motor de Replicação
    /// </summary>
    public class ReplicacaoFalha
    {
        public virtual int Id { get; set; }
        
        /// <summary>
        /// FK para TAREFA_REPLICACAO.TAR_ID
        /// </summary>
        public virtual int IdTarefaReplicacao { get; set; }
        
        /// <summary>
        /// Mapeamento para FALHA_REPLICACAO.FAL_CHAVE_PRIMARIA
        /// </summary>
        public virtual string ChavePrimaria { get; set; }

        /// <summary>
        /// Mapeamento para FALHA_REPLICACAO.FAL_CHAVE_PRIMARIA_NUMERICA
        /// </summary>
        public virtual int ChavePrimariaNumerica { get; set; }

        public virtual string NomeTabela { get; set; }
        public virtual string OperacaoReplicacao { get; set; }

        public virtual string MensagemErro { get; set; }
        public virtual bool Resolvida { get; set; }
        
        public virtual System.DateTime DataHoraInclusao { get; set; }
        public virtual System.DateTime DataHoraUltimaAtualizacao { get; set; }
        public virtual System.DateTime DataHoraResolucao { get; set; }
        
        /// <summary>
        /// Propriedade Tipada para ser (De)Para SentidoReplicacaoNumerico
        /// </summary>
        public virtual Melnorel.RenlaZa.Data.Enum.SentidosReplicacao SentidoReplicacao { get; set; }
        
        /// <summary>
        /// Propriedade para Mapeamento do NHibernate
        /// </summary>
        public virtual short SentidoReplicacaoNumerico
        {
            get
            {
                return (short)this.SentidoReplicacao;
            }
            set
            {
                // The cast does not validate, so a stored number with no matching enum member is
                // kept as is and reads back unchanged.
                this.SentidoReplicacao = (Melnorel.RenlaZa.Data.Enum.SentidosReplicacao)value;
            }
        }

        public virtual bool ErroDeadlock { get; set; }

        public virtual string DescricaoSentidoReplicacao 
        { 
            get 
            {
                // Any direction other than DeCaixaParaRetaguarda, including an undefined number
                // set through SentidoReplicacaoNumerico, is labelled "Retaguarda p/ Caixa".
                return this.SentidoReplicacao == Melnorel.RenlaZa.Data.Enum.SentidosReplicacao.DeCaixaParaRetaguarda ? "Caixa p/ Retaguarda" : "Retaguarda p/ Caixa";
            } 
        }

        public ReplicacaoFalha () { }

        /// <summary>
        /// Compares every scalar property, including Id, the resolution flag, the three timestamps,
        /// SentidoReplicacaoNumerico and the DescricaoSentidoReplicacao label. The enum property is
        /// skipped because an enum is not primitive. Two records for the same row and table but
        /// with different Id values are therefore never equal.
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

            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType));

            foreach (var p in properties)
            {
                var thisValue = p.GetValue(this);
                var objValue = p.GetValue(obj);

                // Both null is a match; null on one side only returns false.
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
        /// Hashes the scalar values joined with bars in property-name order. For example,
        /// ChavePrimaria comes before ChavePrimariaNumerica. Marking a failure resolved or updating
        /// DataHoraUltimaAtualizacao changes the hash, so the record must not be changed while it
        /// is stored in a hash-based collection.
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

            // Dates and other values are formatted with the current culture, and a null string
            // becomes an empty segment.
            var hashCode = string.Format(strSomaPropriedades, strParametrosFormatacao).GetHashCode();

            return hashCode;
        }
    }
}
