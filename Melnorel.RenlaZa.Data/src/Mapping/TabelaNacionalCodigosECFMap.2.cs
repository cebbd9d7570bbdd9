/*
 * Maps TabelaNacionalCodigosECF onto TAB_NACIONAL_ECF as flat values: marca, modelo and firmware
 * ids, each beside short text columns of 10 or 15 characters.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TabelaNacionalCodigosECFMap : FluentNHibernate.Mapping.ClassMap<TabelaNacionalCodigosECF>
	{
		public TabelaNacionalCodigosECFMap()
		{
			this.Table("TAB_NACIONAL_ECF");
			// Unlike the other assigned keys here, no unsaved value is set, so the key alone does
			// not mark an instance as new.
			this.Id(x => x.Id, "TAB_NACIONAL_ECF_ID").GeneratedBy.Assigned();
			this.Map(x => x.ID_Marca, "ID_MARCA");
			this.Map(x => x.DescricaoMarca, "DESCR_MARCA").Length(15);
			this.Map(x => x.ID_Modelo, "ID_MODELO");
			this.Map(x => x.DescricaoModeloReferencia, "DESCR_MODELO_REF").Length(15);
			this.Map(x => x.DescricaoModeloTabela, "DESCR_MODELO_TABELA").Length(15);
			this.Map(x => x.ID_Versao_Firmware, "ID_VERSAO_FIRMWARE");
			this.Map(x => x.VersaoFirmwareReferencia, "VERSAO_FIRMWARE_REF").Length(10);
			this.Map(x => x.VersaoFirmwareTabela, "VERSAO_FIRMWARE_TABELA").Length(10);
		}
	}
}
