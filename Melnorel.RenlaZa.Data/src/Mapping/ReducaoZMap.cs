/*
 * Maps ReducaoZ to REDUCAOZ with its counters, totals, timestamps and ECF reading data, two child
 * collections and a reference to ECF. The id strategy is chosen from CacheDados.UFAdotaPAFECF at
 * the time the map is built.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ReducaoZMap : ClassMap<ReducaoZ>
    {
        public ReducaoZMap()
        {
            Table("REDUCAOZ");

            // The flag is read only while this constructor runs. When it is set, the caller must
            // assign Id before saving; otherwise NHibernate draws it from GEN_REDUCAOZ_ID. In both
            // cases an Id of 0 marks the entity as not yet saved.
            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "REDUCAOZ_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "REDUCAOZ_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_REDUCAOZ_ID");
            }

            Map(x => x.NumeroECF, "NUMERO_ECF");
            Map(x => x.NumeroUsuarioECF, "NUM_USUARIO_ECF");
            Map(x => x.VersaoFirmwareECF, "VERSAO_FIRMWARE_ECF").Length(10);
            Map(x => x.DataHoraGravacaoFirmware, "DH_GRAV_FIRMWARE");
            Map(x => x.DataHoraGravacaoUsuario, "DH_GRAV_USUARIO");
            // Precision 10 with scale 2 allows eight digits before the point, for example
            // 12345678.90.
            Map(x => x.TotalGeral, "TOT_GERAL").Precision(10).Scale(2);
            Map(x => x.TotalVendaBruta, "TOT_VENDA_BRUTA");
            Map(x => x.ContadorReinicioOperacao, "CONT_REINICIO_OPERACAO");
            Map(x => x.ContadorReducaoZ, "CONT_REDUCAO_Z");
            Map(x => x.ContadorOrdemOperacao, "CONT_ORDEM_OPERACAO");
            Map(x => x.ContadorCupomFiscal, "CONT_CUPOM_FISCAL");
            Map(x => x.DataMovimento, "DAT_MOVIMENTO").Not.Nullable();
            Map(x => x.DataHoraEmissao, "DH_EMISSAO_RZ");
            Map(x => x.DataHoraGravacaoCPU, "DH_GRAVACAO_CPU");
            Map(x => x.DataHoraGravacaoECF, "DH_GRAVACAO_ECF");
            Map(x => x.DadosLeituraECF, "DADOS_LEITURA_ECF").CustomType("StringClob").Length(5000);
            Map(x => x.NumeroReducoesRestantes, "NUM_RZ_RESTANTES_ECF");
            Map(x => x.COOInicial, "COO_INICIAL");
            Map(x => x.COOFinal, "COO_FINAL");
            Map(x => x.RZEmitidaAutomaticamentePeloECF, "AUTOMATICA");
            Map(x => x.ExecutouProcedimentosVinculadosAReducaoZ_PAFECF, "EXEC_PROCED_PAFECF");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            // These collections are not inverse, so NHibernate writes REDUCAOZ_ID on the child
            // rows itself. Because nothing cascades, the children must already be saved.
            HasMany(x => x.TotalizadoresParciais).Cascade.None().KeyColumn("REDUCAOZ_ID").AsSet();
            HasMany(x => x.TotalizadoresNF).Cascade.None().KeyColumn("REDUCAOZ_ID").AsSet();

            References(x => x.ECF, "ECF_ID").ForeignKey("FK_REDUCAOZ_ECF");
        }
    }
}
