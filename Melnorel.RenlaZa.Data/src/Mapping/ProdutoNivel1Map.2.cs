/*
 * Maps the top-level product group to PRODUTO_NIVEL1 with an assigned id, description, type,
 * lubricant flag, card and loyalty codes and a points conversion factor.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping {
    public class ProdutoNivel1Map : ClassMap<ProdutoNivel1> {
        public ProdutoNivel1Map() {
            Table("PRODUTO_NIVEL1");
            Id(x => x.Id, "PRODUTO_NIVEL1_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
            Map(x => x.Tipo, "TIPO").Length(1);
            Map(x => x.Lubrificante, "SN_LUBRIFICANTE");
            Map(x => x.CodigoTicketTefDedicado, "COD_TICKET_TEF");
            Map(x => x.CodigoTicketTefDiscado, "COD_TICKET_TEF_DISC");
            Map(x => x.CodigoValeCard, "COD_VALECARD");
            Map(x => x.FatorConversaoPontos, "FATOR_CONVERSAO_PONTOS");
            Map(x => x.CodigoFidelidadeDotz, "CODIGO_FIDELIDADE_DOTZ").Length(8);
            // Coberturas is inverse and does not cascade, so the other side owns the
            // PRODUTO_NIVEL1_ID column and each item must be saved on its own.
            HasMany(x => x.Coberturas).KeyColumn("PRODUTO_NIVEL1_ID").AsSet().Inverse().Cascade.None();
        }
    }
}
