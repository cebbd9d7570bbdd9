/*
 * Pairs a UF with two web-service URLs and two start dates, one of each for Homologacao and
 * Producao. Unassigned dates remain DateTime.MinValue.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class ConfiguracaoURLEnvioXMLsPAFECF
    {
        public String UF { get; set; }

        public String URLWebServiceEnvioXMLs_Homologacao { get; set; }

        public String URLWebServiceEnvioXMLs_Producao { get; set; }

        public DateTime DataInicioEnvioArquivosParaWebServiceHomologacao { get; set; }

        public DateTime DataInicioEnvioArquivosParaWebServiceProducao { get; set; }
    }
}
