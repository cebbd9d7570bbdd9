/*
 * Maps TotalizadorParcialReducaoZ onto TOTPARC_REDUCAOZ, picking the key generator from a cached
 * setting and tying each totalizer row to a ReducaoZ.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TotalizadorParcialReducaoZMap : FluentNHibernate.Mapping.ClassMap<TotalizadorParcialReducaoZ>
	{
		public TotalizadorParcialReducaoZMap()
		{
			this.Table("TOTPARC_REDUCAOZ");
            // The flag is read once, when this constructor runs while mappings are built, so a
            // later change has no effect until they are rebuilt: true makes callers assign Id, and
            // false draws Id from GEN_TOTPARC_REDUCAOZ_ID.
            if (CacheDados.UFAdotaPAFECF)
            {
                this.Id(x => x.Id, "TOTPARC_REDUCAOZ_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else 
            {
                this.Id(x => x.Id, "TOTPARC_REDUCAOZ_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TOTPARC_REDUCAOZ_ID");
            }
			this.Map(x => x.TipoTotalizadorNumerico, "TIPO_TOTPARC");
			this.Map(x => x.IndiceECF, "INDICE_ECF");
			this.Map(x => x.BaseCalculo, "BASE_CALCULO");
			this.Map(x => x.Percentual, "PERCENTUAL");
			this.Map(x => x.ValorTotalizador, "VAL_TOTALIZADOR");
			this.Map(x => x.CodigoFisco, "CODIGO_FISCO").Length(10);
			this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
			this.References(x => x.ReducaoZ, "REDUCAOZ_ID").ForeignKey("FK_TOTPARC_REDUCAOZ_RZ");
		}
	}
}
