/*
 * Maps FilaSAT to FILA_SAT with an assigned key, a description, an error message and a monitoring
 * flag.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FilaSATMap : ClassMap<FilaSAT>
    {
        public FilaSATMap()
        {
            this.Table("FILA_SAT");

            this.Id(x => x.Id, "FILA_SAT_ID").UnsavedValue(0).GeneratedBy.Assigned();
            this.Map(x => x.Descricao, "DESCRICAO").Length(50);
            this.Map(x => x.MensagemAvisoErro, "MSG_AVISO_ERRO").Length(200);
            this.Map(x => x.MonitoramentoAtivo, "MONITORAMENTO_ATIVO");
            // VENDA_ID is a plain value rather than a reference, so no foreign key is declared and
            // no Venda is loaded.
            this.Map(x => x.IdVenda, "VENDA_ID");
        }
    }
}
