/*
 * Maps a customer's credit position to POSICAO_CREDITO as two parallel groups of three columns
 * each: the credit balance, the open total and the open count, first for term notes and then for
 * cheques.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PosicaoCreditoMap : ClassMap<PosicaoCredito>
    {
        public PosicaoCreditoMap()
        {
            Table("POSICAO_CREDITO");

            // The caller assigns the Id, since nothing is generated here; an Id of 0 marks an
            // unsaved row.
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
