/*
 * Maps a phone top-up to RECARGA_CELULAR. It holds host identifiers, the Lote, Serie, NSU and Pin
 * strings, a promotional message, and a numeric modality and status, and links to a receita, an
 * operadora and a top-up product.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class RecargaCelularMap : ClassMap<RecargaCelular>
    {
        public RecargaCelularMap()
        {
            Table("RECARGA_CELULAR");

            // A top-up with Id 0 is treated as new, and its key is drawn from
            // GEN_RECARGA_CELULAR_ID on insert.
            Id(x => x.Id, "RECARGA_CELULAR_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_RECARGA_CELULAR_ID");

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
            // The generated schema gives SITUACAO its own single-column index, so queries that
            // filter top-ups by status can use it.
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_SITUACAO_RECARGA_CEL");
            

            References(x => x.Receita, "RECEITA_ID").ForeignKey("FK_RECARGA_CELULAR_RECEITA");
            References(x => x.Operadora, "OPERADORA_TELEFONIA_ID").ForeignKey("FK_RECARGA_CELULAR_OPERADORA");
            References(x => x.Produto, "PRODUTO_RECARGA_TEL_ID").ForeignKey("FK_RECARGA_CELULAR_PROD_REC");
        }
    }
}
