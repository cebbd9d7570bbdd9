/*
 * Maps GrupoPreco to the GRUPO_PRECO table with a caller-assigned key and a required description
 * of at most 20 characters.
 */
using System;
using FluentNHibernate.Mapping;



namespace Melnorel.RenlaZa.Data.Mapping
{
    public class GrupoPrecoMap : ClassMap<GrupoPreco>
    {
        public GrupoPrecoMap()
        {
            Table("GRUPO_PRECO");
            Id(x => x.Id).Column("GRUPO_PRECO_ID").UnsavedValue(0)
                .GeneratedBy.Assigned();
            Map(x => x.Descricao).Column("DESCRICAO").Not.Nullable().Length(20);
        }
    }
}
