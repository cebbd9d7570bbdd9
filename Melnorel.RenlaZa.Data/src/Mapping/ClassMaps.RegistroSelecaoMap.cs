/*
 * Records, per entity type, entity id and PDV number, the last selection time, the selection count
 * and the frequency rank in HISTORICO_SELECOES, with sequence ids.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class RegistroSelecaoMap : ClassMap<RegistroSelecao>
    {
        public RegistroSelecaoMap()
        {
            Table("HISTORICO_SELECOES");

            Id(x => x.Id, "HIST_SELECOES_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_HIST_SELECOES_ID");

            Map(x => x.TipoEntidade, "TIPO_ENTIDADE");

            Map(x => x.IdEntidade, "ENTIDADE_ID");

            // NumeroPDV is a plain number, not a reference, so no PDV entity is loaded with it.
            Map(x => x.NumeroPDV, "PDV_ID");

            Map(x => x.DataHoraUltimaSelecao, "DH_ULTIMA_SELECAO");
            
            Map(x => x.QuantidadeSelecoes, "QTD_SELECOES");

            Map(x => x.OrdemFrequenciaUtilizacao, "ORDEM_FREQ_USO");
        }
    }
}
