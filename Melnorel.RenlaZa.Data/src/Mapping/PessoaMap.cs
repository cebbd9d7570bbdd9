/*
 * Maps the base person entity to PESSOA with an id the application assigns. It also maps two
 * lookups, one-to-one extensions for individual and company data, and child collections keyed by
 * PESSOA_ID. Subclasses are told apart by the integer CLASSE column, where this base class uses 0.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PessoaMap : ClassMap<Pessoa>
    {
        public PessoaMap()
        {
            Table("PESSOA");

            //Chaves:
            Id(x => x.Id, "PESSOA_ID").UnsavedValue(0).GeneratedBy.Assigned();

            //Mapeamento:
            Map(x => x.Codigo, "CODIGO").Not.Nullable();
            Map(x => x.Nome, "NOME").Length(40).Not.Nullable();
            Map(x => x.TipoPessoa, "TIPO_PESSOA").Length(1).Not.Nullable();
            Map(x => x.NumeroCPFCNPJ, "NUM_CPF_CNPJ").Length(14).Index("IDX_PESSOA_CPF_CNPJ");
            Map(x => x.NumeroRGIE, "NUM_RG_IE").Length(20);
            Map(x => x.ContribuinteICMS, "CONTRIBUINTE_ICMS");
            Map(x => x.Ativo, "SN_ATIVO");
            // Both long text fields use the StringClob custom type so they are handled as large
            // text.
            Map(x => x.Observacao, "OBSERVACAO").CustomType("StringClob").Length(1073741823);
            Map(x => x.MensagemOperador, "MENSAGEM_OPERADOR").CustomType("StringClob").Length(1073741823);
            Map(x => x.DataIncluido, "DAT_INCLUIDO");
            Map(x => x.DataAlterado, "DAT_ALTERADO");
            Map(x => x.Restricao, "RESTRICAO");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            //Relacionamentos:
            References(x => x.GrupoPreco, "GRUPO_PRECO_ID").ForeignKey("FK_PESSOA_GRUPO_PRECO");
            References(x => x.Prazo, "PRAZO_ID").ForeignKey("FK_PESSOA_PRAZO");
            // The one-to-ones are not constrained, so a PESSOA row may exist without its
            // PESSOA_PF, PESSOA_PJ or credit-position row, and those rows take their key from it.
            HasOne(x => x.Fisica).Not.Constrained().ForeignKey("FK_PESSOA_PESSOA_PF");
            HasOne(x => x.Juridica).Not.Constrained().ForeignKey("FK_PESSOA_PESSOA_PJ");
            HasOne(x => x.PosicaoCredito).Not.Constrained().ForeignKey("FK_PESSOA_POS_CRED");
            // Parametros does not cascade and must be saved on its own, while addresses, phones
            // and emails are saved and deleted along with the person.
            HasMany(x => x.Parametros).KeyColumn("PESSOA_ID").Cascade.None().AsSet();
            HasMany(x => x.Enderecos).KeyColumn("PESSOA_ID").Cascade.All().AsSet();
            HasMany(x => x.Telefones).KeyColumn("PESSOA_ID").Cascade.All().AsSet();
            HasMany(x => x.Emails).KeyColumn("PESSOA_ID").Cascade.All().AsSet();

            //Classificação por discriminador:
            DiscriminateSubClassesOnColumn<int>("CLASSE", 0);

            //Propriedades de discriminador - SEMPRE PASSAR POR ÚLTIMO
            Map(x => x.Classe, "CLASSE").Not.Update().Not.Insert();
        }
    }
}
