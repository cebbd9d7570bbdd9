/*
 * The queue publisher (026) as its service runs it: ServicoQueuePublisher.OnStart sets the application
 * flag, loads the settings and starts QueuePublisher.Inicializar on a background thread for each database.
 * The service is a process of its own, whose DBManager builds its one session factory in thread-safe mode;
 * this test process has built its own already, so the service runs here in an application domain of its
 * own, with the service's settings (App.config) pointing the broker and the CRM at a port the test
 * listens on. Unloading the domain ends the thread as the end of the service process does.
 */
using Melnorel.RenlaZa.DAO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.PDVQueuePublisher;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Melnorel.RenlaZa.Tests.FilaPDV
{
    public class QueuePublisherTestes
    {
        /// <summary>
        /// Runs in the service's domain: what OnStart does for one database of cfwin.ini.
        /// </summary>
        public class Servico : MarshalByRefObject
        {
            public void Iniciar(string apelido, string dadosConexao, string senha)
            {
                CacheDados.ExecutandoAplicativoQueuePublisher = true;
                Parametros.Carregar();
                new Thread(new QueuePublisher().Inicializar) { IsBackground = true }.Start(new ConexaoBancoDados { Apelido = apelido, DadosConexao = dadosConexao, Senha = senha });
            }
        }

        [Fact]
        public void SemCertificadoNaoPublicaNemConsultaOCRM()
        {
            const string apelido = "queuepublisher";
            ConexaoBancoDados conexao = BancoTeste.CriarBanco(apelido);
            // What the publisher reads before the certificate: the finished initial load from PFWin
            // (status other than 2) and the station's company. No Certificado row.
            DBManager.AbrirConexao(conexao);
            using (var transacao = DBManager.Sessao.BeginTransaction())
            {
                DBManager.Sessao.Save(new ReplicacaoStatus { Id = 1, Status = "1" });
                DBManager.Sessao.Save(new Empresa { Id = 1, Nome = "POSTO TESTE LTDA", CNPJ = "08723218000186", UF = "SP" });
                transacao.Commit();
            }
            DBManager.FecharConexao(conexao);

            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            int porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
            string configuracao = Path.Combine(Path.GetTempPath(), "PDVQueuePublisher_" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(configuracao, string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n" +
                "    <add key=\"ServidorFila.Ip\" value=\"localhost\" />\n    <add key=\"ServidorFila.Porta\" value=\"{0}\" />\n" +
                "    <add key=\"ServidorCRM.Url\" value=\"http://localhost:{0}/crm/\" />\n    <add key=\"HabilitarLog\" value=\"false\" />\n" +
                "  </appSettings>\n</configuration>\n", porta));

            // The service's folder is the program's (the build output); its log goes to ..\Logs beside it.
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ApplicationBase = Path.GetDirectoryName(typeof(QueuePublisher).Assembly.Location);
            setup.ConfigurationFile = configuracao;
            string arquivoLog = Path.Combine(setup.ApplicationBase, "..", "Logs", string.Format("{0}_{1:ddMMyyyy}.log", TiposLog.Servico_QueuePublisher, DateTime.Now));
            long inicioLog = File.Exists(arquivoLog) ? new FileInfo(arquivoLog).Length : 0;
            string log = string.Empty;
            bool conexaoRecebida;

            AppDomain dominio = AppDomain.CreateDomain("PDVQueuePublisher", null, setup);
            try
            {
                var servico = (Servico)dominio.CreateInstanceAndUnwrap(typeof(Servico).Assembly.FullName, typeof(Servico).FullName);
                servico.Iniciar(apelido, conexao.DadosConexao, conexao.Senha);

                // The pass ends when the loop announces its 30-minute pause before starting over.
                var relogio = Stopwatch.StartNew();
                while (!log.Contains("[" + apelido + "] Vai aguardar 30 minutos") && relogio.Elapsed < TimeSpan.FromSeconds(90))
                {
                    Thread.Sleep(200);
                    log = lerLog(arquivoLog, inicioLog);
                }
                conexaoRecebida = escuta.Pending();
            }
            finally
            {
                AppDomain.Unload(dominio);
                escuta.Stop();
                File.Delete(configuracao);
            }

            Assert.Contains("[" + apelido + "] Certificado não encontrado no banco de dados!", log);
            Assert.Contains("[" + apelido + "] Vai aguardar 30 minutos", log);
            Assert.DoesNotContain("ERRO", log);
            // Neither the broker nor the CRM was asked, and the data lake's progress row was not begun.
            Assert.False(conexaoRecebida);
            DBManager.AbrirConexao(conexao);
            Assert.Null(DBManager.Sessao.Get<ReplicacaoStatusDataLake>(1));
            DBManager.FecharConexao(conexao);
        }

        private static string lerLog(string arquivo, long inicio)
        {
            if (!File.Exists(arquivo))
                return string.Empty;
            using (var fluxo = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fluxo.Seek(inicio, SeekOrigin.Begin);
                using (var leitor = new StreamReader(fluxo, Encoding.Default))
                    return leitor.ReadToEnd();
            }
        }
    }
}
