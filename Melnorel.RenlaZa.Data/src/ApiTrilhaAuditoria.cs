/*
 * One request made to an external API, kept for audit: API type, HTTP method, URL, request and
 * response bodies, the error (when the call failed) and the id of the record it refers to (a sale,
 * for example). DataRegistroEnvento is the time the record was created; rows older than the
 * retention period are deleted by that column (DATA_REGISTRO_EVENTO).
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Data
{
    public class ApiTrilhaAuditoria
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataRegistroEnvento { get; set; }

        public virtual TiposApi TipoApi { get; set; }
        public virtual int TipoApiNumerico
        {
            get { return (int)this.TipoApi; }
            set { this.TipoApi = (TiposApi)value; }
        }

        public virtual String MetodoHttp { get; set; }
        public virtual String Url { get; set; }
        public virtual String JsonRequisicao { get; set; }
        public virtual String JsonResposta { get; set; }
        public virtual String JsonErro { get; set; }
        public virtual Boolean IsErro { get; set; }
        public virtual int? IdReferencia { get; set; }

        public ApiTrilhaAuditoria()
        {
            DataRegistroEnvento = DateTime.Now;
        }
    }
}
