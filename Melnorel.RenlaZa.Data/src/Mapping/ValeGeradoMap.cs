/*
 * Maps each generated vale to VALE_GERADO as a flat record with no entity references. The record
 * holds the fiscal document type, series and number, customer ids, consumer CPF/CNPJ, sale and
 * vale values, the quantity supplied and the points generated.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ValeGeradoMap : ClassMap<ValeGerado>
    {
        public ValeGeradoMap()
        {
            Table("VALE_GERADO");

            Id(x => x.Id, "VALE_GERADO_ID")
                .UnsavedValue(0)
                .GeneratedBy
                .Sequence("GEN_VALE_GERADO_ID");

            Map(x => x.DataHora, "DATA_HORA");

            // PDV, IdCliente and IdClienteAvulso are plain columns. No foreign key is declared for
            // them here, and loading a vale never fetches the related entities.
            Map(x => x.PDV, "PDV");

            Map(x => x.TipoDocumentoFiscalNumerico, "TIPO_DOC_FISCAL");

            Map(x => x.SerieDocumentoFiscal, "SERIE_DOC_FISCAL")
                .Length(5);

            Map(x => x.NumeroDocumentoFiscal, "NUMERO_DOC_FISCAL");

            Map(x => x.IdCliente, "CLIENTE_ID");

            Map(x => x.IdClienteAvulso, "CLIENTE_AVULSO_ID");

            Map(x => x.CPF_CNPJ_Consumidor, "CPF_CNPJ_CONSUMIDOR")
                .Length(14);

            Map(x => x.ValorVenda, "VALOR_VENDA");

            Map(x => x.TipoValeNumerico, "TIPO_VALE");

            Map(x => x.NumeroVale, "NUMERO_VALE");

            Map(x => x.QuantidadeTotalAbastecida, "QTDE_TOTAL_ABASTECIDA");

            Map(x => x.ValorVale, "VALOR_VALE");

            Map(x => x.PontosGerados, "PONTOS_GERADOS");
        }
    }
}
