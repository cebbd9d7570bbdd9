/*
 * Maps CFOP to table CFOP with a sequence key, code, description, apelido, the OUTRO_ESTADO and
 * SN_ATIVO flags, and a many-to-one NaturezaOperacao.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region CFOPMap
	public class CFOPMap : ClassMap<CFOP>
	{
		public CFOPMap()
		{
			Table("CFOP");

			Id(x => x.Id, "CFOP_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_CFOP_ID");
			Map(x => x.Cfop, "CFOP");
			// Schema generation and string parameter sizing use these lengths: 250 for DESCRICAO
			// and 30 for APELIDO.
			Map(x => x.Descricao, "DESCRICAO").Length(250);
			Map(x => x.Apelido, "APELIDO").Length(30);
			Map(x => x.OutroEstado, "OUTRO_ESTADO");
			Map(x => x.Ativo, "SN_ATIVO");
			References(x => x.NaturezaOperacao, "NATUREZA_OPERACAO_ID").ForeignKey("FK_CFOP_NATUREZA_OPERACAO");
		}
	}
	#endregion CFOPMap
}
