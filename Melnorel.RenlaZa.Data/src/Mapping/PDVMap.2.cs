/*
 * Maps PDV to the PDV table with a key the application assigns and a required Descricao of at most
 * 10 characters. It also maps three optional columns and a many-to-one link to Cobertura held in
 * COBERTURA_ID.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class PDVMap : ClassMap<PDV>
    {
        public PDVMap()
        {
            Table("PDV");
            Id(x => x.Id, "PDV_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(10).Not.Nullable();
            Map(x => x.DataHoraUltimaVenda, "DAT_HORA_ULTIMA_VENDA");
            Map(x => x.ResponsavelFechamentoEncerrantes, "RESPONSAVEL_FECHAMENTO");
            Map(x => x.Ativo, "SN_ATIVO");
            References(x => x.Cobertura, "COBERTURA_ID").ForeignKey("FK_PDV_COBERTURA");
        }
    }
}
