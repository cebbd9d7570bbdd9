/*
 * The PFPOSWiFi service (part 005's host) runs as it runs here: under mono-service, started as the
 * till starts it (Util.IniciarServico("PFPOSWifi"), App.xaml.cs) and stopped through the service
 * manager stand-in, in a temporary install tree raiz/bin, raiz/Config/cfwin.ini, raiz/Logs, with the
 * SmartPOS API, the SiTef Wi-Fi listener and the PayGo Wi-Fi terminals (PG_WiFi stand-in) on.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Melnorel.RenlaZa.Business;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.Security;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melnorel.RenlaZa.Tests.POSWiFi
{
  [Collection("Servicos")]
  public class PFPOSWiFiTestes : IDisposable
  {
    private const int PortaSmartPOS = 18391, PortaSitef = 18394, PortaPayGo = 18395;
    private static readonly string pastaTestes = Path.GetDirectoryName(typeof(PFPOSWiFiTestes).Assembly.Location);
    private readonly string raiz = Path.Combine(Path.GetTempPath(), "p14a_poswifi_" + Guid.NewGuid().ToString("N"));
    private readonly string bin;
    private readonly string pastaServicos;
    private readonly string variavelAnterior = Environment.GetEnvironmentVariable("RENLAZA_SERVICOS");

    public PFPOSWiFiTestes()
    {
      bin = Path.Combine(raiz, "bin");
      pastaServicos = Path.Combine(raiz, "servicos");
      foreach (string pasta in new[] { bin, pastaServicos, Path.Combine(raiz, "Config"), Path.Combine(raiz, "Logs") })
        Directory.CreateDirectory(pasta);
      Environment.SetEnvironmentVariable("RENLAZA_SERVICOS", pastaServicos);
    }

    [Fact]
    public void InicioAtendeSmartPOSEParadaLiberaAsPortas()
    {
      instalar(BancoTeste.CriarBanco("p14a_poswifi"));
      string mensagemFalha;

      Assert.True(Util.IniciarServico("PFPOSWifi", true, out mensagemFalha), mensagemFalha);
      Esperar(() => !PortaLivre(PortaSmartPOS) && !PortaLivre(PortaSitef) && !PortaLivre(PortaPayGo) && !PortaLivre(PortaPayGo + 1), 90);

      // A partner of the SmartPOS integration parameter signs in and gets its token.
      using (var cliente = new HttpClient())
      {
        var resposta = cliente.PostAsync($"http://localhost:{PortaSmartPOS}/api/smartpos/auth/partner",
          new StringContent("{\"username\":\"parceiro\",\"password\":\"segredo\"}", Encoding.UTF8, "application/json")).Result;
        Assert.Equal(HttpStatusCode.OK, resposta.StatusCode);
        var token = JObject.Parse(resposta.Content.ReadAsStringAsync().Result);
        Assert.Equal(3, ((string)token["token"]).Split('.').Length);
        Assert.Equal(7 * 86400, (int)token["expiresIn"]);

        // A cashier signs in on the terminal (AutenticacaoService.LoginUsuario, the login route's work behind
        // its store-CNPJ check, which reads the company of the licence certificate) and calls a route with
        // its token: the token is accepted and the request goes on to that store check.
        string mensagem;
        var login = (LoginUserResponse)new AutenticacaoService(new POSWiFiTokenProvider()).LoginUsuario(new LoginUserRequest { Username = "CAIXA", Password = "4321" }, out mensagem);
        Assert.NotNull(login);
        var pedido = new HttpRequestMessage(HttpMethod.Get, $"http://localhost:{PortaSmartPOS}/api/smartpos/fuelpump");
        pedido.Headers.Add("device-number", "1");
        pedido.Headers.Add("store-cnpj", "11222333000181");
        pedido.Headers.Add("pos-token", login.Token);
        var rota = cliente.SendAsync(pedido).Result;
        Assert.DoesNotContain("POS-Token", rota.Content.ReadAsStringAsync().Result);
        Assert.Equal("Store-CNPJ difere do CNPJ da empresa.", rota.ReasonPhrase);
      }

      new ServiceController("PFPOSWiFi").Stop();

      Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("PFPOSWiFi").Status);
      Assert.True(PortaLivre(PortaSmartPOS) && PortaLivre(PortaSitef) && PortaLivre(PortaPayGo) && PortaLivre(PortaPayGo + 1));
      Assert.Contains("Smart POS - Parando owin", File.ReadAllText(Path.Combine(raiz, "Logs", $"SmartPOS_{DateTime.Now:ddMMyyyy}.log"), Encoding.Default));
    }

    /// <summary>
    /// PFPOSWiFi.exe and its libraries in raiz/bin, with what an installed till holds: PDV 1 and its
    /// till in the database with the SmartPOS integration parameter, ..\Config\cfwin.ini, cfwin.cfg
    /// and the application information file cfwin_paf.bin.
    /// </summary>
    private void instalar(DAO.ConexaoBancoDados banco)
    {
      Sistema.ConfigurarSessao(new ConexaoBancoDados { Apelido = "p14a_poswifi", DadosConexao = banco.DadosConexao, Senha = banco.Senha });
      var pdv = new Data.PDV { Id = 1, Descricao = "PDV 1", Ativo = true };
      Melnorel.RenlaZa.Business.DAO.Salvar(pdv);
      Melnorel.RenlaZa.Business.DAO.Salvar(new Data.Caixa { PDV = pdv, DataMovimento = DateTime.Today, Turno = 1, Status = TiposStatusCaixa.Aberto });
      Melnorel.RenlaZa.Business.DAO.Salvar(new Data.Usuario { Login = "CAIXA", Senha = Sistema.CriptografarSenha("4321"), Papel = "O", DataInclusao = DateTime.Today, Permissoes = new HashedSet<Data.PermissaoAcesso>(), Grupos = new HashedSet<Data.Grupo>(), Restricoes = new HashedSet<Data.PermissaoAcesso>() });
      Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ParametrosIntegracaoSmartPOS, "{\"Parceiros\":[{\"Usuario\":\"parceiro\",\"Senha\":\"segredo\"}]}");

      foreach (string arquivo in Directory.GetFiles(pastaTestes))
        if (arquivo.EndsWith(".dll") || arquivo.EndsWith("PFPOSWiFi.exe"))
          File.Copy(arquivo, Path.Combine(bin, Path.GetFileName(arquivo)));
      string[] partes = banco.DadosConexao.Split(';');
      string conexao = $"Servidor=localhost\nPorta=3050\nBanco={partes[1]}\nUsuario={partes[2]}\nSenha={Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, banco.Senha))}\nPDV=1\nHabilitado=True\n";
      File.WriteAllText(Path.Combine(raiz, "Config", "cfwin.ini"),
        "[SMARTPOS]\n" + conexao + $"PortaComunicacaoAC={PortaSmartPOS}\n" +
        "[SITEFWIFI]\n" + conexao + $"PortaComunicacaoPOSWebServer={PortaSitef}\n" +
        "[PAYGOWIFI]\n" + conexao + $"NumeroTerminais=2\nPortaPrimeiroTerminal={PortaPayGo}\n");
      File.WriteAllText(Path.Combine(bin, "cfwin.cfg"), "");
      // Made as the till makes it, in the folder of the running program beside the Business assembly
      // (whose version it records); both are removed again when they were not there.
      string[] arquivosPastaPrograma = { Path.Combine(Util.PastaExecutavel, "cfwin_paf.bin"), Path.Combine(Util.PastaExecutavel, "Melnorel.RenlaZa.Business.dll") };
      bool[] existiam = Array.ConvertAll(arquivosPastaPrograma, File.Exists);
      if (!existiam[1]) File.Copy(typeof(Sistema).Assembly.Location, arquivosPastaPrograma[1]);
      Fiscal.CriarArquivoInformacoesAplicativo();
      File.Copy(arquivosPastaPrograma[0], Path.Combine(bin, "cfwin_paf.bin"));
      for (int i = 0; i < arquivosPastaPrograma.Length; i++)
        if (!existiam[i]) File.Delete(arquivosPastaPrograma[i]);
      File.WriteAllText(Path.Combine(pastaServicos, "servicos.cfg"), "PFPOSWiFi=" + Path.Combine(bin, "PFPOSWiFi.exe") + "\n");
    }

    private static bool PortaLivre(int porta)
    {
      var ouvinte = new TcpListener(IPAddress.Any, porta);
      try
      {
        ouvinte.Start();
        return true;
      }
      catch (SocketException)
      {
        return false;
      }
      finally
      {
        ouvinte.Stop();
      }
    }

    private static void Esperar(Func<bool> condicao, int segundos)
    {
      DateTime limite = DateTime.Now.AddSeconds(segundos);
      while (!condicao())
      {
        Assert.True(DateTime.Now < limite, "Tempo esgotado esperando a condição");
        Thread.Sleep(200);
      }
    }

    public void Dispose()
    {
      var servico = new ServiceController("PFPOSWiFi");
      if (servico.Status != ServiceControllerStatus.Stopped) servico.Stop();
      Environment.SetEnvironmentVariable("RENLAZA_SERVICOS", variavelAnterior);
      try
      {
        Directory.Delete(raiz, true);
      }
      catch (IOException)
      {
      }
    }
  }
}
