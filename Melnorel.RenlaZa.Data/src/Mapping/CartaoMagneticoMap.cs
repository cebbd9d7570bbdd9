/*
 * Maps magnetic cards to CARTAO_MAGNETICO, each with a card number, a discount or surcharge
 * percentage and its owning Pessoa.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class CartaoMagneticoMap : ClassMap<CartaoMagnetico>
	{
		public CartaoMagneticoMap()
		{
			this.Table("CARTAO_MAGNETICO");
			// The id is assigned by the caller, and 0 still means not yet saved.
			this.Id(x => x.Id, "CARTAO_MAGNETICO_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.NumeroCartao, "NUM_CARTAO").Length(20);
			this.Map(x => x.PercentualDescontoAcrescimo, "PER_DESC_ACRES");
		
			this.References<Pessoa>(x => x.Pessoa, "PESSOA_ID").ForeignKey("FK_CARTAO_MAGNETICO_PESSOA");
		}
	}
}
