/*
 * Settings of the queue consumer that DataLake, CRM and QueueConsumer read. The service's start (ServicoQueueConsumer) loads
 * them through Carregar from the program's settings (PDVQueueConsumer.exe.config), as the publisher
 * (026) loads its own: ModoDesenvolvimento picks the CRM's test address, GerarLogsAdicionais turns on
 * the extra logs, EnviarDadosHomologacao makes a consumer in test mode post for real instead of
 * simulating. The CRM's address (ServidorCRM.Url) and the key the CRM encrypts its answers with
 * (ServidorCRM.Chave) come from the installation's settings file.
 */
using System.Configuration;
using System.IO;

namespace Melnorel.RenlaZa.PDVQueueConsumer
{
    public static class Parametros
    {
        public static bool ModoDesenvolvimento { get; set; }
        public static bool GerarLogsAdicionais { get; set; }
        public static bool EnviarDadosHomologacao { get; set; }
        public static string UrlCRM { get; set; }

        public static void Carregar()
        {
            GerarLogsAdicionais = lerOpcao("HabilitarLog") || File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg")) || File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg.txt"));
            Util.GerarLogsAdicionais = GerarLogsAdicionais;
            ModoDesenvolvimento = lerOpcao("ModoDesenvolvimento");
            EnviarDadosHomologacao = lerOpcao("EnviarDadosHomologacao");
            // A versão de testes do consumidor é a que roda em modo de desenvolvimento.
            QueueConsumer.ModoTeste = ModoDesenvolvimento;
            UrlCRM = ConfigurationManager.AppSettings["ServidorCRM.Url"];
            string chaveCRM = ConfigurationManager.AppSettings["ServidorCRM.Chave"];
            if (!Util.IsNullOrTrimEmpty(chaveCRM))
                CRM.keyCRM = chaveCRM;
        }

        private static bool lerOpcao(string nome)
        {
            return (ConfigurationManager.AppSettings[nome] ?? string.Empty).Trim().ToLower() == "true";
        }
    }
}
