/*
 * Maps Combustivel to COMBUSTIVEL with an application-assigned key. Five columns are required:
 * DESCRICAO, ABREVIACAO, the three-character CODNOME, ORDEM and SN_LMC. The rest are optional
 * value columns plus a link to Tipo.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CombustivelMap : ClassMap<Combustivel>
    {
        public CombustivelMap()
        {
            Table("COMBUSTIVEL");
            // With Assigned, the caller sets the Id before saving, and because 0 is the unsaved
            // value, an Id of 0 marks the object as not yet saved.
            Id(x => x.Id,"COMBUSTIVEL_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao ,"DESCRICAO").Length(30).Not.Nullable();
            Map(x => x.Abreviacao ,"ABREVIACAO").Length(10).Not.Nullable();
            Map(x => x.Codinome ,"CODNOME").Length(3).Not.Nullable();
            Map(x => x.Ordem ,"ORDEM").Not.Nullable();
            Map(x => x.LMC, "SN_LMC").Not.Nullable();
            Map(x => x.SecretariaFazenda, "SECRETARIA_FAZENDA");
            Map(x => x.CodigoTicketTefDiscado ,"COD_TICKETCAR");
            Map(x => x.FolhamaticEFiscalCI ,"FOLHAMATIC_EFISCAL_CI");
            Map(x => x.CT ,"CT");
            Map(x => x.CTO ,"CTO");
            Map(x => x.CodigoTicketTefDedicado ,"COD_TICKET_TEF");
            // These three lengths, 9, 100 and 8, bound the generated columns and the string
            // parameters sent for them.
            Map(x => x.CodigoANP ,"CODIGO_ANP").Length(9);
            Map(x => x.DescricaoANP ,"DESC_ANP").Length(100);
            Map(x => x.CodigoNCM , "CODIGO_NCM").Length(8);
            Map(x => x.HashCodePAFECF ,"HASH_CODE_PAF_ECF");
            Map(x => x.CSTPisCofinsNumerica ,"CST_PIS_COFINS");
            Map(x => x.CodigoCEST ,"CODIGO_CEST").Length(7);
            // These two account ids are plain values, not mapped references, so no join or foreign
            // key is produced for them.
            Map(x => x.IdContaContabilCreditoRevenda, "CONTA_ID_CREDITO_REVENDA");
            Map(x => x.IdContaContabilCreditoConsumo, "CONTA_ID_CREDITO_CONSUMO");
            Map(x => x.PercentualICMSFCP, "PER_ALIQUOTA_FCP_DESTINO");
            Map(x => x.PercentualICMSEfetivo, "PER_ALIQUOTA_EFETIVA");
            Map(x => x.PercentualReducaoICMSEfetivo, "PER_REDUCAO_BASE_CALCULO");
            Map(x => x.CodigoBeneficioFiscal, "CODIGO_BENEFICIO").Length(10);
            // TIPO_COMBUSTIVEL_ID has no Not.Nullable, so a Combustivel may be stored without a
            // Tipo.
            References(x => x.Tipo ,"TIPO_COMBUSTIVEL_ID").ForeignKey("FK_COMBUSTIVEL_TIPO_COMB");
        }
    }
}
