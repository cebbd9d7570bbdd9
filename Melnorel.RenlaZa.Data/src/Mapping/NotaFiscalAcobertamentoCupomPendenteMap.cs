/*
 * Maps NotaFiscalAcobertamentoCupomPendente to table NF_CUPOM_PENDENTE through FluentNHibernate,
 * with a sequence-generated key, scalar columns and a one-to-many Itens set keyed back to this
 * row.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class NotaFiscalAcobertamentoCupomPendenteMap : ClassMap<NotaFiscalAcobertamentoCupomPendente>
    {
        public NotaFiscalAcobertamentoCupomPendenteMap()
        {
            Table("NF_CUPOM_PENDENTE");

            // Keys come from sequence GEN_NF_CUPOM_PENDENTE_ID, and an Id of 0 marks the entity as
            // new, so saving it inserts a row.
            Id(x => x.Id, "NF_CUPOM_PENDENTE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_NF_CUPOM_PENDENTE_ID");

            Map(x => x.Numero, "NUMERO");
            Map(x => x.Serie, "SERIE");
            Map(x => x.DataHoraCPU, "DAT_HORA_CPU");
            Map(x => x.DataEmissao, "DAT_EMISSAO");
            Map(x => x.Turno, "TURNO");
            Map(x => x.NumeroPDV, "NUM_PDV");
            Map(x => x.CPF_CNPJ, "CPF_CNPJ");
            Map(x => x.ValorTotal, "VALOR_TOTAL");
            Map(x => x.CupomImpresso, "CUPOM_IMPRESSO");

            // The set is inverse with no cascade, so each item's own mapping writes
            // NF_CUPOM_PENDENTE_ID, and items must be saved separately.
            HasMany(x => x.Itens)
                .KeyColumn("NF_CUPOM_PENDENTE_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();
        }
    }
}
