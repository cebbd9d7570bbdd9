/*
 * ReplicadorCF (part 009) runs as it runs here: under mono-service, started and stopped through the
 * service manager stand-in (stubs/ServiceController), in a temporary install tree raiz/bin,
 * raiz/Config/cfwin.ini, raiz/Logs, listed in raiz/servicos/servicos.cfg (RENLAZA_SERVICOS). The
 * till database is a fresh one; the back office it replicates with is a fresh database of the
 * back-office stand-in (stubs/RetaguardaPFWin/retaguarda.sql) holding the station's company, as the
 * README's start makes it.
 */
using System;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using FirebirdSql.Data.FirebirdClient;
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
    public void CicloExecutaOsScriptsNaRetaguardaEParaNoRegistro()
    {
      var caixa = BancoTeste.CriarBanco("i21_replicadorcf_caixa");
      string arquivoRetaguarda = "/var/lib/renlaza/i21_replicadorcf_retaguarda.fdb";
      string retaguarda = BancoRetaguardaTeste.CriarBanco(arquivoRetaguarda);
      Executar(retaguarda, "INSERT INTO EMPRESA (EMPRESA_ID, NOM_EMPRESA, UF) VALUES (1, 'POSTO', 'SP')");
      instalar(caixa, arquivoRetaguarda);
      var servico = new ServiceController("ReplicadorCF");
      DateTime inicio = DateTime.Now.AddSeconds(-1);

      servico.Start();

      // The replication thread marks its activity in the binaries folder, where 027 reads it.
      string arquivoAtividade = Path.Combine(bin, "AtividadeReplicador.sys");
      Esperar(() => File.Exists(arquivoAtividade) && File.ReadAllText(arquivoAtividade).Length > 0, 60);
      DateTime atividade;
      Assert.True(DateTime.TryParseExact(File.ReadAllText(arquivoAtividade), "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out atividade));
      Assert.InRange(atividade, inicio, DateTime.Now);
      // The cycle reaches the back office, runs the replicator's scripts there and stops at the
      // till's registration check (no key is made): the service stops itself.
      Esperar(() => { servico.Refresh(); return servico.Status == ServiceControllerStatus.Stopped; }, 120);
      string log = Log("Replicador");
      Assert.DoesNotContain("Falha no teste de conexão com a Retaguarda", log);
      Assert.Contains("Situação do certificado", log);
      Assert.Contains("Executando STOP no serviço", Log("msgReplicador"));
      // Every script the replicator lists ran (STATUS 1), 030 and 031 among them.
      Assert.Equal(23, Convert.ToInt32(Executar(retaguarda, "SELECT COUNT(*) FROM SCRIPT_CFWIN WHERE STATUS = 1")));
      Assert.Equal(0, Convert.ToInt32(Executar(retaguarda, "SELECT COUNT(*) FROM SCRIPT_CFWIN WHERE STATUS <> 1")));
      Assert.Equal(0, Convert.ToInt32(Executar(retaguarda, "SELECT COUNT(*) FROM REPLICACAO_CFWIN")));
      Assert.Equal(1, Convert.ToInt32(Executar(retaguarda, "SELECT COUNT(*) FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME = 'CFWIN_DELIVERY'")));
      Assert.Equal(7, Convert.ToInt32(Executar(retaguarda, "SELECT TIPO_COMUNICACAO FROM GERENCIADOR_TEF WHERE GERENCIADOR_TEF_ID = 17")));
    }

    /// <summary>
    /// ReplicadorCF.exe and its libraries in raiz/bin, with the files an installed till holds: the
    /// settings in ..\Config\cfwin.ini (the till database to replicate, the back office) and the
    /// application information file cfwin_paf.bin.
    /// </summary>
    private void instalar(Melnorel.RenlaZa.DAO.ConexaoBancoDados caixa, string retaguarda)
    {
      foreach (string arquivo in Directory.GetFiles(pastaTestes))
        if (arquivo.EndsWith(".dll") || arquivo.EndsWith("ReplicadorCF.exe") || arquivo.EndsWith("ServiceController.exe"))
          File.Copy(arquivo, Path.Combine(bin, Path.GetFileName(arquivo)));
      File.WriteAllLines(Path.Combine(raiz, "Config", "cfwin.ini"), new[] {
        "[BANCODADOS_REPLICADOR]", "CAIXA=" + caixa.DadosConexao,
        "[BD_REPLICADOR_SENHAS]", "CAIXA=" + Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, caixa.Senha)),
        "[REPLICADOR]", "Intervalo=5",
        "[POSTOFACIL]", "ModoComunicacao=0", "Servidor=localhost:3050", "Banco=" + retaguarda });
      // The back-office login beside the binaries.
      File.WriteAllLines(Path.Combine(bin, "cfwin.cfg"), new[] {
        "NomeUsuarioAdmBD=" + Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, "SYSDBA")),
        "SenhaUsuarioAdmBD=" + Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, "masterkey")) });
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

    private static object Executar(string banco, string sql)
    {
      using (var conexao = new FbConnection(banco))
      {
        conexao.Open();
        return new FbCommand(sql, conexao).ExecuteScalar();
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
