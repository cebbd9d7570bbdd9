/*
 * Maps ControleAlteracaoDados to table CONTROLE_ALT_DADOS, storing a TABELA_ID, a date and an ECF
 * reference with a hash column of up to 100 characters.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region ControleAlteracaoDadosMap 
	public class ControleAlteracaoDadosMap : ClassMap<ControleAlteracaoDados>
	{
		public ControleAlteracaoDadosMap()
		{
			Table("CONTROLE_ALT_DADOS");

			Id(x => x.Id, "CONTROLE_ALT_DADOS_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_CONTROLE_ALT_DADOS_ID");			
			// TABELA_ID, DATA and ECF_ID share the index name CONTROLE_ALT_DADOS_IDX1, so schema
			// generation makes one composite index over them.
			Map(x => x.TabelaId, "TABELA_ID").Index("CONTROLE_ALT_DADOS_IDX1"); 
			Map(x => x.Data, "DATA").Index("CONTROLE_ALT_DADOS_IDX1");
			References(x => x.ECF, "ECF_ID").ForeignKey("FK_CONTROLE_ALT_DADOS_ECF").Index("CONTROLE_ALT_DADOS_IDX1");
			Map(x => x.HashCodeConteudoTabela, "HASH_CODE_PAF_ECF").Length(100); 
        }
    }
	#endregion ControleAlteracaoDadosMap
}
