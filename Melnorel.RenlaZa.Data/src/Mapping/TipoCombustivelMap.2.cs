/*
 * Maps TipoCombustivel onto TIPO_COMBUSTIVEL with a caller-assigned key, where every column except
 * the hash is required, including the 3-character codinome and the order.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TipoCombustivelMap : FluentNHibernate.Mapping.ClassMap<TipoCombustivel>
	{
		public TipoCombustivelMap()
		{
			this.Table("TIPO_COMBUSTIVEL");
			this.Id(x => x.Id, "TIPO_COMBUSTIVEL_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.Descricao, "DESCRICAO").Not.Nullable().Length(15);
			// The property Codinome maps to a column spelled CODNOME.
			this.Map(x => x.Codinome, "CODNOME").Not.Nullable().Length(3);
			this.Map(x => x.Ordem, "ORDEM").Not.Nullable();
			this.Map(x => x.UnidadeMedida, "UND_MEDIDA").Not.Nullable();
			this.Map(x => x.LMC, "SN_LMC").Not.Nullable();
			this.Map(x => x.Combustivel, "SN_COMBUSTIVEL").Not.Nullable();
			this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
		}
	}
}
