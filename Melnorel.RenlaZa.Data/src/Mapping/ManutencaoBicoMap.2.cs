/*
 * Maps ManutencaoBico onto MANUTENCAO_BICO with plain value columns and a many-to-one link to
 * Bico. The key strategy is picked from the static flag CacheDados.UFAdotaPAFECF inside the
 * constructor. The flag is read only when the map is built, so changing it later has no effect on
 * a session factory already configured from this map.
 */
#region using

using FluentNHibernate.Mapping;

#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ManutencaoBicoMap : ClassMap<ManutencaoBico>
    {
        public ManutencaoBicoMap()
        {
            Table("MANUTENCAO_BICO");

            // When the flag is true the caller must supply Id before saving; otherwise the
            // database sequence GEN_MANUTENCAO_BICO_ID fills it on insert. In both cases an Id of
            // 0 marks an unsaved object.
            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "MANUTENCAO_BICO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "MANUTENCAO_BICO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_MANUTENCAO_BICO_ID");
            }

            Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            Map(x => x.Turno, "TURNO_ID");
            Map(x => x.NumeroPDV, "PDV_ID");
            Map(x => x.DataHora, "DATA_HORA");
            Map(x => x.Motivo, "MOTIVO").Length(50);
            Map(x => x.NumeroIntervencao, "NUMERO_INTERVENCAO");
            // The Length values here only size string columns in the exported schema; the mapping
            // does no format or digit check on these values.
            Map(x => x.CNPJ_Empresa, "CNPJ_EMPRESA").Length(14);
            Map(x => x.CPF_Tecnico, "CPF_TECNICO").Length(11);
            Map(x => x.NomeTecnico, "NOME_TECNICO").Length(30);
            Map(x => x.NumeroLacreRemovido, "NUMERO_LACRE_REMOVIDO").Length(15);
            Map(x => x.NumeroLacreAplicado, "NUMERO_LACRE_APLICADO").Length(15);
            Map(x => x.EncerranteAnterior, "ENCERRANTE_ANTERIOR");
            Map(x => x.EncerrantePosterior, "ENCERRANTE_POSTERIOR");
            Map(x => x.TipoRegistroManutencaoBicoNumerico, "TIPO_REGISTRO");
            Map(x => x.JustificativaOcorrencia, "JUSTIFICATIVA").Length(120);
            Map(x => x.MedidasAdotadas, "MEDIDAS_ADOTADAS").Length(120);
            Map(x => x.DataHoraUltimaAlteracao, "DH_ULT_ALTERACAO");
            // The hash column is stored as an ordinary value; nothing in this mapping computes or
            // verifies it.
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            // Bico is loaded as a many-to-one through BICO_ID, and FK_MANUTENCAO_BICO_BICO names
            // its constraint in the exported schema.
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_MANUTENCAO_BICO_BICO");
        }
    }
}
