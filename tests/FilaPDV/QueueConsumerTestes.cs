/*
 * The queue consumer's service (011, PDVQueueConsumer.exe) as it runs here: under mono-service, started
 * and stopped through the service manager stand-in, in a temporary install tree raiz/bin whose settings
 * point at the CRM stand-in (which gives the data-lake settings) and the broker on this machine (.ci/run
 * starts Debian's rabbitmq-server). Two messages are put in the queue beltaroDL by the publisher's own
 * code (026 QueuePublisher.enfileirarEnvioObjeto, from the point after its licence check: the station's
 * CNPJ and network name set as publicar sets them): the store, a station with no phone, and a product.
 * The data-lake stand-in must receive both through the consumer.
 */
using Melnorel.RenlaZa.DAO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.PDVQueuePublisher;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace Melnorel.RenlaZa.Tests.FilaPDV
{
    /// <summary>
    /// Placed in the "Servicos" collection, so xUnit does not run it in parallel with other tests
    /// of that collection. Those tests share the service and its environment variable.
    /// </summary>
    [Collection("Servicos")]
    public class QueueConsumerTestes : IDisposable
    {
        const string cnpj = "08723218000186";
        private static readonly string pastaTestes = Path.GetDirectoryName(typeof(QueueConsumerTestes).Assembly.Location);
        /// <summary>
        /// A temporary install tree unique to this instance, deleted in Dispose.
        /// </summary>
        private readonly string raiz = Path.Combine(Path.GetTempPath(), "p14b_queueconsumer_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can restore the process-wide value.
        /// </summary>
        private readonly string variavelAnterior = Environment.GetEnvironmentVariable("RENLAZA_SERVICOS");
        /// <summary>
        /// The processes started by iniciarStandIn, killed in Dispose if still running.
        /// </summary>
        private readonly List<Process> standIns = new List<Process>();

        public QueueConsumerTestes()
        {
            // bin holds the service, servicos its registration and Logs its log. crm and datalake
            // are the data folders of the two helper programs.
            foreach (string pasta in new[] { "bin", "servicos", "Logs", "crm", "datalake" })
                Directory.CreateDirectory(Path.Combine(raiz, pasta));
            // Points at the servicos folder, where instalar writes servicos.cfg.
            Environment.SetEnvironmentVariable("RENLAZA_SERVICOS", Path.Combine(raiz, "servicos"));
        }

        [Fact]
        public void MensagensPublicadasChegamAoDataLakePeloServico()
        {
            // The database holding the store row that the EMPRESA message is built from.
            ConexaoBancoDados banco = BancoTeste.CriarBanco("p14b_queueconsumer");
            DBManager.AbrirConexao(banco);
            using (var transacao = DBManager.Sessao.BeginTransaction())
            {
                // Id 1 matches the value passed with "EMPRESA" below.
                DBManager.Sessao.Save(new Empresa { Id = 1, Nome = "POSTO TESTE LTDA", CNPJ = cnpj, UF = "SP" });
                transacao.Commit();
            }
            // Uses the same credentials from CacheDados that the consumer uses.
            var fabrica = new ConnectionFactory { HostName = "localhost", UserName = CacheDados.UsuarioRabbitMQFilaDataLake, Password = CacheDados.SenhaRabbitMQFilaDataLake };
            using (IConnection conexaoFila = fabrica.CreateConnection())
            using (IModel canal = conexaoFila.CreateModel())
            {
                // The queue is declared durable with fixed settings, then purged so it holds only
                // this test's two messages.
                canal.QueueDeclare(queue: "beltaroDL", durable: true, exclusive: false, autoDelete: false, arguments: null);
                canal.QueuePurge("beltaroDL");
                // Publisher confirms let WaitForConfirms wait until the broker has taken both
                // messages before the channel closes.
                canal.ConfirmSelect();
                IBasicProperties propriedades = canal.CreateBasicProperties();
                propriedades.Persistent = true;

                var publicador = new QueuePublisher();
                // enfileirarEnvioObjeto is called directly, so its private fields are set by
                // reflection first.
                foreach (var campo in new Dictionary<string, object> { ["cnpjEmpresa"] = cnpj, ["nomeEmpresaOuRede"] = "REDE TESTE", ["codigoMatriz"] = 1L })
                    typeof(QueuePublisher).GetField(campo.Key, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(publicador, campo.Value);
                MethodInfo enfileirar = typeof(QueuePublisher).GetMethod("enfileirarEnvioObjeto", BindingFlags.NonPublic | BindingFlags.Instance);
                // Each call returns true when the message was queued. The store goes first, so the
                // posts are expected in the order lojas, then produtos.
                Assert.True((bool)enfileirar.Invoke(publicador, new object[] { "beltaroDL", canal, propriedades, "EMPRESA", 1 }));
                Assert.True((bool)enfileirar.Invoke(publicador, new object[] { "beltaroDL", canal, propriedades, "PRODUTO", new Produto { Id = 7, Descricao = "GASOLINA COMUM", PermitirVenda = true } }));
                // Waits up to ten seconds for the broker's confirms.
                canal.WaitForConfirms(TimeSpan.FromSeconds(10));
            }
            // The connection is closed before the service starts.
            DBManager.FecharConexao(banco);

            // Two free ports, each found by binding port 0 and releasing it.
            int portaCRM = portaLivre(), portaDataLake = portaLivre();
            string urlDataLake = $"http://localhost:{portaDataLake}/datalake/";
            File.WriteAllText(Path.Combine(raiz, "crm", "chave.cfg"), "ChaveDoTesteDoCRMcom32caracteres");
            // The settings the CRM program hands to the consumer: the login and only the token,
            // store and product URLs, which are the two groups sent here.
            File.WriteAllText(Path.Combine(raiz, "crm", "datalake.json"), new JObject { ["usuario"] = "posto", ["senha"] = "s3nh@", ["urlToken"] = urlDataLake + "token",
                ["urlLojas"] = urlDataLake + "lojas", ["urlProdutos"] = urlDataLake + "produtos", ["tempoExpiracaoToken"] = 60 }.ToString());
            // Each helper is started and waited on until its port accepts connections.
            iniciarStandIn("CRM.exe", $"http://localhost:{portaCRM}/crm/", "RENLAZA_CRM", "crm", portaCRM);
            iniciarStandIn("DataLake.exe", urlDataLake + " posto s3nh@", "RENLAZA_DATALAKE", "datalake", portaDataLake);
            // Installed only after the helpers are listening, since the config points at the CRM
            // port.
            instalar(portaCRM);
            var servico = new ServiceController("PDVQueueConsumer");

            servico.Start();
            string recebidos = Path.Combine(raiz, "datalake", "recebidos.jsonl");
            DateTime limite = DateTime.Now.AddSeconds(60);
            // Polls every 250 ms until the data-lake program has written two lines, one per post.
            // After 60 s the loop also ends, and the asserts below then fail.
            while ((!File.Exists(recebidos) || File.ReadAllLines(recebidos).Length < 2) && DateTime.Now < limite)
                Thread.Sleep(250);
            // Checked before stopping: the service must still be running after it has processed
            // the messages.
            Assert.Equal(ServiceControllerStatus.Running, servico.Status);
            servico.Stop();

            // Exactly one log file must match. It is read with the system default encoding so that
            // accented text such as "Serviço parado" compares correctly.
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(raiz, "Logs"), "Servico_QueueConsumer_*.log").Single(), System.Text.Encoding.Default);
            Assert.DoesNotContain("ERRO", log);
            JObject[] posts = File.ReadAllLines(recebidos).Select(JObject.Parse).ToArray();
            // Lines are in arrival order: the store post first, then the product post.
            Assert.Equal(new[] { "lojas", "produtos" }, posts.Select(p => (string)p["tipo"]));
            JToken loja = posts[0]["corpo"].Single();
            Assert.Equal(cnpj, (string)posts[0]["cabecalhos"]["datalake-storeCnpj"]);
            Assert.Equal("REDE TESTE", (string)posts[0]["cabecalhos"]["datalake-storeBrand"]);
            Assert.Equal(cnpj, (string)loja["cnpj"]);
            // The station has no phone, so the store body carries no phones field.
            Assert.Null(loja["phones"]);
            JToken produto = posts[1]["corpo"].Single();
            Assert.Equal("7", (string)produto["productCode"]);
            Assert.Equal("REDE TESTE", (string)posts[1]["cabecalhos"]["datalake-storeBrand"]);
            // The stop was logged, so the service went through its normal stop path.
            Assert.Contains("Serviço parado", log);
        }

        /// <summary>
        /// PDVQueueConsumer.exe and its libraries in raiz/bin, its settings pointing at the CRM stand-in
        /// with the key that CRM holds, and its line in servicos.cfg.
        /// </summary>
        private void instalar(int portaCRM)
        {
            string bin = Path.Combine(raiz, "bin");
            // Copies every DLL and the service executable from the test output folder.
            foreach (string arquivo in Directory.GetFiles(pastaTestes))
                if (arquivo.EndsWith(".dll") || arquivo.EndsWith("PDVQueueConsumer.exe"))
                    File.Copy(arquivo, Path.Combine(bin, Path.GetFileName(arquivo)));
            // The config is copied with the CRM URL and key replaced by this test's port and key.
            File.WriteAllText(Path.Combine(bin, "PDVQueueConsumer.exe.config"), File.ReadAllText(Path.Combine(pastaTestes, "PDVQueueConsumer.exe.config"))
                .Replace("http://localhost:8096/crm/", $"http://localhost:{portaCRM}/crm/").Replace("ChaveLocalCRMStandInPostoFacil32", "ChaveDoTesteDoCRMcom32caracteres"));
            // A single name=path line registers the service for the service manager.
            File.WriteAllText(Path.Combine(raiz, "servicos", "servicos.cfg"), "PDVQueueConsumer=" + Path.Combine(bin, "PDVQueueConsumer.exe") + "\n");
        }

        /// <summary>
        /// Runs the program under mono with its data folder in the given environment variable. It
        /// then tries to connect up to 100 times, 100 ms apart (about ten seconds); if the port
        /// never opens it returns anyway, and the test fails later.
        /// </summary>
        private void iniciarStandIn(string programa, string argumentos, string variavel, string pasta, int porta)
        {
            var inicio = new ProcessStartInfo("mono", $"\"{Path.Combine(pastaTestes, programa)}\" {argumentos}") { UseShellExecute = false };
            inicio.EnvironmentVariables[variavel] = Path.Combine(raiz, pasta);
            standIns.Add(Process.Start(inicio));
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // A successful connect means the program is listening. The connection is
                    // closed at once.
                    using (new TcpClient("localhost", porta)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static int portaLivre()
        {
            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            int porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
            escuta.Stop();
            return porta;
        }

        /// <summary>
        /// Stops the service if it is still running, kills the helpers, restores the variable and
        /// deletes the install tree.
        /// </summary>
        public void Dispose()
        {
            var servico = new ServiceController("PDVQueueConsumer");
            if (servico.Status != ServiceControllerStatus.Stopped) servico.Stop();
            foreach (Process processo in standIns)
            {
                if (!processo.HasExited) processo.Kill();
                processo.Dispose();
            }
            Environment.SetEnvironmentVariable("RENLAZA_SERVICOS", variavelAnterior);
            Directory.Delete(raiz, true);
        }
    }
}
