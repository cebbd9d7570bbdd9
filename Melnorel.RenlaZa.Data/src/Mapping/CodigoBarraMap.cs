/*
 * Maps CodigoBarra to the COD_BARRA table with an application-assigned key, a required code of up
 * to 20 characters, and nullable links to Pessoa through PESSOA_ID and to Veiculo through PLACA.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CodigoBarraMap : ClassMap<CodigoBarra>
    {
        public CodigoBarraMap()
        {
            Table("COD_BARRA");
            Id(x => x.Id, "COD_BARRA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Codigo,      "COD_BARRA").Length(20).Not.Nullable();
            References(x => x.Pessoa ,  "PESSOA_ID").ForeignKey("FK_COD_BARRA_PESSOA");
            References(x => x.Veiculo , "PLACA").ForeignKey("FK_COD_BARRA_VEICULO");
        }
    }
}
