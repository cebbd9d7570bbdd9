/*
 * Stores one cheque consultation per row in HIST_CONSULTA_CHEQUES, keyed from
 * GEN_HIST_CONSULTA_CHEQUES_ID. Each row holds the document queried, the outcome of the internal
 * and external checks, and the employee who ran it.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class HistoricoConsultaChequeMap : ClassMap<HistoricoConsultaCheque>
    {
        public HistoricoConsultaChequeMap()
        {
            Table("HIST_CONSULTA_CHEQUES");

            Id(x => x.Id, "HIST_CONSULTA_CHEQUES_ID").UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_HIST_CONSULTA_CHEQUES_ID");

            Map(x => x.CPF_CNPJ_Consultado, "CPF_CNPJ").Length(14);
            Map(x => x.DataHoraConsulta, "DH_CONSULTA");
            Map(x => x.DataMovimento, "DATA_MOVIMENTO");
            // Result messages longer than 400 characters do not fit this column.
            Map(x => x.MensagensResultado, "MENSAGENS_RESULTADO").Length(400);
            // NumeroPDV is stored in PDV_ID as a plain value, with no reference or foreign key.
            Map(x => x.NumeroPDV, "PDV_ID");
            Map(x => x.TipoResultadoConsultaInternaNumerico, "TIPO_RESULTADO");
            Map(x => x.Turno, "TURNO");
            Map(x => x.ConsultaServicoExternoRetornouOcorrencia, "CONS_EXT_RET_OCORRENCIA");
            Map(x => x.OcorreuErroConsultaServicoExterno, "OCORREU_ERRO_CONS_EXT");

            References(x => x.Funcionario, "FUNCIONARIO_ID").ForeignKey("FK_HIST_CONSULTA_CHQ_FUNC");
        }
    }
}
