/*
 * Hosts the work as a Windows service: OnStart logs the version and mode, then runs
 * Operacoes.Iniciar on a separate thread, and OnStop logs and closes the daily log.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Beltaro.PostoFacil.AtualizadorCaixa
{
  public partial class Servico : ServiceBase
  {
    public Servico()
    {
      InitializeComponent();
      Operacoes.ModoTeste = Environment.UserInteractive;
      // Without the service control manager OnStart is never called, so an interactive run starts
      // the work thread here.
      if (Environment.UserInteractive)
      {
        this.OnStart(null);
      }
    }

    private Thread threadPrincipal;
    protected override void OnStart(string[] args)
    {
      string versao;
      try
      {
        versao = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
      }
      catch (Exception ex)
      {
        Operacoes.GerarLog("Erro na leitura do número da versão do próprio serviço: " + Beltaro.PostoFacil.Servicos.Comum.GetExceptionDetails(ex));
        versao = "Desconhecida";
      }
      Operacoes.GerarLog("Iniciando serviço - modo " + (Operacoes.ModoTeste ? "teste" : "produção") + " - Versão " + versao);
      threadPrincipal = new Thread(Operacoes.Iniciar);
      threadPrincipal.Start();
   }

    protected override void OnStop()
    {
      Operacoes.GerarLog("Encerrando serviço");
      Operacoes.FecharLog();
    }
  }
}
