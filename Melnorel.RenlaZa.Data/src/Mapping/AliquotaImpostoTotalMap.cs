/*
 * Maps AliquotaImpostoTotal to ALIQUOTA_IMPOSTO_TOTAL: each row holds a code with an exception
 * suffix and table type, four rates (national, imported, state, municipal), a two-letter UF and a
 * link to its PlanilhaImpostoTotal.
 */
using NHibernate.Type;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade AliquotaImpostoTotal
    /// </summary>
    public class AliquotaImpostoTotalMap : ClassMap<AliquotaImpostoTotal>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public AliquotaImpostoTotalMap()
        {
            Table("ALIQUOTA_IMPOSTO_TOTAL");


            // The caller must set the key before saving; unlike the sequence-keyed maps, no id
            // value is declared to mark a row as new.
            Id(x => x.Id, "ALIQUOTA_IMPOSTO_TOTAL_ID").GeneratedBy.Assigned();

            // CODIGO gets its own index, separate from the key, for lookups by code.
            Map(x => x.Codigo, "CODIGO").Index("ALIQUOTA_IMPOSTO_TOTAL_IDX1");
            Map(x => x.Excecao, "EXCECAO").Length(5);
            Map(x => x.TipoTabela, "TIPO_TABELA");

            Map(x => x.AliquotaNacional, "ALIQUOTA_NACIONAL");
            Map(x => x.AliquotaImportada, "ALIQUOTA_IMPORTADA");
            Map(x => x.AliquotaEstadual, "ALIQUOTA_ESTADUAL");
            Map(x => x.AliquotaMunicipal, "ALIQUOTA_MUNICIPAL");

            Map(x => x.UF, "UF").Length(2);

            // Many rates point to one PlanilhaImpostoTotal; only its id is stored in
            // PLANILHA_IMPOSTO_TOTAL_ID.
            References(x => x.PlanilhaImpostoTotal, "PLANILHA_IMPOSTO_TOTAL_ID").ForeignKey("FK_ALIQ_IMPOSTO_TOTAL_PLANILHA");
        }
    }
}
