/*
 * Maps ApiTrilhaAuditoria onto API_TRILHA_AUDITORIA, with ids from sequence
 * GEN_API_TRILHA_AUDITORIA_ID. Each row holds an event time, an API type code, an HTTP method, a
 * URL, the request, response and error JSON bodies, an error flag and a reference id.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data.Mapping.Conventions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ApiTrilhaAuditoriaMap : ClassMap<ApiTrilhaAuditoria>
    {
        public ApiTrilhaAuditoriaMap()
        {
            Table("API_TRILHA_AUDITORIA");
            Id(x => x.Id, "API_TRILHA_AUDITORIA_ID")
               .UnsavedValue(0)
               .GeneratedBy.Sequence("GEN_API_TRILHA_AUDITORIA_ID");
            Map(x => x.DataRegistroEnvento, "DATA_REGISTRO_EVENTO");
            Map(x => x.TipoApiNumerico, "TIPO_API");
            // Length 10 fits HTTP method names up to OPTIONS.
            Map(x => x.MetodoHttp, "METODO_HTTP").Length(10);
            Map(x => x.Url, "URL").Length(Domains.URL);
            // The StringClob type and the 1073741823 length let each JSON body grow past any
            // varchar limit.
            Map(x => x.JsonRequisicao, "JSON_REQUISICAO").CustomType("StringClob").Length(1073741823);
            Map(x => x.JsonResposta, "JSON_RESPOSTA").CustomType("StringClob").Length(1073741823);
            Map(x => x.JsonErro, "JSON_ERRO").CustomType("StringClob").Length(1073741823);
            Map(x => x.IsErro, "SN_ERRO");
            Map(x => x.IdReferencia, "ID_REFERENCIA");
        }
    }
}
