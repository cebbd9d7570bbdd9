/*
 * Stores ReducaoZ records in REDUCAOZ: ECF counters, totals, timestamps and reading data, two
 * child collections of totalizers and a link to the ECF row. The key generator is chosen when the
 * map is built, from CacheDados.UFAdotaPAFECF.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ReducaoZMap : ClassMap<ReducaoZ>
    {
        public ReducaoZMap()
        {
            Table("REDUCAOZ");

            // The flag is read only once, when the session factory builds this map, so it must
            // already hold its final value; changing it later does not switch generators. When it
            // is true the caller supplies Id, otherwise GEN_REDUCAOZ_ID does.
            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "REDUCAOZ_ID").UnsavedValue(0).GeneratedBy.Assigned();
            else
                Id(x => x.Id, "REDUCAOZ_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_REDUCAOZ_ID");

            Map(x => x.NumeroECF, "NUMERO_ECF");

            Map(x => x.NumeroUsuarioECF, "NUM_USUARIO_ECF");
            
            Map(x => x.VersaoFirmwareECF, "VERSAO_FIRMWARE_ECF").Length(10);
            
            Map(x => x.DataHoraGravacaoFirmware, "DH_GRAV_FIRMWARE");
            
            Map(x => x.DataHoraGravacaoUsuario, "DH_GRAV_USUARIO");
            
            // Precision 10 and scale 2 allow eight integer digits and two decimals, for example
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

            Map(x => x.DadosLeituraECF, "DADOS_LEITURA_ECF")
                .CustomType("StringClob")
                .Length(5000);

            Map(x => x.NumeroReducoesRestantes, "NUM_RZ_RESTANTES_ECF");
            
            Map(x => x.COOInicial, "COO_INICIAL");
            
            Map(x => x.COOFinal, "COO_FINAL");

            Map(x => x.RZEmitidaAutomaticamentePeloECF, "AUTOMATICA");
            
            Map(x => x.ExecutouProcedimentosVinculadosAReducaoZ_PAFECF, "EXEC_PROCED_PAFECF");
            
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            
            // Cascade.None means saving or deleting a ReducaoZ never touches its partial
            // totalizers; each child row carries REDUCAOZ_ID and must be saved on its own.
            // TotalizadoresNF follows the same rules.
            HasMany(x => x.TotalizadoresParciais)
                .Cascade.None()
                .AsSet()
                .KeyColumn("REDUCAOZ_ID");
            
            HasMany(x => x.TotalizadoresNF)
                .Cascade.None()
                .AsSet()
                .KeyColumn("REDUCAOZ_ID");

            References(x => x.ECF, "ECF_ID").ForeignKey("FK_REDUCAOZ_ECF");
        }
    }
}
