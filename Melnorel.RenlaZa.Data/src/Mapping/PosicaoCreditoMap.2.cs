/*
 * Maps PosicaoCredito to POSICAO_CREDITO as one row of credit figures: the oldest note due date,
 * then a balance, an open total and an open count for notes and again for cheques.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PosicaoCreditoMap : ClassMap<PosicaoCredito>
    {
        public PosicaoCreditoMap()
        {
            Table("POSICAO_CREDITO");
            // The key is assigned rather than generated, and an Id of 0 is treated as not yet
            // saved.
            Id(x => x.Id, "POSICAO_CREDITO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.DataVencimentoNotaMaisAntiga, "DAT_VENC_NOTA_MAIS_ANTIGA");
            Map(x => x.SaldoCreditoNotasPrazo, "SALDO_CREDITO_NOTA_PRAZO");
            Map(x => x.ValorTotalNotasEmAberto, "VALOR_TOTAL_NOTAS_ABERTAS");
            Map(x => x.QtdNotasEmAberto, "QTD_NOTAS_ABERTAS");
            Map(x => x.SaldoCreditoCheques, "SALDO_CREDITO_CHEQUES");
            Map(x => x.ValorTotalChequesEmAberto, "VALOR_TOTAL_CHEQUES_ABERTOS");
            Map(x => x.QtdChequesEmAberto, "QTD_CHEQUES_ABERTOS");
        }
    }
}
