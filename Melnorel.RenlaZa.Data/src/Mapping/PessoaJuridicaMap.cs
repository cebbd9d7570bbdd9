/*
 * Maps the company row in PESSOA_PJ, keyed by the same PESSOA_ID as its PESSOA row. The id is
 * taken from the Pessoa property, so that link must be set before saving.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PessoaJuridicaMap : ClassMap<PessoaJuridica>
    {
        public PessoaJuridicaMap()
        {
            Table("PESSOA_PJ");

            //Chaves:
            Id(x => x.Id, "PESSOA_ID").UnsavedValue(0).GeneratedBy.Foreign("Pessoa");

            //Propriedades
            Map(x => x.NumeroIM, "NUM_IM").Length(20);
            Map(x => x.NomeFantasia, "NOME_FANTASIA").Length(40);
            Map(x => x.DataFundacao, "DAT_FUNDACAO");
            Map(x => x.Porte, "PORTE").Length(1);

            //Relacionamentos
            HasOne(x => x.Pessoa);
        }
    }
}
