/*
 * Maps Tarefa to TAREFA, storing situation, queue identifier, type, time, large text content and
 * response, along with the error-handling fields. Ids come from GEN_TAREFA_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TarefaMap : ClassMap<Tarefa>
    {
        public TarefaMap()
        {
            Table("TAREFA");
            
            Id(x => x.Id, "TAREFA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TAREFA_ID");

            // SITUACAO, IDENTIFICADOR_FILA and TIPO_TAREFA share IDX_ORDEM_TAREFAS, so generated
            // schema gets one composite index over the three columns.
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_ORDEM_TAREFAS");
            Map(x => x.IdentificadorFila, "IDENTIFICADOR_FILA").Index("IDX_ORDEM_TAREFAS");
            Map(x => x.TipoTarefaNumerica, "TIPO_TAREFA").Index("IDX_ORDEM_TAREFAS");
            Map(x => x.DataHora, "DATA_HORA");
            Map(x => x.Conteudo, "CONTEUDO").CustomType("StringClob").Length(1073741823);
            Map(x => x.AguardarDecisaoAposOcorrenciaErro, "AGUARDAR_DECISAO_TRAT_ERRO");
            Map(x => x.ErroExecucao, "ERRO");
            Map(x => x.MensagemResultadoExecucao, "MSG_RESULT_EXECUCAO").Length(200);
            Map(x => x.TipoTratamentoErroExecucaoTarefaNumerico, "TIPO_TRATAM_ERRO");
            Map(x => x.Resposta, "RESPOSTA").CustomType("StringClob").Length(1073741823);
        }
    }
}
