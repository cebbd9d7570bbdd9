/*
 * Maps ControleAlteracaoDados to CONTROLE_ALT_DADOS. Each row holds a table id, a date and an ECF,
 * with a stored hash of that table's content, and takes its id from the GEN_CONTROLE_ALT_DADOS_ID
 * sequence.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ControleAlteracaoDadosMap : ClassMap<ControleAlteracaoDados>
    {
        public ControleAlteracaoDadosMap()
        {

            Table("CONTROLE_ALT_DADOS");

            // UnsavedValue(0) makes NHibernate treat an entity whose Id is 0 as new, so it inserts
            // the entity and draws the id from the sequence.
            Id(x => x.Id, "CONTROLE_ALT_DADOS_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_CONTROLE_ALT_DADOS_ID");

            // TABELA_ID, DATA and ECF_ID all name CONTROLE_ALT_DADOS_IDX1, so schema generation
            // builds one composite index over the three columns.
            Map(x => x.TabelaId, "TABELA_ID").Index("CONTROLE_ALT_DADOS_IDX1");
            Map(x => x.Data, "DATA").Index("CONTROLE_ALT_DADOS_IDX1");
            References(x => x.ECF, "ECF_ID").ForeignKey("FK_CONTROLE_ALT_DADOS_ECF").Index("CONTROLE_ALT_DADOS_IDX1");
            Map(x => x.HashCodeConteudoTabela, "HASH_CODE_PAF_ECF").Length(100);

        }
    }
}
