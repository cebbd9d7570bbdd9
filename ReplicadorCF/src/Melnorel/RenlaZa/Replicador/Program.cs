/*
 * Entry point for the service process. It installs a process-wide handler for unhandled exceptions
 * and refuses to start while InstalacaoNova.ini sits beside the executable. It then hands one
 * Replicacao instance to ServiceBase.Run. The static replicacao field lets the handler log the
 * failure and stop that same instance.
 */
using System;
using Melnorel.RenlaZa.Replicador.Business;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Melnorel.RenlaZa.Replicador
{
  internal static class Program
  {
    private static Replicacao replicacao = null;

    /// <summary>
    /// Ponto de entrada principal para o aplicativo.
    /// </summary>
    [STAThread]
    static void Main()
    {
      // Registered first so that the exception thrown by the setup check below is also logged.
      System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler( UnhandledException );

      // The folder comes from the executable's location, not the current directory, and a trailing
      // backslash is added so the file name can be appended directly.
      String path = new FileInfo( Assembly.GetEntryAssembly().Location ).DirectoryName;

      if( !path.EndsWith( @"\" ) )
        path += @"\";
      if( File.Exists( path + "InstalacaoNova.ini" ) )
        throw new Exception( "O serviço Replicador não pode ser executado antes que sejam realizadas as configurações iniciais do sistema e a atualização do banco de dados." );

      replicacao = new Replicacao();
      System.ServiceProcess.ServiceBase[] ServicesToRun = new System.ServiceProcess.ServiceBase[] { replicacao };
      System.ServiceProcess.ServiceBase.Run( ServicesToRun );
    }

    /// <summary>
    /// Handle unhandled exceptions.
    /// </summary>
    /// <param name="sender">Delegate sender.</param>
    /// <param name="e">Exception arguments.</param>
    private static void UnhandledException( object sender, UnhandledExceptionEventArgs e )
    {
      try
      {
        string stackTrace = Util.GetExceptionDetails( (Exception)e.ExceptionObject );
        logDebug( stackTrace );
        Util.GerarLog( TiposLog.msgReplicador, "ERRO: " + stackTrace );
      }
      catch
      {
        EventLog.WriteEntry( "Replicador Posto Fácil", "Erro gravando log" );
      }
      // This is null when the failure happens before the service object exists, as with the setup
      // check, and then there is nothing to stop.
      if( replicacao != null )
      {
        try
        {
          logDebug( "Executando STOP no serviço" );
          Util.GerarLog( TiposLog.msgReplicador, "Executando STOP no serviço" );
        }
        finally
        {
          replicacao.Stop();
        }
      }
    }
    /// <summary>
    /// Grava uma mensagem de depuração no arquivo log.err.
    /// </summary>
    /// <param name="s">s</param>
    public static void logDebug( string s )
    {
      using( StreamWriter log = new StreamWriter( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "log.err" ), true ) )
      {
        log.WriteLine( String.Format( "{0:yyyy-MM-dd HH:mm:ss} - {1}", System.DateTime.Now, s ) );
        log.Flush();
        log.Close();
      }
    }
  }
}
