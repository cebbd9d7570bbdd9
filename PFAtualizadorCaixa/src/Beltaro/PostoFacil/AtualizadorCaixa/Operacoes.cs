/*
 * Runs the service's endless work loop on one thread. Each pass checks for the stop marker, runs
 * three throttled tasks that each keep their own last-run timestamp and interval, and then waits
 * before the next pass. The tasks keep the PFAtualizadorServico service started, restart
 * ReplicadorCF when its activity file has gone stale, and create NFCe.ini when it is missing. All
 * service start and stop actions go through verificarExecucaoServico and pararServico, which query
 * the service control manager and log every step. Paths hang off a cached bin folder and logs
 * folder, and GerarLog keeps one static append writer that rolls over to a new file at each date
 * change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace Beltaro.PostoFacil.AtualizadorCaixa
{
  static class Operacoes
  {
    /// <summary>
    /// Chooses the intervals in Iniciar, so it must be set before Iniciar runs, because the values
    /// are read only once at its start.
    /// </summary>
    public static bool ModoTeste { get; set; }

    internal static void Iniciar()
    {
      // Both modes use the same 15 and 5 minute intervals. They differ only in urlAPI and in
      // checking the update service every 1 rather than every 60 minutes.
      if (ModoTeste)
      {
        urlAPI = "https://update-test.example/api/arquivos/";
        intervaloMinutosParaVerificarExecucaoServicoAtualizador = 1;
        intervaloMinutosParaTratarNecessidadeReiniciarReplicador = 15;
        intervaloMinutosParaVerificarConfiguracaoQRCode2_NFCe = 5;
      }
      else
      {
        urlAPI = "https://update.example/api/arquivos/";
        intervaloMinutosParaVerificarExecucaoServicoAtualizador = 60;
        intervaloMinutosParaTratarNecessidadeReiniciarReplicador = 15;
        intervaloMinutosParaVerificarConfiguracaoQRCode2_NFCe = 5;
      }
      // Each task runs in its own try block, so a failure in one is logged and the others still
      // run. The stop marker is checked before every task, so a stop takes effect after at most
      // one more task.
      while (true)
      {
        if (verificarInstrucaoParadaServico())
          break;
        try
        {
          verificarExecucaoServicoAtualizador();
        }
        catch (Exception ex)
        {
          GerarLog("Erro na execução das tarefas do serviço (1): " + Beltaro.PostoFacil.Servicos.Comum.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"));
        }
        if (verificarInstrucaoParadaServico())
          break;
        try
        {
          tratarNecessidadeReiniciarReplicador();
        }
        catch (Exception ex)
        {
          GerarLog("Erro na execução das tarefas do serviço (2): " + Beltaro.PostoFacil.Servicos.Comum.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"));
        }
        if (verificarInstrucaoParadaServico())
          break;
        try
        {
          configurarQRCode2_NFCe();
        }
        catch (Exception ex)
        {
          GerarLog("Erro na execução das tarefas do serviço (3): " + Beltaro.PostoFacil.Servicos.Comum.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"));
        }
        // Pauses between passes; the tasks throttle themselves, so most passes skip all three.
        Beltaro.PostoFacil.Servicos.Comum.AguardarSemTravarSistema(1, 0, 0);
      }
      // Reached only after the stop marker breaks the loop. The exception escapes the thread, so
      // the domain's unhandled exception handler in Program logs it and stops the service.
      throw new Exception("Fim da execução do serviço");
    }

    /// <summary>
    /// Returns true when pararServicos.cmd exists in the bin folder, logging the reason before
    /// returning.
    /// </summary>
    private static bool verificarInstrucaoParadaServico()
    {
      if (File.Exists(Path.Combine(obterPastaBin(), "pararServicos.cmd")))
      {
        GerarLog("Encerrando este serviço porque existe o arquivo pararServicos.cmd");
        return true;
      }
      return false;
    }

    /// <summary>
    /// Runs at most once per interval and only ever creates NFCe.ini. An existing file is left
    /// untouched whatever its content, so a changed setting takes effect only after the file is
    /// deleted.
    /// </summary>
    private static void configurarQRCode2_NFCe()
    {
      if (dataHoraUltimaVerificacaoConfiguracaoQRCode2_NFCe > DateTime.MinValue)
      {
        double intervaloMinutosFazAteAgora = DateTime.Now.Subtract(dataHoraUltimaVerificacaoConfiguracaoQRCode2_NFCe).TotalMinutes;
        // The throttle skips only when the elapsed time is positive and under the interval. With 5
        // minutes, a check 3 minutes ago skips and one 6 minutes ago runs. A negative span, after
        // the clock is set back, runs at once. The timestamp is reset before the work, so a task
        // that throws still waits a full interval.
        if (intervaloMinutosFazAteAgora > 0 && intervaloMinutosFazAteAgora < intervaloMinutosParaVerificarConfiguracaoQRCode2_NFCe)
          return;
      }
      dataHoraUltimaVerificacaoConfiguracaoQRCode2_NFCe = DateTime.Now;

      if (File.Exists(Path.Combine(obterPastaBin(), "NFCe.ini")))
      {
        //O arquivo já existe
        GerarLog("Arquivo NFCe.ini já existe");
      }
      else
      {
        GerarLog("Criando arquivo NFCe.ini");
        var linhasArquivoNFCeIni = new List<string>();
        linhasArquivoNFCeIni.Add("[DARUMA]");
        linhasArquivoNFCeIni.Add("VersaoQRCode=2");
        File.WriteAllLines(Path.Combine(obterPastaBin(), "NFCe.ini"), linhasArquivoNFCeIni);
        GerarLog("Criou arquivo NFCe.ini");
      }
    }

    /// <summary>
    /// Acts only when ReplicadorCF is already running. If it was stopped, verificarExecucaoServico
    /// starts it and the activity file is not read on that pass.
    /// </summary>
    private static void tratarNecessidadeReiniciarReplicador()
    {
      if (dataHoraUltimoTratamentoNecessidadeReiniciarReplicador > DateTime.MinValue)
      {
        double intervaloMinutosFazAteAgora = DateTime.Now.Subtract(dataHoraUltimoTratamentoNecessidadeReiniciarReplicador).TotalMinutes;
        if (intervaloMinutosFazAteAgora > 0 && intervaloMinutosFazAteAgora < intervaloMinutosParaTratarNecessidadeReiniciarReplicador)
          return;
      }
      dataHoraUltimoTratamentoNecessidadeReiniciarReplicador = DateTime.Now;

      bool servicoJaEstaEmExecucao = false;
      verificarExecucaoServico("ReplicadorCF", out servicoJaEstaEmExecucao);
      if (servicoJaEstaEmExecucao == true)
      {
        bool vaiReiniciarReplicador = false;

        //O serviço Replicador já está rodando, verifica se a indicação de atividade dele ainda é válida ou vai tentar reiniciar
        string indicadorAtividadeReplicador = null;
        string caminhoArquivoIndicadorAtividadeReplicador = Path.Combine(obterPastaBin(), "AtividadeReplicador.sys");
        // A missing or unparseable activity file leaves vaiReiniciarReplicador false, so the
        // service keeps running and only the no-restart line is logged.
        if (File.Exists(caminhoArquivoIndicadorAtividadeReplicador))
        {
          indicadorAtividadeReplicador = File.ReadAllText(caminhoArquivoIndicadorAtividadeReplicador);
          DateTime dataHoraIndicadorAtividadeReplicador;
          // The mark must match dd/MM/yyyy HH:mm:ss exactly. With the null provider, the current
          // culture supplies the date and time separators.
          if (DateTime.TryParseExact(indicadorAtividadeReplicador, "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out dataHoraIndicadorAtividadeReplicador))
          {
            // This 15-minute limit is fixed and separate from the throttle interval. A mark made
            // at 10:00:00 triggers a restart at any pass from 10:15:00 on, but not at 10:14:59.
            if (DateTime.Now.Subtract(dataHoraIndicadorAtividadeReplicador).TotalMinutes >= 15)
              vaiReiniciarReplicador = true;
          }
        }
        if (vaiReiniciarReplicador)
        {
          //Se existe o arquivo pararServicos.cmd, não deve tentar reiniciar o Replicador
          if (File.Exists(Path.Combine(obterPastaBin(), "pararServicos.cmd")))
          {
            GerarLog("Não vai tratar a necessidade de reiniciar o serviço Replicador, porque existe o arquivo pararServicos.cmd");
            return;
          }

          GerarLog("Vai tentar reiniciar o serviço Replicador. O último indicador de atividade dele é de: "+(indicadorAtividadeReplicador??"NULO"));
          bool servicoInstalado;
          ServiceController scReplicador;
          // A restart means stopping with retries and then starting through
          // verificarExecucaoServico. If the stop fails, the service is left as it is until the
          // next pass, 15 minutes later.
          if (pararServico("ReplicadorCF", out servicoInstalado, out scReplicador) == true)
          {
            // If the service was removed since the earlier check, pararServico reports true but
            // not installed, and nothing is started.
            if (servicoInstalado == true)
              verificarExecucaoServico("ReplicadorCF", out servicoJaEstaEmExecucao);
          }
          else
            GerarLog("Não conseguiu parar o serviço Replicador para reinicia-lo");
          if (scReplicador != null)
            scReplicador.Dispose();
        }
        else
          GerarLog("NÃO vai tentar reiniciar o serviço Replicador. O último indicador de atividade dele é de: " + (indicadorAtividadeReplicador ?? "NULO"));
      }
    }

    /// <summary>
    /// Starts PFAtualizadorServico when it is installed and not running; the out flag is not used
    /// here.
    /// </summary>
    private static void verificarExecucaoServicoAtualizador()
    {
      if (dataHoraUltimaVerificacaoExecucaoServicoAtualizador > DateTime.MinValue)
      {
        double intervaloMinutosFazAteAgora = DateTime.Now.Subtract(dataHoraUltimaVerificacaoExecucaoServicoAtualizador).TotalMinutes;
        if (intervaloMinutosFazAteAgora > 0 && intervaloMinutosFazAteAgora < intervaloMinutosParaVerificarExecucaoServicoAtualizador)
          return;
      }
      dataHoraUltimaVerificacaoExecucaoServicoAtualizador = DateTime.Now;

      bool servicoJaEstaEmExecucao;
      verificarExecucaoServico("PFAtualizadorServico", out servicoJaEstaEmExecucao);
    }

    /// <summary>
    /// Returns true when the service is not installed (sc stays null), is already stopped, or stops
    /// within the retries. Returns false when no controller can be created or all five attempts
    /// fail.
    /// </summary>
    private static bool pararServico(string nomeServico, out bool servicoInstalado, out ServiceController sc)
    {
      sc = null;
      ServiceController[] scServices = ServiceController.GetServices();
      servicoInstalado = scServices.Any(s => s.ServiceName == nomeServico);
      foreach (ServiceController servico in scServices)
        servico.Dispose();
      if (servicoInstalado == false)
      {
        return true;
      }
      try
      {
        sc = new ServiceController(nomeServico);
      }
      catch (Exception ex)
      {
        GerarLog(string.Format("Erro ao tentar controlar o serviço {0}: {1}", nomeServico, Beltaro.PostoFacil.Servicos.Comum.GetExceptionDetails(ex)));
        return false;
      }
      if (sc.Status == ServiceControllerStatus.Stopped)
      {
        GerarLog("O serviço já estava parado");
        return true;
      }


      // Allows up to five attempts, each a Stop followed by a wait of at most 60 seconds, with a
      // 10-second pause before each retry. The worst case is 5 × 60 + 4 × 10 = 340 seconds on the
      // work thread.
      int segundosEsperarProximaTentativaPararServico = 10;
      int tentativa = 0;

      bool tentarNovamente = false;
      do
      {
        if (tentarNovamente)
        {
          GerarLog(string.Format("Vai esperar {0} segundos para tentar novamente", segundosEsperarProximaTentativaPararServico));
          Beltaro.PostoFacil.Servicos.Comum.AguardarSemTravarSistema(0, segundosEsperarProximaTentativaPararServico, 0);
        }

        tentativa++;
        tentarNovamente = false;
        try
        {
          sc.Refresh();
          if (sc.Status == ServiceControllerStatus.Stopped)
          {
            GerarLog("Serviço parado");
            break;
          }
          GerarLog(string.Format("Parando o serviço - tentativa {0}", tentativa));
          sc.Stop();
          GerarLog("Aguardando a parada do serviço");
          // WaitForStatus throws a timeout exception once 60 seconds pass, so a slow stop usually
          // reaches the catch block rather than the else branch. Both paths set tentarNovamente.
          sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 60));
          if (sc.Status == ServiceControllerStatus.Stopped)
          {
            GerarLog("Serviço parado");
          }
          else
          {
            tentarNovamente = true;
            GerarLog("Serviço ainda não foi parado, vai tentar pará-lo novamente");
          }
        }
        catch (Exception ex)
        {
          tentarNovamente = true;
          GerarLog("Erro na tentativa de parar o serviço: " + Beltaro.PostoFacil.Servicos.Comum.GetExceptionDetails(ex));
        }
      } while (tentarNovamente && tentativa < 5);
      // tentarNovamente is still true only when the fifth attempt also failed.
      return !tentarNovamente;
    }

    /// <summary>
    /// Starts the named service when it is installed and not in the Running state. The out flag
    /// reports only whether it was already running, so it stays false on the marker, not-installed
    /// and just-started paths.
    /// </summary>
    private static void verificarExecucaoServico(string nomeServico, out bool servicoJaEstavaEmExecucao)
    {
      servicoJaEstavaEmExecucao = false;

      //Se existe o arquivo pararServicos.cmd, não deve tentar ligar os serviços
      if (File.Exists(Path.Combine(obterPastaBin(), "pararServicos.cmd")))
      {
        GerarLog("Não vai verificar o status do serviço " + nomeServico + " porque existe o arquivo pararServicos.cmd");
        return;
      }
      ServiceController[] scServices = ServiceController.GetServices();

      var servicoInstalado = scServices.Any(s => s.ServiceName == nomeServico);
      foreach (ServiceController servico in scServices)
        servico.Dispose();
      if (servicoInstalado == true)
      {
        using (ServiceController sc = new ServiceController(nomeServico))
        if (sc.Status != ServiceControllerStatus.Running)
        {
          GerarLog("O serviço " + nomeServico + " não estava rodando e será iniciado");
          // Start sends the request without waiting for Running, so callers see the flag false and
          // treat the service as just started.
          sc.Start();
          GerarLog("O serviço " + nomeServico + " foi iniciado");
        }
        else
        {
          GerarLog("O serviço " + nomeServico + " já está rodando");
          servicoJaEstavaEmExecucao = true;
        }
      }
      else
      {
        GerarLog("O serviço " + nomeServico + " não está instalado");
      }
    }

    /// <summary>
    /// Holds values fixed once by Iniciar and caches filled on first use by obterPastaBin and
    /// obterPastaLogs.
    /// </summary>
    private static string pastaLogs = null;
    private static string urlAPI = null;
    private static int intervaloMinutosParaVerificarExecucaoServicoAtualizador;
    private static int intervaloMinutosParaTratarNecessidadeReiniciarReplicador;
    private static int intervaloMinutosParaVerificarConfiguracaoQRCode2_NFCe;
    private static string pastaBin = null;

    /// <summary>
    /// Last run of each task. MinValue means never, which makes the first pass run all three.
    /// </summary>
    private static DateTime dataHoraUltimaVerificacaoConfiguracaoQRCode2_NFCe = DateTime.MinValue;
    private static DateTime dataHoraUltimoTratamentoNecessidadeReiniciarReplicador = DateTime.MinValue;
    private static DateTime dataHoraUltimaVerificacaoExecucaoServicoAtualizador = DateTime.MinValue;

    private static string obterPastaBin()
    {
      // The bin folder is the parent of the executable's folder and holds the stop marker,
      // NFCe.ini and the activity file. It is computed once and then reused.
      pastaBin = pastaBin ?? new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
      return pastaBin;
    }


    private static StreamWriter log = null;
    private static DateTime dataLog = DateTime.MinValue;
    /// <summary>
    /// Writes one timestamped line, such as 08:05:03.120-text, to the day's file. The writer stays
    /// open between calls and is flushed after each line, so lines already logged survive a crash.
    /// </summary>
    internal static void GerarLog(string texto)
    {
      try
      {
        DateTime agora = DateTime.Now;

        // On the first call dataLog is MinValue, so FecharLog runs with nothing open. After
        // midnight the old writer is closed, and the next line opens a file named for the new
        // date.
        if (dataLog != agora.Date)
          FecharLog();

        // Opens in append mode, so a restart on the same day continues the same file.
        log = log ?? new StreamWriter(Path.Combine(obterPastaLogs(), string.Format("AtualizadorCaixa_{0:ddMMyyyy}.log", agora.Date)), true);

        log.WriteLine(string.Format("{0:HH:mm:ss.fff}-{1}", agora, texto));
        log.Flush();
        dataLog = agora.Date;
      }
      catch (Exception ex)
      {
        // If logging fails, the text and the error go to a separate file stamped to the second.
        // Any error there is dropped, so logging never throws to the caller.
        try
        {
          string textoErro = string.Format("Erro ao tentar escrever no log. O texto a ser escrito era: {0}\r\nO erro foi: {1}", texto, Beltaro.PostoFacil.Servicos.Comum.GetExceptionDetails(ex));
          File.WriteAllText(Path.Combine(obterPastaLogs(), string.Format("AtualizadorCaixa_{0:ddMMyyyyHHmmss}.LogErro", DateTime.Now)), textoErro);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Clearing log lets the next GerarLog reopen the file, so logging still works after OnStop or
    /// a date change.
    /// </summary>
    internal static void FecharLog()
    {
      if (log != null)
      {
        try
        {
          log.Close();
          log.Dispose();
        }
        catch
        {
        }
        log = null;
      }
    }

    private static string obterPastaLogs()
    {
      // Logs go to a Logs folder two levels above the executable's folder, beside the bin folder.
      pastaLogs = pastaLogs ?? Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Parent.FullName, "Logs");
      return pastaLogs;
    }

  }
}
