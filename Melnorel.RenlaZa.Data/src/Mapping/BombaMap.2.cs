/*
 * Maps pumps to the BOMBA table, and the lengths set here only shape the generated columns.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class BombaMap : ClassMap<Bomba>
	{
		public BombaMap()
		{
			this.Table("BOMBA");
			// Ids are assigned by the caller, so Id must be set before saving, and an Id still at
			// 0 is treated as new.
			this.Id(x => x.Id, "BOMBA_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.NumeroSerie, "NUM_SERIE").Length(50);
			this.Map(x => x.NomeFabricante, "NOME_FABRICANTE").Length(60);
			this.Map(x => x.Modelo, "MODELO").Length(30);
			this.Map(x => x.TipoMedicaoNumerico, "TIPO_MEDICAO");
			this.Map(x => x.Ativa, "SN_ATIVO");
		}
	}
}
