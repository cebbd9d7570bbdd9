/*
 * Maps Aliquota to table ALIQUOTA with a sequence-generated key and the PERCENTUAL, ISS and
 * QTD_PROD_SERV columns, with no associations.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region AliquotaMap
	public class AliquotaMap : ClassMap<Aliquota>
	{
		public AliquotaMap()
		{
			Table("ALIQUOTA");

			Id(x => x.Id, "ALIQUOTA_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_ALIQUOTA_ID");
			Map(x => x.Percentual, "PERCENTUAL");
            Map(x => x.ISS, "ISS");
            Map(x => x.QtdProdutosServicos, "QTD_PROD_SERV");
		}
	}
	#endregion AliquotaMap
}
