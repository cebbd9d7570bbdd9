/*
 * Maps ParametroIntegracaoSistema to PRM_INTEGRACAO with an assigned key and three text columns.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ParametroIntegracaoSistemaMap : ClassMap<ParametroIntegracaoSistema>
    {
        public ParametroIntegracaoSistemaMap()
        {
            Table("PRM_INTEGRACAO");

            Id(x => x.Id, "PRM_INTEGRACAO_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Descricao, "NOME_CAMPO").Length(100);
            // StringClob with a length of 2^30 − 1 maps HINT as a large text column instead of a
            // bounded string.
            Map(x => x.DescricaoDetalhada, "HINT").CustomType("StringClob").Length(1073741823);
            Map(x => x.ValorPadrao, "VALOR_PADRAO").Length(30);
        }
    }
}
