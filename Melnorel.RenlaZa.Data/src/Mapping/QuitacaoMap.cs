/*
 * Maps a debt settlement to QUITACAO, with scalar columns, four many-to-one links, and inverse
 * sets of payments and ItensTroco. The id strategy is read from CacheDados.UFAdotaPAFECF once,
 * when the map is constructed. When it is true, the application assigns ids; otherwise they come
 * from GEN_QUITACAO_ID. Child rows write QUITACAO_ID themselves and are never saved through the
 * settlement.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class QuitacaoMap : ClassMap<Quitacao>
    {
        public QuitacaoMap()
        {
            Table("QUITACAO");

            // With either strategy, UnsavedValue(0) makes an Id of 0 mark an entity that has not
            // been saved yet.
            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "QUITACAO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Assigned();
            else
                Id(x => x.Id, "QUITACAO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_QUITACAO_ID");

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

            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_QUITACAO_VENDA");
            References(x => x.Cliente, "CLIENTE_ID").ForeignKey("FK_QUITACAO_CLIENTE");
            References(x => x.ECF, "ECF_ID").ForeignKey("FK_QUITACAO_ECF");
            References(x => x.Funcionario, "FUNCIONARIO_ID").ForeignKey("FK_QUITACAO_FUNCIONARIO");

            // Inverse leaves QUITACAO_ID to be written by the child side (PagamentoMap's Quitacao
            // reference), and Cascade.None means each payment or change item must be saved on its
            // own.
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
