/*
 * Maps the loyalty point rules of IPP_KMV, giving points per product, type and business within a
 * validity range.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
	/// <summary>
	/// Mapeamento da Classe Kmv
	/// </summary>
	public class KmvMap : FluentNHibernate.Mapping.ClassMap<Kmv>
	{
		public KmvMap()
		{
			Table("IPP_KMV");

			// This key always comes from the sequence, whatever the state flag.
			Id(x => x.Id, "KMV_ID").UnsavedValue(0).GeneratedBy
				.Sequence("GEN_KMV_ID");

			Map(x => x.Empresa_Id, "EMPRESA_ID");
			Map(x => x.Produto, "PRODUTO");
			Map(x => x.Tipo, "TIPO");
			Map(x => x.Pontos, "PONTOS");
			Map(x => x.Vigencia_Ini, "VIGENCIA_INI");
			Map(x => x.Vigencia_Fim, "VIGENCIA_FIM");
			Map(x => x.Negocio, "NEGOCIO");
		}
	}
}
