/*
 * The service programs run as they run here: KillServicesAndProcess (010) as a console program,
 * PFAtualizadorCaixa (027) and PFAtualizadorServico (028) under mono-service, started and stopped
 * through the service manager stand-in (stubs/ServiceController), in a temporary install tree
 * raiz/bin/AtualizadorCaixa, raiz/bin/AtualizadorServico, raiz/Logs, with the services listed in
 * raiz/servicos/servicos.cfg (RENLAZA_SERVICOS). 028 asks the update API stand-in
 * (stubs/ApiArquivosDownload) on localhost, named in AtualizadorCaixa/Config.cfg.
 */
using Beltaro.PostoFacil.Stubs;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Servicos
{
  [Collection("Servicos")]
  public class ServicosTestes : IDisposable
  {
    private const string Cnpj = "12345678000199";
    // The tests' output folder, where the programs are copied from (the runner may run in its own folder).
    private static readonly string pastaTestes = Path.GetDirectoryName(typeof(ServicosTestes).Assembly.Location);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID-named tree and
    /// none sees another's files or lock files.
    /// </summary>
    private readonly string raiz = Path.Combine(Path.GetTempPath(), "servicos_" + Guid.NewGuid().ToString("N"));
    private readonly string bin;
    private readonly string pastaServicos;
    /// <summary>
    /// Field initializers run before the constructor body, so this keeps the value from before the
    /// constructor overwrites it; Dispose puts it back.
    /// </summary>
    private readonly string variavelAnterior = Environment.GetEnvironmentVariable("RENLAZA_SERVICOS");
    private ApiArquivosDownload api;

    public ServicosTestes()
    {
      bin = Path.Combine(raiz, "bin");
      pastaServicos = Path.Combine(raiz, "servicos");
      Directory.CreateDirectory(Path.Combine(raiz, "Logs"));
      Directory.CreateDirectory(pastaServicos);
      // Starts the service list empty; Instalar appends one line per service.
      File.WriteAllText(Path.Combine(pastaServicos, "servicos.cfg"), "");
      Environment.SetEnvironmentVariable("RENLAZA_SERVICOS", pastaServicos);
    }

    [Fact]
    public void KillServicesAndProcess_ParaServicosEEncerraProcessos()
    {
      Instalar("PFAtualizadorServico", Programa(bin, "AtualizadorServico", "PFAtualizadorServico.exe"));
      IniciarServico("PFAtualizadorServico");
      // A process named as the till program (CFWin) for 010 to end.
      string cfwin = Path.Combine(raiz, "CFWin");
      // A copy of sleep named CFWin gives a process under the till program's name that lives 120
      // seconds, longer than the test needs.
      File.Copy("/bin/sleep", cfwin);
      var processoCFWin = Process.Start(cfwin, "120");
      try
      {
        // Standard output is redirected so the completion message can be read once the process
        // exits; the wait is capped at 120000 ms.
        var kill = Process.Start(new ProcessStartInfo("mono", Path.Combine(pastaTestes, "KillServicesAndProcess.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
        Assert.True(kill.WaitForExit(120000));

        Assert.Contains("Comandos executados!", kill.StandardOutput.ReadToEnd());
        Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("PFAtualizadorServico").Status);
        // Program 010 must have ended the CFWin process; the test allows 5 seconds for it to exit.
        Assert.True(processoCFWin.WaitForExit(5000));
      }
      finally
      {
        // Kills the sleeper if the asserts failed first, so it does not outlive the test.
        if (!processoCFWin.HasExited) processoCFWin.Kill();
      }
    }

    [Fact]
    public void AtualizadorCaixa_MantemAtualizadorServicoRodando()
    {
      Instalar("PFAtualizadorServico", Programa(bin, "AtualizadorServico", "PFAtualizadorServico.exe"));
      Instalar("PFAtualizadorCaixa", Programa(bin, "AtualizadorCaixa", "PFAtualizadorCaixa.exe"));
      IniciarServico("PFAtualizadorCaixa");

      // Only 027 was started, so 028 reaching Running within the default 30 seconds shows that 027
      // started it.
      Esperar(() => new ServiceController("PFAtualizadorServico").Status == ServiceControllerStatus.Running);
    }

    [Fact]
    public void AtualizadorCaixa_ReiniciaReplicadorSemAtividadeHa15Minutos()
    {
      // ReplicadorCF (part 009) is played by another ServiceBase program of the project, idle in its
      // own tree: PFAtualizadorServico with its stop marker.
      string binReplicador = Path.Combine(raiz, "replicador", "bin");
      Instalar("ReplicadorCF", Programa(binReplicador, "Replicador", "PFAtualizadorServico.exe"));
      File.WriteAllText(Path.Combine(binReplicador, "pararServicos.cmd"), "");
      string pidAnterior = IniciarServico("ReplicadorCF");
      Instalar("PFAtualizadorCaixa", Programa(bin, "AtualizadorCaixa", "PFAtualizadorCaixa.exe"));
      // Written as local time 16 minutes ago in dd/MM/yyyy HH:mm:ss, one minute past the 15
      // minutes in the test's name.
      File.WriteAllText(Path.Combine(bin, "AtividadeReplicador.sys"), DateTime.Now.AddMinutes(-16).ToString("dd/MM/yyyy HH:mm:ss"));

      IniciarServico("PFAtualizadorCaixa");

      // A restart is told apart from the first run by a pid in the lock file different from the
      // one IniciarServico returned.
      Esperar(() => Pid("ReplicadorCF") != pidAnterior && new ServiceController("ReplicadorCF").Status == ServiceControllerStatus.Running);
    }

    [Fact]
    public void AtualizadorCaixa_CriaNFCeIni()
    {
      Instalar("PFAtualizadorCaixa", Programa(bin, "AtualizadorCaixa", "PFAtualizadorCaixa.exe"));
      IniciarServico("PFAtualizadorCaixa");

      Esperar(() => Log("AtualizadorCaixa").Contains("Criou arquivo NFCe.ini"));
      Assert.Equal(new[] { "[DARUMA]", "VersaoQRCode=2" }, File.ReadAllLines(Path.Combine(bin, "NFCe.ini")));
    }

    [Fact]
    public void AtualizadorCaixa_ParaComPararServicos()
    {
      Instalar("PFAtualizadorCaixa", Programa(bin, "AtualizadorCaixa", "PFAtualizadorCaixa.exe"));
      File.WriteAllText(Path.Combine(bin, "pararServicos.cmd"), "");
      IniciarServico("PFAtualizadorCaixa");

      Esperar(() => new ServiceController("PFAtualizadorCaixa").Status == ServiceControllerStatus.Stopped);
      Assert.Contains("Encerrando este serviço porque existe o arquivo pararServicos.cmd", Log("AtualizadorCaixa"));
      Assert.False(File.Exists(Path.Combine(bin, "NFCe.ini")));
    }

    [Fact]
    public void AtualizadorServico_AtualizaAtualizadorCaixa()
    {
      string leiaMe = PrepararAtualizacao(out string pidAnterior);

      // All three conditions are needed. The new LeiaMe.txt shows the files were replaced, the
      // changed pid shows 027 was restarted, and Running shows it came back; the limit is 90
      // seconds.
      Esperar(() => File.Exists(Path.Combine(bin, "AtualizadorCaixa", "LeiaMe.txt")) && Pid("PFAtualizadorCaixa") != pidAnterior
        && new ServiceController("PFAtualizadorCaixa").Status == ServiceControllerStatus.Running, 90);
      Assert.Equal(leiaMe, File.ReadAllText(Path.Combine(bin, "AtualizadorCaixa", "LeiaMe.txt")));
      Assert.Equal(new[] { Cnpj + "/1" }, api.Confirmacoes);
    }

    [Fact]
    public void AtualizadorServico_RecusaMD5Errado()
    {
      PrepararAtualizacao(out string pidAnterior, md5Errado: true);

      Esperar(() => Log("AtualizadorServico").Contains("O hash do arquivo baixado é inválido!"), 90);
      Assert.False(File.Exists(Path.Combine(bin, "AtualizadorCaixa", "LeiaMe.txt")));
      // The same pid shows 027 was never restarted after the bad download.
      Assert.Equal(pidAnterior, Pid("PFAtualizadorCaixa"));
      Assert.Empty(api.Confirmacoes);
    }

    [Fact]
    public void AtualizadorServico_AtualizaComExtensaoZipMaiuscula()
    {
      string leiaMe = PrepararAtualizacao(out _, zipMaiusculo: true);

      Esperar(() => File.Exists(Path.Combine(bin, "AtualizadorCaixa", "LeiaMe.txt")), 90);
      Assert.Equal(leiaMe, File.ReadAllText(Path.Combine(bin, "AtualizadorCaixa", "LeiaMe.txt")));
    }

    [Fact]
    public void AtualizadorServico_LeValorComLetraDeUnidadeDoConfigCfg()
    {
      // The value keeps its drive-letter colon and backslash; only the text after the key's "=" is
      // returned.
      Assert.Equal(@"C:\PostoFacil\bin", Beltaro.PostoFacil.Servicos.Comum.LerCFG(new[] { @"Pasta Instalacao=C:\PostoFacil\bin" }, "Pasta Instalacao"));
    }

    /// <summary>
    /// 027 and 028 installed and the API stand-in serving a new PFAtualizadorCaixa (its files plus a
    /// LeiaMe.txt); 027 is started and starts 028, which updates 027. Returns LeiaMe.txt's text.
    /// </summary>
    private string PrepararAtualizacao(out string pidAtualizadorCaixa, bool md5Errado = false, bool zipMaiusculo = false)
    {
      string novaVersao = Path.Combine(raiz, "novaVersao");
      Directory.CreateDirectory(novaVersao);
      foreach (string arquivo in new[] { "PFAtualizadorCaixa.exe", "Beltaro.PostoFacil.Servicos.Comum.dll", "Newtonsoft.Json.dll", "ServiceController.exe" })
        File.Copy(Path.Combine(pastaTestes, arquivo), Path.Combine(novaVersao, arquivo));
      // A GUID makes the text unique, so finding it afterwards proves the served version was
      // installed.
      string leiaMe = "Versão nova " + Guid.NewGuid();
      File.WriteAllText(Path.Combine(novaVersao, "LeiaMe.txt"), leiaMe);

      var escuta = new TcpListener(IPAddress.Loopback, 0);
      escuta.Start();
      int porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
      escuta.Stop();
      api = new ApiArquivosDownload($"http://localhost:{porta}/", novaVersao, "1.0.0.1", Cnpj);
      // Thirty-two zeros have the length of an MD5 hex string, so only the value fails to match.
      if (md5Errado) api.Arquivo.hash = new string('0', 32);
      if (zipMaiusculo)
      {
        api.Arquivo.nomearquivo = "PFAtualizadorCaixa.ZIP";
        // Both the file name and the download URL get the upper-case extension.
        api.Arquivo.url = api.Arquivo.url.Replace(".zip", ".ZIP");
      }

      Instalar("PFAtualizadorServico", Programa(bin, "AtualizadorServico", "PFAtualizadorServico.exe"));
      Instalar("PFAtualizadorCaixa", Programa(bin, "AtualizadorCaixa", "PFAtualizadorCaixa.exe"));
      File.WriteAllText(Path.Combine(bin, "RegCliente.sys"), Cnpj);
      File.WriteAllLines(Path.Combine(bin, "AtualizadorCaixa", "Config.cfg"), new[] {
        $"URL API Homolog=http://localhost:{porta}/api/arquivos/",
        "Tempo Verificacao Execucao PFAtualizadorCaixa Homolog=1",
        "Tempo Verificacao Atualizacao PFAtualizadorCaixa Normal Homolog=10",
        "Tempo Verificacao Atualizacao PFAtualizadorCaixa Apos Erro Homolog=5" });
      pidAtualizadorCaixa = IniciarServico("PFAtualizadorCaixa");
      return leiaMe;
    }

    /// <summary>
    /// Starts the service through the stand-in and returns the pid mono-service wrote.
    /// </summary>
    private string IniciarServico(string nome)
    {
      // Start returns before mono-service writes the lock file, so the pid is only read after
      // Esperar sees it.
      new ServiceController(nome).Start();
      Esperar(() => Pid(nome) != null);
      return Pid(nome);
    }

    /// <summary>
    /// Copies a service program and its libraries from the tests' output to binDestino/pasta.
    /// </summary>
    private static string Programa(string binDestino, string pasta, string exe)
    {
      string destino = Path.Combine(binDestino, pasta);
      Directory.CreateDirectory(destino);
      foreach (string arquivo in new[] { exe, "Beltaro.PostoFacil.Servicos.Comum.dll", "Newtonsoft.Json.dll", "ServiceController.exe" })
        File.Copy(Path.Combine(pastaTestes, arquivo), Path.Combine(destino, arquivo), true);
      return Path.Combine(destino, exe);
    }

    private void Instalar(string nome, string programa)
    {
      File.AppendAllText(Path.Combine(pastaServicos, "servicos.cfg"), $"{nome}={programa}\n");
    }

    private string Pid(string nome)
    {
      try
      {
        // The lock file holds the service's pid. A missing file throws FileNotFoundException, an
        // IOException, so a service not yet started reads as null, as an empty file does.
        string pid = File.ReadAllText(Path.Combine(pastaServicos, nome + ".lock")).Trim();
        return pid.Length > 0 ? pid : null;
      }
      catch (IOException)
      {
        return null;
      }
    }

    private string Log(string programa)
    {
      // One log per program per day, named for example AtualizadorCaixa_05032024.log.
      string arquivo = Path.Combine(raiz, "Logs", $"{programa}_{DateTime.Now:ddMMyyyy}.log");
      if (!File.Exists(arquivo)) return "";
      // FileShare.ReadWrite lets the test read while the running service still holds the log open
      // for writing.
      using (var leitor = new StreamReader(new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        return leitor.ReadToEnd();
    }

    /// <summary>
    /// Polls every 200 ms. The condition is tested before the deadline, so a condition already true
    /// passes even after the limit; with the default 30 seconds that is about 150 checks.
    /// </summary>
    private static void Esperar(Func<bool> condicao, int segundos = 30)
    {
      DateTime limite = DateTime.Now.AddSeconds(segundos);
      while (!condicao())
      {
        Assert.True(DateTime.Now < limite, "Tempo esgotado esperando a condição");
        Thread.Sleep(200);
      }
    }

    /// <summary>
    /// The stop markers keep the programs from starting one another again; then every service of
    /// this tree is stopped.
    /// </summary>
    public void Dispose()
    {
      // Only tests that created bin get the marker, and it is written before any stop so that no
      // running program starts another again.
      if (Directory.Exists(bin)) File.WriteAllText(Path.Combine(bin, "pararServicos.cmd"), "");
      // OrderBy puts PFAtualizadorCaixa first, because it is the one that starts the others; each
      // remaining service keeps its order.
      foreach (var servico in ServiceController.GetServices().OrderBy(s => s.ServiceName == "PFAtualizadorCaixa" ? 0 : 1))
        if (servico.Status == ServiceControllerStatus.Running) servico.Stop();
      // api is set only by PrepararAtualizacao, so it is null in the other tests.
      api?.Dispose();
      Environment.SetEnvironmentVariable("RENLAZA_SERVICOS", variavelAnterior);
      try
      {
        // An IOException while deleting, such as a file still held by a stopping program, is
        // ignored and leaves the tree behind.
        Directory.Delete(raiz, true);
      }
      catch (IOException)
      {
      }
    }
  }
}
