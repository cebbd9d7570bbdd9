/*
 * Maps PDA to table PDA with an application-assigned key, descriptive columns and a many-to-one
 * Cobertura reference.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PDAMap : ClassMap<PDA>
    {
        public PDAMap()
        {
            Table("PDA");

            // Assigned ids must be set by the caller before saving, and an Id left at 0 is still
            // treated as unsaved.
            Id(x => x.Id, "PDA_ID").UnsavedValue(0).GeneratedBy.Assigned();

            // Declared not null, so Descricao must be set before the row is saved.
            Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
            Map(x => x.NumeroPDVTransferenciaVendas, "TRANSFERIR_PARA_PDV");
            Map(x => x.Ativo, "SN_ATIVO");

            References(x => x.Cobertura, "COBERTURA_ID").ForeignKey("FK_PDA_COBERTURA");
        }
    }
}
