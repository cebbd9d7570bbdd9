/*
 * Maps Aliquota to ALIQUOTA with a sequence-generated key, the percentage, the ISS column and a
 * count of products and services.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade Aliquota
    /// </summary>
    public class AliquotaMap : ClassMap<Aliquota>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public AliquotaMap()
        {
            Table("ALIQUOTA");

            // Id 0 marks a new row, whose key is then taken from GEN_ALIQUOTA_ID.
            Id(x => x.Id, "ALIQUOTA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ALIQUOTA_ID");

            Map(x => x.Percentual, "PERCENTUAL");
            Map(x => x.ISS, "ISS");
            Map(x => x.QtdProdutosServicos, "QTD_PROD_SERV");
        }
    }
}
