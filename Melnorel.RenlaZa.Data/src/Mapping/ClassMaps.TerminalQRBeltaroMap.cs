/*
 * Stores TerminalQRBeltaro entities in TERMINAL_QR_BELTARO with activation and deactivation times, an
 * active column and a many-to-one link to the PDV.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TerminalQRBeltaroMap : ClassMap<TerminalQRBeltaro>
    {
        public TerminalQRBeltaroMap()
        {
            Table("TERMINAL_QR_BELTARO");

            Id(x => x.Id, "TERMINAL_QR_BELTARO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TERMINAL_QR_BELTARO_ID");

            Map(x => x.IdPOS, "ID_POS").Length(36);

            Map(x => x.DescricaoPOS, "DESCRICAO_POS").Length(255);

            Map(x => x.DataAtivacao, "DATA_HORA_ATIVACAO");

            Map(x => x.Ativo, "ATIVO");

            Map(x => x.DataDesativacao, "DATA_HORA_DESATIVACAO");

            Map(x => x.SmartPosTerminalId, "SMART_POS_TERMINAL_ID");

            // The foreign key name only affects generated schema; loading reads PDV_ID to find the
            // linked PDV.
            References(x => x.PDV, "PDV_ID").ForeignKey("FK_TERMINAL_QR_BELTARO_PDV");
        }
    }
}
