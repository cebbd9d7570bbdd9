/*
 * Maps addresses owned by a Pessoa, each tied to a Cidade and a Pais, with fixed-length text
 * columns and a one-character TipoEndereco.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EnderecoMap : ClassMap<Endereco>
    {
        public EnderecoMap()
        {
            this.Table("ENDERECO");
            // Ids are assigned by the caller, and 0 means not yet saved.
            Id(x => x.Id, "ENDERECO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            // Property and column names differ here: Logradouro is stored in ENDERECO. This
            // matters when writing raw SQL against this table.
            this.Map(x => x.Logradouro, "ENDERECO").Length(40);
            this.Map(x => x.Bairro, "BAIRRO").Length(30);
            this.Map(x => x.CEP, "CEP");
            this.Map(x => x.CaixaPostal, "CX_POSTAL").Length(15);
            this.Map(x => x.EMail, "EMAIL").Length(40);
            this.Map(x => x.TipoEndereco, "TIPO_ENDERECO").Length(1);
            this.Map(x => x.Contato, "CONTATO").Length(40);
            this.Map(x => x.Numero, "NUMERO").Length(10);
            this.Map(x => x.Complemento, "COMPLEMENTO").Length(10);

            this.References(x => x.Pessoa, "PESSOA_ID").ForeignKey("FK_ENDERECO_PESSOA");
            this.References(x => x.Cidade, "CIDADE_ID").ForeignKey("FK_ENDERECO_CIDADE");
            this.References(x => x.Pais, "PAIS_ID").ForeignKey("FK_ENDERECO_PAIS");
        }
    }
}
