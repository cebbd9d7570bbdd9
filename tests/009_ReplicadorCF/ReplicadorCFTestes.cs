/*
 * ReplicadorCF (part 009) runs as it runs here: under mono-service, started and stopped through the
 * service manager stand-in (stubs/ServiceController), in a temporary install tree raiz/bin,
 * raiz/Config/cfwin.ini, raiz/Logs, listed in raiz/servicos/servicos.cfg (RENLAZA_SERVICOS). The
 * till database is a fresh one; the back office it replicates with is named in cfwin.ini on a port
 * of this machine where nothing answers, so each cycle finds it away and the service keeps cycling.
 */
using System;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Melnorel.RenlaZa.Business;
using Xunit;

namespace Melnorel.RenlaZa.Tests.ReplicadorCF
{
  [Collection("Servicos")]
  public class ReplicadorCFTestes : IDisposable
  {
    private static readonly string pastaTestes = Path.GetDirectoryName(typeof(ReplicadorCFTestes).Assembly.Location);
    private readonly string raiz = Path.Combine(Path.GetTempPath(), "replicadorcf_" + Guid.NewGuid().ToString("N"));
    private readonly string bin;
    private readonly string pastaServicos;
    private readonly string variavelAnterior = Environment.GetEnvironmentVariable("RENLAZA_SERVICOS");

    public ReplicadorCFTestes()
    {
      bin = Path.Combine(raiz, "bin");
      pastaServicos = Path.Combine(raiz, "servicos");
      foreach (string pasta in new[] { bin, pastaServicos, Path.Combine(raiz, "Config"), Path.Combine(raiz, "Logs") })
        Directory.CreateDirectory(pasta);
      Environment.SetEnvironmentVariable("RENLAZA_SERVICOS", pastaServicos);
    }

    [Fact]
    public void ServicoMarcaAtividadeDaReplicacaoEParaPeloOnStop()
    {
      var caixa = BancoTeste.CriarBanco("replicadorcf_caixa");
      instalar(caixa);
      var servico = new ServiceController("ReplicadorCF");
      DateTime inicio = DateTime.Now.AddSeconds(-1);

      servico.Start();

      // The replication thread marks its activity in the binaries folder, where 027 reads it.
      string arquivoAtividade = Path.Combine(bin, "AtividadeReplicador.sys");
      Esperar(() => File.Exists(arquivoAtividade) && File.ReadAllText(arquivoAtividade).Length > 0, 60);
      DateTime atividade;
      Assert.True(DateTime.TryParseExact(File.ReadAllText(arquivoAtividade), "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out atividade));
      Assert.InRange(atividade, inicio, DateTime.Now);
      // One cycle has run: the back office was tried and found away.
      Esperar(() => Log("Replicador").Contains("Falha no teste de conexão com a Retaguarda"), 60);
      Assert.Equal(ServiceControllerStatus.Running, servico.Status);

      DateTime pedidoParada = DateTime.Now;
      servico.Stop();

      Assert.Equal(ServiceControllerStatus.Stopped, servico.Status);
      Assert.InRange(DateTime.Now - pedidoParada, TimeSpan.Zero, TimeSpan.FromSeconds(10));
      string logServico = Log("msgReplicador");
      Assert.Contains("O serviço Replicador está sendo iniciado", logServico);
      Assert.Contains("O serviço Replicador está sendo encerrado", logServico);
      // OnStop's own stop request finds the service already stopping.
      Assert.Contains("O serviço replicador já está parado", logServico);
    }

    /// <summary>
    /// ReplicadorCF.exe and its libraries in raiz/bin, with the files an installed till holds: the
    /// settings in ..\Config\cfwin.ini (the till database to replicate, the back office) and the
    /// application information file cfwin_paf.bin.
    /// </summary>
    private void instalar(Melnorel.RenlaZa.DAO.ConexaoBancoDados caixa)
    {
      foreach (string arquivo in Directory.GetFiles(pastaTestes))
        if (arquivo.EndsWith(".dll") || arquivo.EndsWith("ReplicadorCF.exe") || arquivo.EndsWith("ServiceController.exe"))
          File.Copy(arquivo, Path.Combine(bin, Path.GetFileName(arquivo)));
      File.WriteAllLines(Path.Combine(raiz, "Config", "cfwin.ini"), new[] {
        "[BANCODADOS_REPLICADOR]", "CAIXA=" + caixa.DadosConexao,
        "[BD_REPLICADOR_SENHAS]", "CAIXA=" + Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, caixa.Senha)),
        "[REPLICADOR]", "Intervalo=5",
        "[POSTOFACIL]", "ModoComunicacao=0", "Servidor=localhost:3059", "Banco=/var/lib/renlaza/replicadorcf_retaguarda.fdb" });
      // Made as the till makes it, in the folder of the running program beside the Business assembly
      // (whose version it records); both are removed again when they were not there.
      string[] arquivosPastaPrograma = { Path.Combine(Util.PastaExecutavel, "cfwin_paf.bin"), Path.Combine(Util.PastaExecutavel, "Melnorel.RenlaZa.Business.dll") };
      bool[] existiam = Array.ConvertAll(arquivosPastaPrograma, File.Exists);
      if (!existiam[1]) File.Copy(typeof(Sistema).Assembly.Location, arquivosPastaPrograma[1]);
      Fiscal.CriarArquivoInformacoesAplicativo();
      File.Copy(arquivosPastaPrograma[0], Path.Combine(bin, "cfwin_paf.bin"));
      for (int i = 0; i < arquivosPastaPrograma.Length; i++)
        if (!existiam[i]) File.Delete(arquivosPastaPrograma[i]);
      File.WriteAllText(Path.Combine(pastaServicos, "servicos.cfg"), "ReplicadorCF=" + Path.Combine(bin, "ReplicadorCF.exe") + "\n");
    }

    private string Log(string tipo)
    {
      string arquivo = Path.Combine(raiz, "Logs", $"{tipo}_{DateTime.Now:ddMMyyyy}.log");
      if (!File.Exists(arquivo)) return "";
      using (var leitor = new StreamReader(new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), System.Text.Encoding.Default))
        return leitor.ReadToEnd();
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
      var servico = new ServiceController("ReplicadorCF");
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
