/*
 * Maps debt settlements to QUITACAO. It uses the same CacheDados.UFAdotaPAFECF switch as
 * PreContaMap to choose between caller-assigned keys and keys from sequence GEN_QUITACAO_ID. A row
 * records totals, interest, generated credit and printed-document numbers. It also links the
 * Caixa, the customer, the ECF, the employee, the payments and the change items.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class QuitacaoMap : ClassMap<Quitacao>
    {
        public QuitacaoMap()
            : base()
        {
            Table("QUITACAO");

            // The flag is read when this map is constructed. Under Assigned the caller supplies Id
            // before saving, and an Id of 0 still means unsaved.
            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "QUITACAO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "QUITACAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_QUITACAO_ID");
            }

            Map(x => x.DataHoraCPU, "DATA_HORA_CPU");
            Map(x => x.NumeroCOO, "Numero_COO");
            Map(x => x.NumeroCONF, "Numero_CONF");
            Map(x => x.ValorTotal, "VALOR_TOTAL");
            Map(x => x.Observacao, "OBSERVACAO").Length(96);
            Map(x => x.JurosGerado, "JUROS");
            Map(x => x.DescontoGerado, "DESPESA");
            Map(x => x.NumeroCPFCNPJ, "NUM_CPF_CNPJ").Length(14);
            Map(x => x.IdRecibo, "RECIBO_ID");
            Map(x => x.QuitacaoCheques, "SN_QUITACAO_CHEQUES");
            Map(x => x.ValorHaverGerado, "VALOR_HAVER_GERADO");
            Map(x => x.EmitiuComprovanteRecebimentoNaoFiscalEspecifico, "EMITIU_COMPROV_NF_ESPEC");
            Map(x => x.EmAndamento, "SN_EM_ANDAMENTO");

            Map(x => x.DataMovimentoECF, "DAT_MOVIMENTO_ECF");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            References(x => x.Caixa, "CAIXA_ID")
                .ForeignKey("FK_QUITACAO_VENDA");

            References(x => x.Cliente, "CLIENTE_ID")
                .ForeignKey("FK_QUITACAO_CLIENTE");

            References(x => x.ECF, "ECF_ID")
                .ForeignKey("FK_QUITACAO_ECF");

            References(x => x.Funcionario, "FUNCIONARIO_ID")
                .ForeignKey("FK_QUITACAO_FUNCIONARIO");

            // Both collections are Inverse with Cascade.None, so payments and change items set
            // their own QUITACAO_ID. They must be saved or deleted on their own, because saving a
            // Quitacao writes none of them.
            HasMany(x => x.Pagamentos)
                .KeyColumn("QUITACAO_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();

            HasMany(x => x.ItensTroco)
                .KeyColumn("QUITACAO_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();
        }
    }
}
