/*
 * Maps RegistroSelecao to HISTORICO_SELECOES. It stores an entity's type and id, the PDV number,
 * the last selection time, the selection count and the frequency order, with ids drawn from the
 * GEN_HIST_SELECOES_ID sequence.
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
            Map(x => x.NumeroPDV, "PDV_ID");
            Map(x => x.DataHoraUltimaSelecao, "DH_ULTIMA_SELECAO");
            Map(x => x.QuantidadeSelecoes, "QTD_SELECOES");
            Map(x => x.OrdemFrequenciaUtilizacao, "ORDEM_FREQ_USO");
        }
    }
}
