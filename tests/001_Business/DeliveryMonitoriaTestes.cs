/*
 * The till's delivery integrations and the Veloe monitoring, run as the till runs them against the
 * server's stand-in in stubs/, behind the licence check (which stays in force: no key is made).
 */
using System;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    public class DeliveryMonitoriaTestes
    {
        /// <summary>
        /// A stand-in's data folder, emptied, with the files given (name, content).
        /// </summary>
        static string PastaDados(string nome, params (string Arquivo, string Conteudo)[] arquivos)
        {
            string pasta = Path.Combine(Path.GetTempPath(), "t25c_" + nome);
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            foreach (var arquivo in arquivos)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(pasta, arquivo.Arquivo)));
                File.WriteAllText(Path.Combine(pasta, arquivo.Arquivo), arquivo.Conteudo);
            }
            return pasta;
        }

        /// <summary>
        /// The Veloe monitoring the till's background tasks run once Veloe has started
        /// (PDVProcessamento: Veloe.RealizarPingMonitoriaVeloe): the token for the monitoring
        /// parameter's client, then the ping naming the station, which the monitoring records.
        /// </summary>
        [Fact]
        public void PingDaMonitoriaVeloeComOTokenDoCliente() => PostoTeste.NoPrograma(() =>
        {
            string pasta = PastaDados("veloe", ("clientes.cfg", "telemetria-ec=Basic cG9zdG86dmVsb2U=\n"));
            var servidor = new VeloeMonitoria.ServidorVeloe("http://localhost:8209/", pasta);
            servidor.Iniciar();
            try
            {
                var posto = new PostoTeste("t25c_veloe");
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                // The start's check (TEF.InicializarGerenciadoresTEFUtilizados -> Veloe.Inicializar):
                // the certificate holds no Veloe id nor licence, so Veloe stays off.
                Assert.False(Veloe.ValidarLicencaVeloe());
                Assert.False(Veloe.Inicializar().Sucesso);
                Assert.False(Veloe.Iniciado);

                // Behind it: the monitoring's address on this machine and the monitoring parameter's stored copy.
                Configuracao.IniProfile.SetValue("VELOE", "UrlMonitoria", "http://localhost:8209/");
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ParametrosMonitoriaVeloe,
                    "{\"Autorization\":\"Basic cG9zdG86dmVsb2U=\",\"scope\":\"telemetria-ec\",\"TempoEmMinutosEnvioPing\":5}");

                Veloe.RealizarPingMonitoriaVeloe();

                string[] pings = File.ReadAllLines(Path.Combine(pasta, "pings.log"));
                Assert.Single(pings);
                Assert.EndsWith(";11222333000181", pings[0]);
            }
            finally
            {
                Configuracao.IniProfile.RemoveEntry("VELOE", "UrlMonitoria");
                servidor.Parar();
            }
        });
    }
}
