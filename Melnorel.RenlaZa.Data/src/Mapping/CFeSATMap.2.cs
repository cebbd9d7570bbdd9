/*
 * Maps the CFeSAT subclass of a discriminated hierarchy: base rows whose discriminator is 4 load
 * as CFeSAT, and its own fields live in the CFE_SAT table, joined one-to-one to the base row
 * through DOCUMENTO_FISCAL_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CFeSATMap : SubclassMap<CFeSAT>
    {
        public CFeSATMap()
        {
            DiscriminatorValue(4);

            // Because of Join, each save and load of a CFeSAT touches both tables. The CFE_SAT row
            // shares its base row's key, and DadosSAT is resolved from SAT_ID.
            Join("CFE_SAT", j =>
            {
                j.KeyColumn("DOCUMENTO_FISCAL_ID");
                j.Map(x => x.ChaveAcessoVenda, "CHAVE_ACESSO").Length(47);
                j.Map(x => x.ChaveAcessoCancelamento, "CHAVE_ACESSO_CANCELAMENTO").Length(47);
                j.Map(x => x.CodigoRetornoVenda, "CODIGO_RETORNO");
                j.Map(x => x.CodigoRetornoCancelamento, "CODIGO_RETORNO_CANCELAMENTO");
                j.Map(x => x.NumeroCFeCancelamento, "NUMERO_CFE_CANCELAMENTO").Length(5);
                j.Map(x => x.DataHoraVenda, "DAT_HORA_EMISSAO");
                j.Map(x => x.DataHoraCancelamento, "DAT_HORA_CANCELAMENTO");
                j.Map(x => x.CodigoErroAlertaVenda, "CODIGO_ERRO_ALERTA_VENDA");
                j.Map(x => x.CodigoErroAlertaCancelamento, "CODIGO_ERRO_ALERTA_CANCELAMENTO");
                j.Map(x => x.AssinaturaQRCodeVenda, "ASSINATURA_QRCODE_VENDA").Length(344);
                j.References(x => x.DadosSAT, "SAT_ID").ForeignKey("FK_CFE_SAT_SAT");
            });
        }
    }
}
