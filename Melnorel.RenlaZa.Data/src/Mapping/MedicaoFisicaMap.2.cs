/*
 * Maps MedicaoFisica onto MEDICAO_FISICA with a key from the GEN_MEDICAO_FISICA_ID sequence and
 * many-to-one links to Tanque, Combustivel and Caixa. The index names take effect only when
 * NHibernate exports the schema.
 */
#region using
using FluentNHibernate.Mapping;
#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MedicaoFisicaMap : ClassMap<MedicaoFisica>
    {
        public MedicaoFisicaMap()
        {
            Table("MEDICAO_FISICA");

            Id(x => x.Id, "MEDICAO_FISICA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_MEDICAO_FISICA_ID");
            // PFWIN_ID gets its own single-column index, separate from the composite index below.
            Map(x => x.PFWinId, "PFWIN_ID").Index("MEDICAO_FISICA_PFWINID_IDX");
            // DAT_MOVIMENTO, TURNO_ID, TANQUE_ID and COMBUSTIVEL_ID all use the same index name,
            // so schema export builds one composite index over these four columns; renaming any
            // one of them would split it.
            Map(x => x.DataMovimento, "DAT_MOVIMENTO").Index("MEDICAO_FISICA_DAT_TN_TQ_CB_IDX");
            Map(x => x.IdTurno, "TURNO_ID").Index("MEDICAO_FISICA_DAT_TN_TQ_CB_IDX");

            References(x => x.Tanque, "TANQUE_ID").ForeignKey("FK_MEDICAO_FISICA_TANQUE").Index("MEDICAO_FISICA_DAT_TN_TQ_CB_IDX");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_MEDICAO_FISICA_COMBUSTIVEL").Index("MEDICAO_FISICA_DAT_TN_TQ_CB_IDX");

            Map(x => x.LidaAtravesMedidorEletronico, "LIDA_MEDIDOR_ELETRONICO");
            Map(x => x.Quantidade, "QTDE");
            Map(x => x.Densidade, "DENSIDADE");
            Map(x => x.LeituraCM, "LEITURA_CM");
            Map(x => x.DataInclusao, "DAT_INCLUSAO");
            Map(x => x.SituacaoReplicacaoParaPFWinNumerica, "SITUACAO_REPLICACAO_PFWIN");

            // Caixa is referenced through CAIXA_ID but is left out of the composite index.
            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_MEDICAO_FISICA_CAIXA");
        }
    }
}
