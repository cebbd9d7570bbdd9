/*
 * Maps TotalizadorNFReducaoZ onto TOTNF_REDUCAOZ as sequence-keyed rows with an ECF index, a
 * required 30-character description, and an operation count and total, each tied to a ReducaoZ.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TotalizadorNFReducaoZMap : FluentNHibernate.Mapping.ClassMap<TotalizadorNFReducaoZ>
	{
		public TotalizadorNFReducaoZMap()
		{
			this.Table("TOTNF_REDUCAOZ");
			this.Id(x => x.Id, "TOTNF_REDUCAOZ_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TOTNF_REDUCAOZ_ID");
			this.Map(x => x.IndiceECF, "INDICE_ECF");
			this.Map(x => x.Descricao, "DESCRICAO").Length(30).Not.Nullable();
			this.Map(x => x.ContadorOperacoes, "CONTADOR_OPERACOES");
			this.Map(x => x.TotalOperacoes, "TOTAL_OPERACOES");
			// This is many-to-one, so several totalizer rows may point at the same ReducaoZ
			// through REDUCAOZ_ID.
			this.References(x => x.ReducaoZ, "REDUCAOZ_ID").ForeignKey("FK_TOTNF_REDUCAOZ_RZ");
		}
	}
}
