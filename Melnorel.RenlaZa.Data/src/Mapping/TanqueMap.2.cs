/*
 * Maps Tanque onto TANQUE with a caller-assigned key, dates of installation and deactivation each
 * paired with a turno column, and many-to-one links to Cobertura, Combustivel and Tipo.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TanqueMap : FluentNHibernate.Mapping.ClassMap<Tanque>
	{
		public TanqueMap()
		{
			this.Table("TANQUE");
			this.Id(x => x.Id, "TANQUE_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.CodigoAutomacao, "COD_AUTOMACAO").Length(2);
			// Only this flag and the key are non-nullable, so the other columns and all three
			// references may be null.
			this.Map(x => x.LeituraEspecifica, "SN_LEITURA_ESPECIFICA").Not.Nullable();
			this.Map(x => x.Lastro, "LASTRO");
			this.Map(x => x.DataInstalacao, "DATA_INSTALACAO");
			// The turno values are stored as plain columns, not as references.
			this.Map(x => x.TurnoInstalacao, "TURNO_INSTALACAO");
			this.Map(x => x.DataDesativacao, "DATA_DESATIVACAO");
			this.Map(x => x.TurnoDesativacao, "TURNO_DESATIVACAO");
			this.References(x => x.Cobertura, "COBERTURA_ID").ForeignKey("FK_TANQUE_COBERTURA");
			this.References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_TANQUE_COMBUSTIVEL");
			this.References(x => x.Tipo, "TIPO_TANQUE_ID").ForeignKey("FK_TANQUE_TIPO_TANQUE");
		}
	}
}
