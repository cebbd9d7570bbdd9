/*
 * Persists Tarefa records in TAREFA, storing the numeric forms of status, task type and
 * error-handling type, plus large text payloads for content and response.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Maps database records between <see cref="Tarefa"/> objects and
    /// their corresponding representation in the table 'TAREFA'.
    /// </summary>
    /// <remarks>
    /// <seealso cref="FluentNHibernate.Mapping.ClassMap{TNHibernateEntity}"/>
    /// </remarks>
    public class TarefaMap : ClassMap<Tarefa>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TarefaMap"/> class.
        /// </summary>
        public TarefaMap()
        {
            Table("TAREFA");

            Id(x => x.Id, "TAREFA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TAREFA_ID");
            // SITUACAO, IDENTIFICADOR_FILA and TIPO_TAREFA share the index name IDX_ORDEM_TAREFAS,
            // so schema generation builds one composite index over the three columns in this
            // order.
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_ORDEM_TAREFAS");
            Map(x => x.IdentificadorFila, "IDENTIFICADOR_FILA").Index("IDX_ORDEM_TAREFAS");
            Map(x => x.TipoTarefaNumerica, "TIPO_TAREFA").Index("IDX_ORDEM_TAREFAS");
            Map(x => x.DataHora, "DATA_HORA");
            // StringClob maps the string to a character large object, and the length of 1073741823
            // keeps it from being sized as a short varchar; RESPOSTA uses the same setting.
            Map(x => x.Conteudo, "CONTEUDO").CustomType("StringClob").Length(1073741823);
            Map(x => x.AguardarDecisaoAposOcorrenciaErro, "AGUARDAR_DECISAO_TRAT_ERRO");
            Map(x => x.ErroExecucao, "ERRO");
            Map(x => x.MensagemResultadoExecucao, "MSG_RESULT_EXECUCAO").Length(200);
            Map(x => x.TipoTratamentoErroExecucaoTarefaNumerico, "TIPO_TRATAM_ERRO");
            Map(x => x.Resposta, "RESPOSTA").CustomType("StringClob").Length(1073741823);
            Map(x => x.VendaId, "VENDA_ID");
        }
    }
}
