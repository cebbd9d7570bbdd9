/*
 * Maps CredenciadoraCartao to CREDENCIADORA_CARTAO, with a name and a 14-character CNPJ column
 * that fits the 14 unformatted digits.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CredenciadoraCartaoMap : ClassMap<CredenciadoraCartao>
    {
        public CredenciadoraCartaoMap()
        {

            Table("CREDENCIADORA_CARTAO");

            // Ids are assigned, so the caller must set Id before saving; NHibernate still treats 0
            // as unsaved.
            Id(x => x.Id, "CREDENCIADORA_CARTAO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Assigned();

            Map(x => x.Nome, "NOME").Length(100);
            Map(x => x.CNPJ, "CNPJ").Length(14);

        }
    }
}
