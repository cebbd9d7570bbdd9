/*
 * Maps HistoricoConsultaCheque to HIST_CONSULTA_CHEQUES, with ids from the
 * GEN_HIST_CONSULTA_CHEQUES_ID sequence. Each row holds one consultation: the queried CPF/CNPJ,
 * its timing, results, flags from the external service and the Funcionario who made it.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class HistoricoConsultaChequeMap : ClassMap<HistoricoConsultaCheque>
    {
        public HistoricoConsultaChequeMap()
        {
            Table("HIST_CONSULTA_CHEQUES");
            Id(x => x.Id).Column("HIST_CONSULTA_CHEQUES_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_HIST_CONSULTA_CHEQUES_ID") ;
            Map(x => x.CPF_CNPJ_Consultado).Column("CPF_CNPJ").Length(14);
            Map(x => x.DataHoraConsulta).Column("DH_CONSULTA");
            Map(x => x.DataMovimento).Column("DATA_MOVIMENTO");
            // Result messages are bounded to 400 characters in the generated column.
            Map(x => x.MensagensResultado).Column("MENSAGENS_RESULTADO").Length(400);
            // NumeroPDV is stored as a plain value in PDV_ID rather than as a reference, so no
            // foreign key is generated for it.
            Map(x => x.NumeroPDV).Column("PDV_ID");
            Map(x => x.TipoResultadoConsultaInternaNumerico).Column("TIPO_RESULTADO");
            Map(x => x.Turno).Column("TURNO");
            Map(x => x.ConsultaServicoExternoRetornouOcorrencia).Column("CONS_EXT_RET_OCORRENCIA");
            Map(x => x.OcorreuErroConsultaServicoExterno).Column("OCORREU_ERRO_CONS_EXT");
            References<Funcionario>(x => x.Funcionario).Column("FUNCIONARIO_ID").ForeignKey("FK_HIST_CONSULTA_CHQ_FUNC");
        }
    }
}
