/*
 * Entry point that runs Servico under the service control manager. On any unhandled exception it
 * writes the details to log.err and stops the service.
 */
using System;
using System.ServiceProcess;

namespace Beltaro.PostoFacil.AtualizadorCaixa
{
  static class Program
  {
    /// <summary>
    /// Ponto de entrada principal para o aplicativo.
    /// </summary>
    static void Main()
    {
      // Registered before Servico is created, so this catches failures in its constructor and also
      // the exception Iniciar throws after a stop marker.
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
      servico = new Servico();
      ServiceBase[] ServicesToRun;
      ServicesToRun = new ServiceBase[]
      {
                servico
      };
      ServiceBase.Run(ServicesToRun);
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      try
      {
        string erroComposico = Beltaro.PostoFacil.Servicos.Comum.GetExceptionDetails((Exception)e.ExceptionObject);
        logDebug(erroComposico);
      }
      catch
      {
        System.Diagnostics.EventLog.WriteEntry("AtualizadorCaixa - Posto Fácil", "Erro gravando log");
      }
      if (servico != null)
      {
        try
        {
          logDebug("Executando STOP no serviço");
        }
        finally
        {
          servico.Stop();
        }
      }
    }

    public static void logDebug(string s)
    {
      // log.err goes in the program's folder, not in the Logs folder GerarLog uses.
      using (System.IO.StreamWriter sr = new System.IO.StreamWriter(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.err"), true))
      {
        sr.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} - {1}", DateTime.Now, s));
        sr.Flush();
        sr.Close();
      }
    }

    private static Servico servico = null;

  }
}
