/*
 * Maps certificates to CERTIFICADO, storing the company certificate and the company data as large
 * text columns under a caller-assigned key.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class CertificadoMap : ClassMap<Certificado>
	{
		public CertificadoMap()
		{
			this.Table("CERTIFICADO");
			// Unlike most maps here, no UnsavedValue(0) is declared, so an Id of 0 is not marked
			// as the unsaved value.
			this.Id(x => x.Id, "CERTIFICADO_ID").GeneratedBy.Assigned();
			this.Map(x => x.CertificadoEmpresa, "CERTIFICADO_EMPRESA").CustomType("StringClob").Length(1073741823);
			this.Map(x => x.Empresa, "EMPRESA").CustomType("StringClob").Length(1073741823);
		}
	}
}
