/*
 * Defines the JSON envelope for POS parameters. ParametrosPOSDTEF wraps a Parametros object under
 * "parametros", which carries "versao" and "dados". The constructors fill every level, so a new
 * object serializes with no null parts.
 */
using Newtonsoft.Json;
using System;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.POSWiFi.Business;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public class ParametrosPOSDTEF
    {        
        [JsonProperty("parametros")]
        public Parametros Parametros { get; set; }

        public ParametrosPOSDTEF()
        {
            Parametros = new Parametros();
        }
    }

    public class Parametros
    {
        [JsonProperty("versao")]
        public String Versao { get; set; }
        //dados
        [JsonProperty("dados")]
        public Dados Dados { get; set; }

        public Parametros()
        {
            // Fourteen digits from year to second, taken from the executable's generation time;
            // with fixed width, later builds also sort later as text.
            Versao = Melnorel.RenlaZa.Business.Sistema.DataHoraGeracaoExecutavel.ToString("yyyyMMddHHmmss");
            this.Dados = new Dados();
        }
    }
}
