/*
 * Maps TrocaFormasPagamento to TROCA_FORMAS_PGTO, an exchange record with CPU time, total, COO
 * number, receipt and in-progress flags, and ECF movement date. It holds optional vehicle and
 * customer details, references to ECF, caixa, customer, conveniado and employee, and two child
 * collections.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TrocaFormasPagamentoMap : ClassMap<TrocaFormasPagamento>
    {
        public TrocaFormasPagamentoMap()
        {
            Table("TROCA_FORMAS_PGTO");
            Id(x => x.Id, "TROCA_FORMAS_PGTO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TROCA_FORMAS_PGTO_ID");
            Map(x => x.DataHoraCPU, "DATA_HORA_CPU");
            Map(x => x.ValorTotal, "VALOR_TOTAL");
            Map(x => x.NumeroCOO, "NUMERO_COO");
            Map(x => x.EmitiuComprovanteRecebimentoNaoFiscalEspecifico, "EMITIU_COMPROV_NF_ESPEC");
            Map(x => x.EmAndamento, "SN_EM_ANDAMENTO");
            Map(x => x.DataMovimentoECF, "DAT_MOVIMENTO_ECF");

            // The plate fits 7 characters and the CPF/CNPJ column 14; all vehicle and customer
            // fields are optional.
            Map(x => x.PlacaVeiculo, "PLACA").Length(7);
            Map(x => x.MarcaVeiculo, "MARCA").Length(10);
            Map(x => x.Kilometragem, "KM");
            Map(x => x.Horimetro, "HORIMETRO");
            Map(x => x.Motorista, "MOTORISTA").Length(20);
            Map(x => x.CPF_CNPJ_Cliente, "NUM_CPF_CNPJ").Length(14);

            References(x => x.ECF, "ECF_ID").ForeignKey("FK_TROCA_FORMAS_PGTO_ECF");
            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_TROCA_FORMAS_PGTO_CAIXA");
            References(x => x.Cliente, "PESSOA_ID").ForeignKey("FK_TROCA_FORMAS_PGTO_PESSOA");
            References(x => x.Conveniado, "CONVENIADO_ID").ForeignKey("FK_TROCA_FORMAS_PGTO_CONVENIADO");
            References(x => x.Funcionario, "FUNCIONARIO_ID").ForeignKey("FK_TROCA_FORMAS_PGTO_FUNC");

            // Inverse means each payment's own TROCA_FORMAS_PGTO_ID writes the link, so adding to
            // this set alone stores nothing. With no cascade, each payment must be saved on its
            // own.
            HasMany(x => x.Pagamentos)
                .AsSet()
                .KeyColumn("TROCA_FORMAS_PGTO_ID")
                .Inverse()
                .Cascade.None();

            // Change items follow the same rules as the payments: inverse, uncascaded, and loaded
            // as a set without duplicates.
            HasMany(x => x.ItensTroco)
                .AsSet()
                .KeyColumn("TROCA_FORMAS_PGTO_ID")
                .Inverse()
                .Cascade.None();
        }
    }
}
