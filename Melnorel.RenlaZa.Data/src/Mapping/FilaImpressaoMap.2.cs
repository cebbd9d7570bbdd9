/*
 * Maps FilaImpressao to table FILA_IMPRESSAO with a caller-assigned key, using the fluent Column
 * form for every property.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FilaImpressaoMap : ClassMap<FilaImpressao>
    {
        public FilaImpressaoMap()
        {
            Table("FILA_IMPRESSAO");
            Id(x => x.Id).Column("FILA_IMPRESSAO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao).Column("DESCRICAO").Length(50);
            Map(x => x.NumeroColunasImpressao).Column("NUMERO_COLUNAS_IMPR");
            // TipoFilaNumerico is stored as a number in TIPO_FILA_PRODUCAO_ID, and no foreign key
            // is declared for it.
            Map(x => x.TipoFilaNumerico).Column("TIPO_FILA_PRODUCAO_ID");
            Map(x => x.MensagemAvisoErro).Column("MSG_AVISO_ERRO").Length(200);
            Map(x => x.Ativa).Column("SN_ATIVO");
        }
    }
}
