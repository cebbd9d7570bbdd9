/*
 * Hosts the replication work as a Windows service. On start it logs the machine name and runs
 * Business.Replicador.IniciarProcessamentoServicoReplicador on a dedicated thread. On stop it
 * logs, aborts that thread and asks the Service Control Manager to stop ReplicadorCF. The thread
 * field is the only state shared by the two steps, so OnStop relies on OnStart having run first.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Melnorel.RenlaZa.Replicador.Business;

namespace Melnorel.RenlaZa.Replicador
{
  public class Replicacao : System.ServiceProcess.ServiceBase
  {
    private Thread threadReplicador;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    public Replicacao()
    {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();

      // Outside the Service Control Manager, as when launched from a console, the start and stop
      // steps run once inside the constructor, so the worker thread is started and then aborted
      // straight away.
      if( Environment.UserInteractive )
      {
        OnStart( null );
        OnStop();
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( disposing && components != null )
      {
        components.Dispose();
      }
      base.Dispose( disposing );
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      // 
      // Replicacao
      // 
      this.ServiceName = "ReplicadorCF";
    }
    #endregion

    /// <summary>
    /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
    /// </summary>
    /// <param name="args">Data passed by the start command.</param>
    protected override void OnStart( string[] args )
    {
      // Logging failures are swallowed so that a log problem cannot keep the worker thread from
      // starting.
      try
      {
        Util.GerarLog( TiposLog.msgReplicador, "O serviço Replicador está sendo iniciado - nome da máquina: " + ( Environment.MachineName ?? "Desconhecido" ) );
      }
      catch
      {
      }

      threadReplicador = new Thread( Business.Replicador.IniciarProcessamentoServicoReplicador );
      threadReplicador.Start();
    }

    /// <summary>
    /// When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.
    /// </summary>
    protected override void OnStop()
    {
      try
      {
        Util.GerarLog( TiposLog.msgReplicador, "O serviço Replicador está sendo encerrado - nome da máquina: " + ( Environment.MachineName ?? "Desconhecido" ) );
        threadReplicador.Abort();

        StopService();
      }
      catch( Exception ex )
      {
        Util.GerarLog( TiposLog.msgReplicador, "Erro ao encerrar o replicador: " + ex.Message );
      }
    }

    /// <summary>
    /// StopService
    /// </summary>
    /// <param name="timeoutMilliseconds">timeoutMilliseconds</param>
    public static void StopService( int timeoutMilliseconds = 10000 )
    {
      // The service is looked up by name on every call. The timeout only bounds WaitForStatus:
      // with the default 10000 ms it waits at most ten seconds and then throws
      // System.ServiceProcess.TimeoutException.
      ServiceController serviceController = new ServiceController( "ReplicadorCF" );
      try
      {
        TimeSpan timeout = TimeSpan.FromMilliseconds( timeoutMilliseconds );

        // Refresh drops the cached status so the check sees the current state. Any state other
        // than Running, StopPending included, is logged as already stopped.
        serviceController.Refresh();
        if( serviceController.Status == ServiceControllerStatus.Running )
        {
          serviceController.Stop();
          serviceController.WaitForStatus( ServiceControllerStatus.Stopped, timeout );
          Util.GerarLog( TiposLog.msgReplicador, "O serviço replicador foi encerrado" );
        }
        else
        {
          Util.GerarLog( TiposLog.msgReplicador, "O serviço replicador já está parado" );
        }
      }
      catch
      {
        throw;
      }
      finally
      {
        serviceController.Dispose();
      }
    }
  }
}
