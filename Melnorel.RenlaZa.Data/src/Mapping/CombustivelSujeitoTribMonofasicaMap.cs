/*
 * Maps CombustivelSujeitoTribMonofasica, rows keyed by a caller-assigned Id that hold a
 * CODIGO_ANP, a description, a biodiesel flag, origin and tax unit numbers, an ICMS rate, a
 * required INICIO_VIGENCIA and an optional FIM_VIGENCIA.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CombustivelSujeitoTribMonofasicaMap : ClassMap<CombustivelSujeitoTribMonofasica>
    {
        public CombustivelSujeitoTribMonofasicaMap()
        {
            Table("COMB_SUJ_TRIB_MONOFASICA");

            Id(x => x.Id, "ID_COMB_MON")
                .UnsavedValue(0)
                .GeneratedBy
                .Assigned();
            // Not.Nullable makes these columns NOT NULL in schema export and lets NHibernate
            // reject a null property on save; CODIGO_ANP holds at most 9 characters.
            Map(x => x.CodigoANP, "CODIGO_ANP").Length(9).Not.Nullable();
            Map(x => x.Descricao, "DESCRICAO").Length(60).Not.Nullable();
            Map(x => x.TemMisturaBiodiesel, "PBIO").Not.Nullable();
            Map(x => x.OrigemNumerico, "ORIG_COMB");
            Map(x => x.UnTributariaNumerico, "U_TRIB");
            // Stored as numeric(7,4), the rate allows 3 digits before the point and 4 after, so
            // 17.5 is kept as 17.5000 while 1000.0 does not fit.
            Map(x => x.AliquotaICMS, "AD_REM_ICMS").CustomType<decimal>().Precision(7).Scale(4).Not.Nullable();
            Map(x => x.InicioVigencia, "INICIO_VIGENCIA").Not.Nullable();
            Map(x => x.FimVigencia, "FIM_VIGENCIA");
        }
    }
}
