/*
 * The replication web service (021, Operacoes.asmx) as the till reaches it over the internet: the site
 * (bin/ + Operacoes.asmx + web.config pointing at a fresh database) is served on a free localhost port by
 * the web-server stand-in (stubs/HospedeiroWebService, Mono's ASP.NET), and the caller is the replicator's
 * own channel, 020's ComunicacaoInternet, chosen by Replicador.Inicializar with ModoComunicacao URL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Xunit;
using ServicoReplicador = Melnorel.RenlaZa.Replicador.Business.Replicador;

namespace Melnorel.RenlaZa.Tests.ReplicadorWebService
{
    /// <summary>
    /// The database and the served site, made once for the tests of the class.
    /// </summary>
    public class SiteWebService : IDisposable
    {
        /// <summary>
        /// The database behind the site, which tests open directly to confirm what the service
        /// wrote.
        /// </summary>
        public readonly DAO.ConexaoBancoDados Banco;
        /// <summary>
        /// Host and port with no scheme, in the form Inicializar takes for URL mode.
        /// </summary>
        public readonly string Url;
        readonly string site;
        /// <summary>
        /// The web host process, stopped in Dispose.
        /// </summary>
        readonly Process servidor;

        public SiteWebService()
        {
            // As a class fixture, this runs once, so all three tests share this database and this
            // site.
            Banco = BancoTeste.CriarBanco("webservice021");

            string pastaTestes = Path.GetDirectoryName(typeof(SiteWebService).Assembly.Location);
            // A GUID in the folder name keeps concurrent or leftover runs from colliding.
            site = Path.Combine(Path.GetTempPath(), "webservice021_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(site);
            // The tests' folder holds the service's assemblies (and the host's), as bin/ of a deployed site.
            Process.Start("ln", $"-s \"{pastaTestes}\" \"{Path.Combine(site, "bin")}\"").WaitForExit();
            File.Copy(Path.Combine(pastaTestes, "Operacoes.asmx"), Path.Combine(site, "Operacoes.asmx"));
            // The admin login is written encrypted with the same helper the till uses, so the
            // service can decode it.
            File.WriteAllText(Path.Combine(site, "web.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n" +
                "    <add key=\"ConnectionString\" value=\"Server=localhost;Port=3050;Database=/var/lib/renlaza/webservice021.fdb\" />\n" +
                $"    <add key=\"NomeUsuarioAdmBD\" value=\"{cifrado("SYSDBA")}\" />\n" +
                $"    <add key=\"SenhaUsuarioAdmBD\" value=\"{cifrado("masterkey")}\" />\n" +
                "  </appSettings>\n</configuration>\n");

            // Binding to port 0 lets the OS pick a free port; the listener is released so the host
            // can bind that port.
            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            int porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
            escuta.Stop();
            Url = $"localhost:{porta}";
            // The host receives the URL prefix and the site folder; UseShellExecute false starts
            // mono directly.
            servidor = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(pastaTestes, "HospedeiroWebService.exe")}\" http://localhost:{porta}/ \"{site}\"") { UseShellExecute = false });
            // Blocks until the WSDL answers, so no test calls the service before it is up.
            aguardarServico($"http://localhost:{porta}/Operacoes.asmx?WSDL");
        }

        public void Dispose()
        {
            // Kill only if still running; WaitForExit ensures the process is gone before its files
            // are deleted.
            if (!servidor.HasExited)
                servidor.Kill();
            servidor.WaitForExit();
            // Removed before the recursive delete, so that delete covers only the site's own
            // files.
            File.Delete(Path.Combine(site, "bin")); // the link only
            Directory.Delete(site, true);
        }

        private static string cifrado(string valor)
        {
            return Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, valor));
        }

        private void aguardarServico(string url)
        {
            // Retries every 500 ms; the filter stops catching at i = 120 (after 120 sleeps, about
            // 60 s) or once the host has exited, so the WebException then propagates and fails the
            // fixture.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var cliente = new WebClient())
                        cliente.DownloadString(url);
                    return;
                }
                catch (WebException) when (i < 120 && !servidor.HasExited)
                {
                    Thread.Sleep(500);
                }
            }
        }
    }

    /// <summary>
    /// xUnit builds one instance per test, so each test initializes the replicator and Dispose
    /// finishes its channel.
    /// </summary>
    public class WebServiceTestes : IClassFixture<SiteWebService>, IDisposable
    {
        readonly SiteWebService site;

        public WebServiceTestes(SiteWebService site)
        {
            this.site = site;
            // URL mode makes Inicializar pick the internet channel aimed at the site.
            Assert.True(ServicoReplicador.Inicializar(false, new ConexaoBancoDados { ModoComunicacao = ModoComunicacaoPostoFacil.URL, Url = site.Url }), ServicoReplicador.MensagemReplicador);
        }

        public void Dispose()
        {
            ServicoReplicador.ComunicacaoRetaguarda.Finalizar();
            // Clearing the static channel keeps a finished one from reaching the next test.
            ServicoReplicador.ComunicacaoRetaguarda = null;
        }

        [Fact]
        public void CaixaExecutaComandoEConsultaARetaguardaPeloWebService()
        {
            string mensagem;
            Assert.True(ServicoReplicador.TestarComunicacaoRetaguarda(true, out mensagem), mensagem);

            // Writes through the service and then reads the row back through it.
            ServicoReplicador.ComunicacaoRetaguarda.ExecutarComando("INSERT INTO BANCO (BANCO_ID, NOM_BANCO) VALUES (341, 'BANCO DO TESTE')");
            DataSet dados = ServicoReplicador.ComunicacaoRetaguarda.ObterDados("SELECT NOM_BANCO FROM BANCO WHERE BANCO_ID = 341");

            Assert.Equal("BANCO DO TESTE", dados.Tables[0].Rows[0]["NOM_BANCO"]);
            // A direct database read proves the insert reached the real database.
            using (var conexao = new FbConnection(site.Banco.ObterStringConexaoFirebird()))
            {
                conexao.Open();
                Assert.Equal("BANCO DO TESTE", new FbCommand("SELECT NOM_BANCO FROM BANCO WHERE BANCO_ID = 341", conexao).ExecuteScalar());
            }
        }

        [Fact]
        public void ScriptDoReplicadorRodaNaRetaguardaPeloWebService()
        {
            // The first of the replicator's own scripts (it creates SCRIPT_CFWIN), sent as Replicador sends them.
            var assembly = typeof(ServicoReplicador).Assembly;
            // First throws if no embedded resource name contains that script's name.
            string recurso = assembly.GetManifestResourceNames().First(n => n.Contains("ScriptsPFWin.Script 001"));
            // Id 1 is the SCRIPT_CFWIN_ID the assertion below looks for.
            var script = new ScriptPFWin { Id = 1, Finalidade = recurso, Script = new StreamReader(assembly.GetManifestResourceStream(recurso)).ReadToEnd() };

            string erro;
            // The scripts go as a JSON list; erro carries the service's message when execution
            // fails.
            Assert.True(ServicoReplicador.ComunicacaoRetaguarda.ExecutarComandosComplexos(Util.ToJson(new List<ScriptPFWin> { script }), out erro), erro);
            using (var conexao = new FbConnection(site.Banco.ObterStringConexaoFirebird()))
            {
                conexao.Open();
                Assert.Equal(1, Convert.ToInt32(new FbCommand("SELECT COUNT(*) FROM SCRIPT_CFWIN WHERE SCRIPT_CFWIN_ID = 1 AND STATUS = 1", conexao).ExecuteScalar()));
            }
        }

        [Fact]
        public void ConsultaQueFalhaNaRetaguardaChegaAoCaixaComOErroDoBanco()
        {
            // Assert.Throws<Exception> passes only for exactly System.Exception, not a subclass.
            var erro = Assert.Throws<Exception>(() => ServicoReplicador.ComunicacaoRetaguarda.ObterDados("SELECT NOM_BANCO FROM TABELA_INEXISTENTE"));

            // The database's error text, naming the missing table, must reach the caller.
            Assert.Contains("TABELA_INEXISTENTE", erro.Message);
        }
    }
}
