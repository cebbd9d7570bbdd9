/*
 * Maps ColetaSangria to COLETA_SANGRIA with keys from GEN_COLETA_SANGRIA_ID. It holds three value
 * columns, a CAIXA_ID link to CaixaEmissao, and the set of rows in ListaSangrias that carry its
 * key.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ColetaSangriaMap : ClassMap<ColetaSangria>
    {
        public ColetaSangriaMap()
        {
            Table("COLETA_SANGRIA");
            Id(x => x.Id           ,"COLETA_SANGRIA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_COLETA_SANGRIA_ID");
            Map(x => x.DataHoraEmissaoCPU ,"DAT_HOR_EMISSAO_CPU");
            Map(x => x.QuantidadeSangrias ,"QTD_SANGRIAS");
            Map(x => x.ValorTotal         ,"VALOR_TOTAL");
            References(x => x.CaixaEmissao          ,"CAIXA_ID").ForeignKey("FK_COLETA_SANGRIA_CAIXA");
            
            // Inverse with no cascade means the child rows own COLETA_SANGRIA_ID. Changing
            // ListaSangrias writes nothing, and each child must be linked and saved on its own
            // side. AsSet holds no duplicates.
            HasMany(x => x.ListaSangrias).KeyColumn("COLETA_SANGRIA_ID").Inverse().AsSet().Cascade.None();
        }
    }
}
