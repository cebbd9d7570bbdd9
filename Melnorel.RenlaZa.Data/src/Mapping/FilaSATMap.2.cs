/*
 * Maps FilaSAT to table FILA_SAT: a caller-assigned key, a description, an error message of up to
 * 200 characters and a monitoring flag.
 */
using FluentNHibernate.Mapping;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FilaSATMap : ClassMap<FilaSAT>
    {
        public FilaSATMap()
        {
            Table("FILA_SAT");
            Id(x => x.Id, "FILA_SAT_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(50);
            Map(x => x.MensagemAvisoErro, "MSG_AVISO_ERRO").Length(200);
            Map(x => x.MonitoramentoAtivo, "MONITORAMENTO_ATIVO");
        }
    }
}
