/*
 * Maps e-mail addresses owned by a Pessoa, with four flag columns marking which kinds of sending
 * each address is used for.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EmailMap : ClassMap<Email>
    {
        public EmailMap()
        {
            this.Table("EMAIL");
            // Ids are assigned by the caller, and an Id of 0 is treated as not yet saved.
            Id(x => x.Id, "EMAIL_ID").UnsavedValue(0).GeneratedBy.Assigned();
            this.Map(x => x.EnderecoEmail, "EMAIL").Length(60);
            this.Map(x => x.Observacao, "OBSERVACAO").Length(30);
            this.Map(x => x.EmailUsadoParaEnvioNFe, "SN_NFE");
            this.Map(x => x.EmailUsadoParaEnvioBoleto, "SN_BOLETO");
            this.Map(x => x.EmailUsadoParaEnvioFechamento, "SN_FECHAMENTO");
            this.Map(x => x.EmailUsadoParaEnvioCupomFiscal, "SN_CUPOM_FISCAL");
            this.References(x => x.Pessoa, "PESSOA_ID").ForeignKey("FK_EMAIL_PESSOA");
        }
    }
}
