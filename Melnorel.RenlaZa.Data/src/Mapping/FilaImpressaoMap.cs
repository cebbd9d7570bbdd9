/*
 * Maps FilaImpressao to FILA_IMPRESSAO. A print queue has a description, column count, numeric
 * queue type, error message and active flag.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FilaImpressaoMap : ClassMap<FilaImpressao>
    {
        public FilaImpressaoMap()
        {
            this.Table("FILA_IMPRESSAO");

            // The caller assigns Id, and an Id of 0 is treated as a new, unsaved queue.
            this.Id(x => x.Id, "FILA_IMPRESSAO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            this.Map(x => x.Descricao, "DESCRICAO").Length(50);
            this.Map(x => x.NumeroColunasImpressao, "NUMERO_COLUNAS_IMPR");
            this.Map(x => x.TipoFilaNumerico, "TIPO_FILA_PRODUCAO_ID");
            this.Map(x => x.MensagemAvisoErro, "MSG_AVISO_ERRO").Length(200);
            this.Map(x => x.Ativa, "SN_ATIVO");
        }
    }
}
