using FluentNHibernate.Mapping;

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
            Map(x => x.Url1, "URL1").Length(2048);
            Map(x => x.Url2, "URL2").Length(2048);
            Map(x => x.Usuario, "USUARIO").Length(255);
            Map(x => x.Senha, "SENHA").Length(255);
            Map(x => x.TipoNumerico, "TIPO_API");
            Map(x => x.AmbienteNumerico, "AMBIENTE");
        }
    }
}
