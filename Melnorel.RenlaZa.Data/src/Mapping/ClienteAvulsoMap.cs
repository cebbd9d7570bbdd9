/*
 * Maps walk-in customers to CLIENTE_AVULSO with identity, address, phone and contact data plus a
 * PAF-ECF hash column, each linked to a Cidade and a Pais. The key strategy depends on a cached
 * flag read when the map is built.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class ClienteAvulsoMap : ClassMap<Data.ClienteAvulso>
	{
		public ClienteAvulsoMap()
		{
			this.Table("CLIENTE_AVULSO");
			// The flag is read only once, when this constructor runs during mapping setup, so
			// changing it later does not switch the id strategy of an already built session
			// factory.
			if (CacheDados.UFAdotaPAFECF)
			{
				// With the flag set, callers must set Id before saving. Otherwise the
				// GEN_CLIENTE_AVULSO_ID sequence supplies it on insert.
				Id(x => x.Id, "CLIENTE_AVULSO_ID").UnsavedValue(0).GeneratedBy.Assigned();

			}
			else
			{
				this.Id(x => x.Id, "CLIENTE_AVULSO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CLIENTE_AVULSO_ID");
			}
			// Nome and TIPO_PESSOA are the only required columns, and all other customer data may
			// be null.
			this.Map(x => x.Nome, "NOME").Length(50).Not.Nullable();
			this.Map(x => x.TipoPessoa, "TIPO_PESSOA").Length(1).Not.Nullable();
			this.Map(x => x.NumeroCPFCNPJ, "NUM_CPF_CNPJ").Length(14);
			this.Map(x => x.NumeroRGIE, "NUM_RG_IE").Length(14);
			this.Map(x => x.ContribuinteICMS, "CONTRIBUINTE_ICMS");
			this.Map(x => x.Logradouro, "LOGRADOURO").Length(70);
			this.Map(x => x.Bairro, "BAIRRO").Length(30);
			this.Map(x => x.CEP, "CEP");
			this.Map(x => x.TipoEndereco, "TIPO_ENDERECO").Length(1);
			this.Map(x => x.Numero, "NUMERO").Length(10);
			this.Map(x => x.Complemento, "COMPLEMENTO").Length(10);
			this.Map(x => x.TipoTelefone1, "TIPO_TELEFONE1");
			this.Map(x => x.NumeroTelefone1, "NUM_TELEFONE1").Length(15);
			this.Map(x => x.TipoTelefone2, "TIPO_TELEFONE2");
			this.Map(x => x.NumeroTelefone2, "NUM_TELEFONE2").Length(15);
			this.Map(x => x.Email, "EMAIL").Length(60);
			this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
		
			this.References<Cidade>(x => x.Cidade, "CIDADE_ID").ForeignKey("FK_CLIENTE_AVULSO_CIDADE");
			this.References<Pais>(x => x.Pais, "PAIS_ID").ForeignKey("FK_CLIENTE_AVULSO_PAIS");
		}
	}
}
