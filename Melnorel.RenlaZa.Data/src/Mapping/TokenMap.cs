/*
 * Maps Token to TOKEN, storing encrypted content of up to 5000 characters, a numeric type, an
 * expiry time and a revoked flag under sequence-generated ids.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TokenMap : ClassMap<Token>
    {
        public TokenMap()
        {
            Table("TOKEN");
            Id(x => x.Id, "TOKEN_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TOKEN_ID");
            Map(x => x.ConteudoCriptografado, "CONTEUDO").Length(5000);
            Map(x => x.TipoTokenNumerico, "TIPO");
            // The named index covers the expiry column for queries that filter on it.
            Map(x => x.DataExpiracao, "DATA_HORA_EXPIRACAO").Index("IDX_TOKEN_EXPIRACAO");
            Map(x => x.Revogado, "REVOGADO");
        }
    }
}
