/*
 * Maps physical tank measurements to MEDICAO_FISICA. Each row ties a movement date, shift, tank
 * and fuel to a quantity, density and LeituraCM reading. It also records whether an electronic
 * gauge took the reading, an inclusion date, a PFWin replication state and the Caixa through
 * CAIXA_ID.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MedicaoFisicaMap : ClassMap<MedicaoFisica>
    {
        public MedicaoFisicaMap()
        {
            Table("MEDICAO_FISICA");      
  
            Id (x => x.Id, "MEDICAO_FISICA_ID").GeneratedBy.Sequence("GEN_MEDICAO_FISICA_ID").UnsavedValue(0);      
       
            // PFWIN_ID gets an index of its own for lookups by that id.
            Map(x => x.PFWinId, "PFWIN_ID").Index("MEDICAO_FISICA_PFWINID_IDX");
            
            // DAT_MOVIMENTO, TURNO_ID, TANQUE_ID and COMBUSTIVEL_ID share the name
            // MEDICAO_FISICA_DAT_TN_TQ_CB_IDX. Generated schema therefore builds one composite
            // index over all four columns, not four separate ones.
            Map(x => x.DataMovimento, "DAT_MOVIMENTO").Index("MEDICAO_FISICA_DAT_TN_TQ_CB_IDX");
            
            Map(x => x.IdTurno, "TURNO_ID").Index("MEDICAO_FISICA_DAT_TN_TQ_CB_IDX");
         
            References(x => x.Tanque, "TANQUE_ID").ForeignKey("FK_MEDICAO_FISICA_TANQUE").Index("MEDICAO_FISICA_DAT_TN_TQ_CB_IDX");
         
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_MEDICAO_FISICA_COMBUSTIVEL").Index("MEDICAO_FISICA_DAT_TN_TQ_CB_IDX");
         
            Map(x => x.LidaAtravesMedidorEletronico, "LIDA_MEDIDOR_ELETRONICO");
            
            Map(x => x.Quantidade, "QTDE");
            
            Map(x => x.Densidade, "DENSIDADE");
            
            Map(x => x.LeituraCM, "LEITURA_CM");
            
            // This DAT_INCLUSAO has no column default, so it holds only what the property carries
            // on insert.
            Map(x => x.DataInclusao, "DAT_INCLUSAO");
            
            Map(x => x.SituacaoReplicacaoParaPFWinNumerica, "SITUACAO_REPLICACAO_PFWIN");
         
            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_MEDICAO_FISICA_CAIXA");
         
        }
    }
}
