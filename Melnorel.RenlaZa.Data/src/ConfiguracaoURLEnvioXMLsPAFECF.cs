/*
 * Holds, per UF, the homologation and production URLs for sending XML files and the date each
 * environment starts receiving them.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class ConfiguracaoURLEnvioXMLsPAFECF
    {
        public string UF { get; set; }
        public string URLWebServiceEnvioXMLs_Homologacao { get; set; }
        public string URLWebServiceEnvioXMLs_Producao { get; set; }
        public DateTime DataInicioEnvioArquivosParaWebServiceHomologacao { get; set; }
        public DateTime DataInicioEnvioArquivosParaWebServiceProducao { get; set; }
    }
}
