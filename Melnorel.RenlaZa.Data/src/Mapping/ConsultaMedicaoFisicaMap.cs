/*
 * Maps a physical tank measurement query to CONSULTA_MED_FIS: when it ran and when reading
 * finished, the PDV, measurement type, online read error, movement date and shift, and whether it
 * is the shift-opening measurement, plus its items.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade ConsultaMedicaoFisica
    /// </summary>
    public class ConsultaMedicaoFisicaMap : ClassMap<ConsultaMedicaoFisica>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public ConsultaMedicaoFisicaMap()
        {
            Table("CONSULTA_MED_FIS");

            Id(x => x.Id, "CONSULTA_MED_FIS_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CONSULTA_MED_FIS_ID");
            Map(x => x.DataHoraConsulta, "DAT_HOR_CPU");
            Map(x => x.DataHoraTerminoLeitura, "DAT_HOR_TERMINO_LEITURA");
            Map(x => x.NumeroPDV, "PDV_ID");
            Map(x => x.TipoMedicaoNumerico, "TIPO_MEDICAO");
            Map(x => x.ErroLeituraOnline, "ERRO_LEITURA_ONLINE");
            // These three columns share IDX_ABERTURA_TURNO_DAT_TN, forming one composite index on
            // date, shift and opening flag.
            Map(x => x.DataMovimento, "DAT_MOVIMENTO").Index("IDX_ABERTURA_TURNO_DAT_TN");
            Map(x => x.Turno, "TURNO_ID").Index("IDX_ABERTURA_TURNO_DAT_TN");
            Map(x => x.MedicaoAberturaTurno, "MEDICAO_ABERTURA_TURNO").Index("IDX_ABERTURA_TURNO_DAT_TN");

            // Inverse with Cascade.None: saving or deleting a query never touches its items, which
            // must be saved and deleted separately and carry CONSULTA_MED_FIS_ID themselves.
            HasMany<ItemConsultaMedicaoFisica>(x => x.Itens)
                .KeyColumn("CONSULTA_MED_FIS_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();
        }
    }
}
