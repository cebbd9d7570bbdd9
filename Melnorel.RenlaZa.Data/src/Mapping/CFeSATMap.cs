/*
 * Maps the electronic tax receipt from a fiscal device as a subclass of the fiscal-document
 * hierarchy. Its sale and cancellation data go in CFE_SAT, joined on DOCUMENTO_FISCAL_ID. Most
 * fields come in sale and cancellation pairs, and each row references the device record.
 */
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CFeSATMap : SubclassMap<CFeSAT>
    {
        public CFeSATMap()
        {
            this.DiscriminatorValue(((int)DocumentoFiscalTipo.CFeSAT));

            base.Join("CFE_SAT", j =>
            {
                j.KeyColumn("DOCUMENTO_FISCAL_ID");

                // The sale and cancellation access keys use the same length, so both fit the same
                // column size.
                j.Map(x => x.ChaveAcessoVenda, "CHAVE_ACESSO").Length(47);
                j.Map(x => x.ChaveAcessoCancelamento, "CHAVE_ACESSO_CANCELAMENTO").Length(47);

                j.Map(x => x.CodigoRetornoVenda, "CODIGO_RETORNO");
                j.Map(x => x.CodigoRetornoCancelamento, "CODIGO_RETORNO_CANCELAMENTO");
                j.Map(x => x.NumeroCFeCancelamento, "NUMERO_CFE_CANCELAMENTO").Length(5); 

                j.Map(x => x.DataHoraVenda, "DAT_HORA_EMISSAO");
                j.Map(x => x.DataHoraCancelamento, "DAT_HORA_CANCELAMENTO");

                j.Map(x => x.CodigoErroAlertaVenda, "CODIGO_ERRO_ALERTA_VENDA");
                j.Map(x => x.CodigoErroAlertaCancelamento, "CODIGO_ERRO_ALERTA_CANCELAMENTO");
                // Length sets the column size for schema generation and string parameters.
                j.Map(x => x.AssinaturaQRCodeVenda, "ASSINATURA_QRCODE_VENDA").Length(344);   

                // This many-to-one through SAT_ID loads the device record that issued the receipt.
                j.References(x => x.DadosSAT, "SAT_ID")
                    .ForeignKey("FK_CFE_SAT_SAT");
            });
        }
    }
}
