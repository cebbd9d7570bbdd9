/*
 * Maps Bico to table BICO. Opening meter readings, automation addressing fields, price-change and
 * out-of-service flags, deactivation data and a PAF-ECF hash become plain columns. The cover, tank
 * and pump become many-to-one links through foreign-key columns. The caller assigns the key, and
 * an Id of 0 marks an unsaved instance.
 */
using FluentNHibernate.Mapping;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class BicoMap : ClassMap<Bico>
    {
        #region Construtor
        public BicoMap()
        {
            Table("BICO");
            Id(x => x.Id, "BICO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.EncerranteAberturaLitros, "ENC_ABERTURA_LTS");
            Map(x => x.EncerranteAberturaValor, "ENC_ABERTURA_VAL");
            Map(x => x.PrecisaoEncerrante, "PRECISAO_ENC").Length(4);
            Map(x => x.AutomacaoPulsos, "ATM_PULSOS");
            Map(x => x.AutomacaoPosicaoAbastecimento, "ATM_POSICAO_ABASTECIMENTO");
            Map(x => x.AutomacaoBomba, "ATM_BOMBA").Length(2);
            Map(x => x.AutomacaoCodigoLeitor, "ATM_COD_LEITOR").Length(2);
            Map(x => x.AutomacaoBico, "ATM_BICO");
            Map(x => x.BicoFora, "SN_BICO_FORA");
            Map(x => x.AutomacaoPonto, "ATM_PONTO").Length(2);
            Map(x => x.MudancaPreco, "SN_MUDANCA_PRECO");
            Map(x => x.CasasConversaoLitros, "CASAS_CONVERSAO_LTS");
            // TipoVenda is stored as a plain value in TIPO_VENDA_ID, not as a reference, so no
            // foreign key is declared for it.
            Map(x => x.TipoVenda, "TIPO_VENDA_ID");
            Map(x => x.UltimoPrecoEnviadoAutomacao, "ULT_PRECO_ENV_AUTOMACAO");
            Map(x => x.DataMovimentoDesativacao, "DATA_MOV_DESATIVACAO");
            Map(x => x.TurnoDesativacao, "TURNO_DESATIVACAO");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            // Each References call adds a foreign-key column on BICO, and the ForeignKey text
            // names the constraint when the schema is generated from these maps.
            References(x => x.Cobertura, "COBERTURA_ID").ForeignKey("FK_BICO_COBERTURA");
            References(x => x.Tanque, "TANQUE_ID").ForeignKey("FK_BICO_TANQUE");
            References(x => x.Bomba, "BOMBA_ID").ForeignKey("FK_BICO_BOMBA");
        }
        #endregion
    }
}
