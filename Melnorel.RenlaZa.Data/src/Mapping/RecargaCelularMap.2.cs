/*
 * Maps RecargaCelular to RECARGA_CELULAR with keys drawn from GEN_RECARGA_CELULAR_ID. It holds the
 * DDD and phone, host and CFWin identifiers, lot, series, NSU, PIN, modality, value and
 * promotional message, plus links to Receita, Operadora and Produto.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class RecargaCelularMap : ClassMap<RecargaCelular>
    {
        public RecargaCelularMap()
        {
            Table("RECARGA_CELULAR");

            // An Id of 0 marks an unsaved row, and NHibernate takes the next sequence value for it
            // on insert.
            Id(x => x.Id, "RECARGA_CELULAR_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Sequence("GEN_RECARGA_CELULAR_ID");
            Map(x => x.DataHoraHost, "DATA_HORA_HOST");
            Map(x => x.DDD, "DDD");
            Map(x => x.Telefone, "TELEFONE");
            Map(x => x.IdentificadorCFWin, "IDENTIF_CFWIN");
            Map(x => x.IdentificadorHost, "IDENTIF_HOST");
            Map(x => x.Lote, "LOTE").Length(50);
            Map(x => x.Serie, "SERIE").Length(20);
            Map(x => x.NSU, "NSU").Length(50);
            Map(x => x.Pin, "PIN").Length(50);
            Map(x => x.ModalidadeNumerica, "MODALIDADE");
            Map(x => x.Valor, "VALOR");
            Map(x => x.MensagemPromocional, "MENSAGEM_PROMOCIONAL").Length(500);
            // SITUACAO gets its own index, so queries that filter recharges by this column need
            // not scan the table.
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_SITUACAO_RECARGA_CEL");
            References(x => x.Receita, "RECEITA_ID").ForeignKey("FK_RECARGA_CELULAR_RECEITA");
            References(x => x.Operadora, "OPERADORA_TELEFONIA_ID").ForeignKey("FK_RECARGA_CELULAR_OPERADORA");
            References(x => x.Produto, "PRODUTO_RECARGA_TEL_ID").ForeignKey("FK_RECARGA_CELULAR_PROD_REC");
        }
    }
}
