/*
 * Records one loyalty points accrual per row in IPP_KMV_ACUMULO, keyed from GEN_KMV_ACUMULO_ID.
 * Every column is a plain value with no references, including the point-of-sale and company ids.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class IppKmvAcumuloMap : ClassMap<IppKmvAcumulo>
    {
        public IppKmvAcumuloMap()
        {
            Table("IPP_KMV_ACUMULO");

            // The sequence name drops the IPP_ prefix that the table uses, so neither name can be
            // derived from the other.
            Id(x => x.Id, "IPP_KMV_ACUMULO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_KMV_ACUMULO_ID");

            Map(x => x.PdvId, "PDV_ID");
            Map(x => x.EmpresaId, "EMPRESA_ID");
            Map(x => x.CodPedido, "COD_PEDIDO");
            Map(x => x.CpfConsumidor, "CPF_CONSUMIDOR");
            Map(x => x.NsuOrigem, "NSU_ORIGEM");
            Map(x => x.Msgkmv, "MSG_KMV");
            Map(x => x.SaldoKmv, "SALDO_KMV");
            Map(x => x.SaldoReais, "SALDO_REAIS");
            Map(x => x.ValorAcumulado, "VALOR_ACUMULADO");
            Map(x => x.CodErro, "COD_ERRO");
            Map(x => x.StatusProcessamento, "STATUS_PROCESSAMENTO");
            Map(x => x.DataInclusao, "DATA_INCLUSAO");
        }
    }
}
