/*
 * Maps a payment-method exchange to TROCA_FORMAS_PGTO, with its total, COO number, ECF movement
 * date and optional vehicle and document data. It holds references to the ECF, Caixa, Cliente,
 * Conveniado and Funcionario. The Pagamentos and ItensTroco sets are read from child rows whose
 * TROCA_FORMAS_PGTO_ID points back here.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TrocaFormasPagamentoMap : ClassMap<TrocaFormasPagamento>
    {
        public TrocaFormasPagamentoMap()
        {
            Table("TROCA_FORMAS_PGTO");

            // An Id of 0 means not yet saved; the key then comes from the GEN_TROCA_FORMAS_PGTO_ID
            // sequence on insert.
            Id(x => x.Id, "TROCA_FORMAS_PGTO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_TROCA_FORMAS_PGTO_ID");

            Map(x => x.DataHoraCPU, "DATA_HORA_CPU");

            Map(x => x.ValorTotal, "VALOR_TOTAL");

            Map(x => x.NumeroCOO, "NUMERO_COO");

            Map(x => x.EmitiuComprovanteRecebimentoNaoFiscalEspecifico, "EMITIU_COMPROV_NF_ESPEC");

            Map(x => x.EmAndamento, "SN_EM_ANDAMENTO");

            Map(x => x.DataMovimentoECF, "DAT_MOVIMENTO_ECF");

            Map(x => x.PlacaVeiculo, "PLACA")
                .Length(7);

            Map(x => x.MarcaVeiculo, "MARCA")
                .Length(10);

            Map(x => x.Kilometragem, "KM");

            Map(x => x.Motorista, "MOTORISTA")
                .Length(20);

            Map(x => x.CPF_CNPJ_Cliente, "NUM_CPF_CNPJ")
                .Length(14);

            References(x => x.ECF, "ECF_ID")
                .ForeignKey("FK_TROCA_FORMAS_PGTO_ECF");

            References(x => x.Caixa, "CAIXA_ID")
                .ForeignKey("FK_TROCA_FORMAS_PGTO_CAIXA");

            References(x => x.Cliente, "PESSOA_ID")
                .ForeignKey("FK_TROCA_FORMAS_PGTO_PESSOA");

            References(x => x.Conveniado, "CONVENIADO_ID")
                .ForeignKey("FK_TROCA_FORMAS_PGTO_CONVENIADO");

            References(x => x.Funcionario, "FUNCIONARIO_ID")
                .ForeignKey("FK_TROCA_FORMAS_PGTO_FUNC");

            // Inverse with Cascade.None means that adding an item to this set writes nothing by
            // itself. Each child must be saved on its own and set the TROCA_FORMAS_PGTO_ID link
            // through its own mapping.
            HasMany(x => x.Pagamentos)
                .KeyColumn("TROCA_FORMAS_PGTO_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();

            // The same rule holds here: ItensTroco children are saved separately and own the key
            // column.
            HasMany(x => x.ItensTroco)
                .KeyColumn("TROCA_FORMAS_PGTO_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();
        }
    }
}
