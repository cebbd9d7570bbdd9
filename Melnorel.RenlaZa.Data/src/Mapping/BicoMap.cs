/*
 * Maps Bico to BICO. Each record carries the EncerranteAbertura litre and value figures, the
 * Automacao fields, flags such as BicoFora and MudancaPreco, and the deactivation movement date
 * and shift. It also references a Cobertura, Tanque and Bomba.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class BicoMap : ClassMap<Bico>
    {
        public BicoMap()
        {
            this.Table("BICO");

            // The caller assigns Id, and an Id of 0 marks an unsaved record.
            this.Id(x => x.Id, "BICO_ID").UnsavedValue(0).GeneratedBy.Assigned();            
            this.Map(x => x.EncerranteAberturaLitros, "ENC_ABERTURA_LTS");
            this.Map(x => x.EncerranteAberturaValor, "ENC_ABERTURA_VAL");
            this.Map(x => x.PrecisaoEncerrante, "PRECISAO_ENC").Length(4);
            this.Map(x => x.AutomacaoPulsos, "ATM_PULSOS");
            this.Map(x => x.AutomacaoPosicaoAbastecimento, "ATM_POSICAO_ABASTECIMENTO");
            this.Map(x => x.AutomacaoBomba, "ATM_BOMBA").Length(2);
            this.Map(x => x.AutomacaoCodigoLeitor, "ATM_COD_LEITOR").Length(2);
            this.Map(x => x.AutomacaoBico, "ATM_BICO");
            this.Map(x => x.BicoFora, "SN_BICO_FORA");
            this.Map(x => x.AutomacaoPonto, "ATM_PONTO").Length(2);
            this.Map(x => x.MudancaPreco, "SN_MUDANCA_PRECO");
            this.Map(x => x.CasasConversaoLitros, "CASAS_CONVERSAO_LTS");
            this.Map(x => x.TipoVenda, "TIPO_VENDA_ID");
            this.Map(x => x.UltimoPrecoEnviadoAutomacao, "ULT_PRECO_ENV_AUTOMACAO");
            this.Map(x => x.DataMovimentoDesativacao, "DATA_MOV_DESATIVACAO");
            this.Map(x => x.TurnoDesativacao, "TURNO_DESATIVACAO");
            this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            // Each of these three many-to-one links adds a foreign key column and loads lazily by
            // default. Reading them after the session closes therefore needs them loaded
            // beforehand.
            this.References(x => x.Cobertura, "COBERTURA_ID").ForeignKey("FK_BICO_COBERTURA");
            this.References(x => x.Tanque, "TANQUE_ID").ForeignKey("FK_BICO_TANQUE");
            this.References(x => x.Bomba, "BOMBA_ID").ForeignKey("FK_BICO_BOMBA");
        }
    }
}
