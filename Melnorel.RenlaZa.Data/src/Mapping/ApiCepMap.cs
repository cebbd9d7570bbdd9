/*
 * Maps ApiCep to API_CEP under sequence-generated ids.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ApiCepMap : ClassMap<ApiCep>
    {
        public ApiCepMap()
        {
            Table("API_CEP");
            // An Id of 0 marks an unsaved row, and on save NHibernate draws the id from sequence
            // GEN_API_CEP_ID.
            Id(x => x.Id, "API_CEP_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_API_CEP_ID");
            Map(x => x.Nome, "NOME").Length(100);
            Map(x => x.Usuario, "USUARIO").Length(100);
            Map(x => x.Senha, "SENHA").Length(100);
            Map(x => x.Email, "EMAIL").Length(100);
            // The URL allows 500 characters, five times the width of the other string columns.
            Map(x => x.Url, "URL").Length(500);
        }
    }
}
