/*
 * Maps ApiDadosAcesso onto API_DADOS_ACESSO, with a sequence-generated id, two URLs, and a user
 * and password sized by the shared Domains lengths. The API type and the environment are stored as
 * numbers.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data.Mapping.Conventions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ApiDadosAcessoMap : ClassMap<ApiDadosAcesso>
    {
        public ApiDadosAcessoMap()
        {
            Table("API_DADOS_ACESSO");
            Id(x => x.Id, "API_DADOS_ACESSO_ID")
               .UnsavedValue(0)
               .GeneratedBy.Sequence("GEN_API_DADOS_ACESSO_ID");
            Map(x => x.Url1, "URL1").Length(Domains.URL);
            Map(x => x.Url2, "URL2").Length(Domains.URL);
            Map(x => x.Usuario, "USUARIO").Length(Domains.API_USUARIO);
            Map(x => x.Senha, "SENHA").Length(Domains.API_SENHA);
            // TIPO_API and AMBIENTE hold numeric codes through the Numerico properties.
            Map(x => x.TipoNumerico, "TIPO_API");
            Map(x => x.AmbienteNumerico, "AMBIENTE");
        }
    }
}
