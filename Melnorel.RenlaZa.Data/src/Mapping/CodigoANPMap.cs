/*
 * Maps CodigoANP to CODIGO_ANP with a sequence key, a code of up to 9 characters indexed for
 * lookup, a description and the GERA_BLOCO_ICMSDEST setting.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade CodigoANP
    /// </summary>
    public class CodigoANPMap : ClassMap<CodigoANP>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public CodigoANPMap()
        {
            Table("CODIGO_ANP");

            // Id 0 means unsaved, so the key is then drawn from GEN_CODIGO_ANP_ID.
            Id(x => x.Id, "CODIGO_ANP_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CODIGO_ANP_ID");

            Map(x => x.Codigo, "CODIGO").Length(9).Index("CODIGO_ANP_IDX1");
            Map(x => x.Descricao, "DESCRICAO").Length(100);
            Map(x => x.GeraBlocoICMSDest, "GERA_BLOCO_ICMSDEST");
        }
    }
}
