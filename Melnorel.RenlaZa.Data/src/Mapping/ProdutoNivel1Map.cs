/*
 * Maps the top-level product category to table PRODUTO_NIVEL1, with a required description of up
 * to 20 characters, optional codes and flags, and a set of coverages.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoNivel1Map : ClassMap<ProdutoNivel1>
    {
        public ProdutoNivel1Map()
        {
            base.Table("PRODUTO_NIVEL1");

            // The key is never generated, so the caller must set Id before saving; Id 0 marks the
            // entity as not yet saved.
            base.Id(x => x.Id, "PRODUTO_NIVEL1_ID").UnsavedValue(0).GeneratedBy.Assigned();

            base.Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
            base.Map(x => x.Tipo,"TIPO").Length(1);
            base.Map(x => x.Lubrificante,"SN_LUBRIFICANTE");
            base.Map(x => x.CodigoTicketTefDedicado,"COD_TICKET_TEF");
            base.Map(x => x.CodigoTicketTefDiscado, "COD_TICKET_TEF_DISC");
            base.Map(x => x.CodigoValeCard,"COD_VALECARD");
            base.Map(x => x.FatorConversaoPontos,"FATOR_CONVERSAO_PONTOS");
            base.Map(x => x.CodigoFidelidadeDotz,"CODIGO_FIDELIDADE_DOTZ").Length(8);
            base.Map(x => x.AditivoReagente, "SN_ADITIVO_REAGENTE");

            // This is an inverse collection with no cascade, so the coverage rows own
            // PRODUTO_NIVEL1_ID and must be saved on their own; adding to this set writes nothing.
            base.HasMany(x => x.Coberturas)
                .KeyColumn("PRODUTO_NIVEL1_ID")
                .AsSet()
                .Inverse()
                .Cascade.None();

        }
    }
}
