/*
 * Maps Extrato entries: the due date and amount for a Cliente, a Boleto link, and EmpresaId and
 * PFWinId kept as plain columns without foreign keys.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ExtratoMap : ClassMap<Extrato>
    {
        public ExtratoMap()
        {
            this.Table("EXTRATO");
            Id(x => x.Id, "EXTRATO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_EXTRATO_ID");
            this.Map(x => x.DataVencimento, "DAT_VENCIMENTO");
            this.Map(x => x.Valor, "VALOR");

            this.Map(x => x.EmpresaId, "EMPRESA_ID");
            this.Map(x => x.PFWinId, "PFWIN_ID");

            // Both CLIENTE_ID and SITUACAO name IDX_EXT_CLIENTE_SITUACAO, so schema generation
            // builds a single index over the two columns.
            this.References(x => x.Cliente, "CLIENTE_ID").ForeignKey("FK_EXTRATO_CLIENTE").Index("IDX_EXT_CLIENTE_SITUACAO");
            this.Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_EXT_CLIENTE_SITUACAO");
            this.References(x => x.Boleto, "BOLETO_ID").ForeignKey("FK_EXTRATO_BOLETO");
        }
    }
}
