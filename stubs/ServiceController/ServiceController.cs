/*
 * Stand-in for the Windows service manager. Under Mono, System.ServiceProcess.ServiceController
 * throws NotImplementedException; this class takes its place, with only the members the project
 * calls. It is in the global namespace so that the project's code, which imports
 * System.ServiceProcess, binds to it unchanged (global types are found before imported ones).
 * The services it knows are the project's own ServiceBase programs, listed in servicos.cfg as
 * lines Nome=/caminho/Programa.exe, in the folder named by the RENLAZA_SERVICOS environment
 * variable (default /var/lib/renlaza/servicos); names compare ignoring case, as Windows compares
 * them. Start runs the program with mono-service, whose lock file Nome.lock in that folder holds
 * the pid; while that pid lives, Status is StartPending until mono-service has run the service's
 * OnStart (it then takes the stop signal, SIGTERM) and Running afterwards (an OnStart that fails
 * ends mono-service, and the service is Stopped); Stop
 * sends SIGTERM (mono-service calls OnStop) and ends the process if it lingers afterwards; while
 * that stop is under way (file Nome.parando) Status is StopPending, as the service sees it in OnStop.
 * Run as a program it is the command line of that manager, like Windows' sc:
 *   mono ServiceController.exe start|stop|status [Nome]
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

public class ServiceController : IDisposable
{
  private readonly string nome;

  public ServiceController(string name)
  {
    nome = name;
  }

  public static int Main(string[] args)
  {
    string comando = args.Length > 0 ? args[0] : "status";
    if (comando != "status" && comando != "start" && comando != "stop")
    {
      Console.WriteLine("Uso: ServiceController.exe start|stop|status [Nome]");
      return 1;
    }
    foreach (var sc in args.Length > 1 ? new[] { new ServiceController(args[1]) } : GetServices())
    {
      if (comando == "start" && sc.Status != ServiceControllerStatus.Running) sc.Start();
      else if (comando == "stop" && sc.Status == ServiceControllerStatus.Running) sc.Stop();
      Console.WriteLine($"{sc.nome}: {sc.Status}");
    }
    return 0;
  }

  private static string PastaServicos => Environment.GetEnvironmentVariable("RENLAZA_SERVICOS") ?? "/var/lib/renlaza/servicos";

  /// <summary>
  /// The name as installed; fails for a service that is not installed, as the real one does.
  /// </summary>
  public string ServiceName => ServicosInstalados().ContainsKey(nome) ? NomeInstalado : throw new InvalidOperationException($"O serviço {nome} não está instalado");

  public ServiceControllerStatus Status
  {
    get
    {
      int pid = ObterPid();
      if (pid == 0) return ServiceControllerStatus.Stopped;
      if (File.Exists(ArquivoParando)) return ServiceControllerStatus.StopPending;
      return TrataSinalParada(pid) ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
    }
  }

  public static ServiceController[] GetServices()
  {
    return ServicosInstalados().Keys.Select(n => new ServiceController(n)).ToArray();
  }

  public void Refresh()
  {
  }

  /// <summary>
  /// Runs the program with mono-service in its own folder (its base directory, as under Windows) and
  /// returns once mono-service has made its lock file and the service's OnStart has ended (within
  /// 30 s each).
  /// </summary>
  public void Start()
  {
    string programa = ServicosInstalados().TryGetValue(nome, out string p) ? p : throw new InvalidOperationException($"O serviço {nome} não está instalado");
    if (Status == ServiceControllerStatus.Running) throw new InvalidOperationException($"O serviço {nome} já está rodando");
    File.Delete(ArquivoLock);
    File.Delete(ArquivoParando);
    var psi = new ProcessStartInfo("mono-service", $"-l:{ArquivoLock} -d:{Path.GetDirectoryName(programa)} {programa}") { UseShellExecute = false };
    using (var processo = Process.Start(psi)) processo.WaitForExit();
    for (int i = 0; i < 300 && !File.Exists(ArquivoLock); i++) Thread.Sleep(100);
    for (int i = 0; i < 300 && Status == ServiceControllerStatus.StartPending; i++) Thread.Sleep(100);
  }

  /// <summary>
  /// Sends SIGTERM and waits for the process to end; a process still alive 2 s after mono-service
  /// dropped its lock (OnStop done, only the program's own threads left) or after 60 s gets SIGKILL.
  /// </summary>
  public void Stop()
  {
    int pid = ObterPid();
    if (pid == 0) throw new InvalidOperationException($"O serviço {nome} não está rodando");
    File.WriteAllText(ArquivoParando, pid.ToString());
    kill(pid, 15);
    int esperaAposLock = 20;
    for (int i = 0; i < 600 && ProcessoVivo(pid) && esperaAposLock > 0; i++)
    {
      if (!File.Exists(ArquivoLock)) esperaAposLock--;
      Thread.Sleep(100);
    }
    if (ProcessoVivo(pid)) kill(pid, 9);
    for (int i = 0; i < 50 && ProcessoVivo(pid); i++) Thread.Sleep(100);
    File.Delete(ArquivoLock);
    File.Delete(ArquivoParando);
  }

  public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
  {
    DateTime limite = DateTime.Now + timeout;
    while (Status != desiredStatus)
    {
      if (DateTime.Now > limite) throw new System.ServiceProcess.TimeoutException($"O serviço {nome} não chegou ao estado {desiredStatus}");
      Thread.Sleep(100);
    }
  }

  public void Dispose()
  {
  }

  private string NomeInstalado => ServicosInstalados().Keys.FirstOrDefault(n => string.Equals(n, nome, StringComparison.OrdinalIgnoreCase)) ?? nome;

  private string ArquivoLock => Path.Combine(PastaServicos, NomeInstalado + ".lock");

  private string ArquivoParando => Path.Combine(PastaServicos, NomeInstalado + ".parando");

  private static Dictionary<string, string> ServicosInstalados()
  {
    string arquivo = Path.Combine(PastaServicos, "servicos.cfg");
    if (!File.Exists(arquivo)) return new Dictionary<string, string>();
    return File.ReadAllLines(arquivo).Select(l => l.Split(new[] { '=' }, 2)).Where(l => l.Length == 2)
      .ToDictionary(l => l[0].Trim(), l => Path.GetFullPath(l[1].Trim()), StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>
  /// The pid in the lock file when that process is alive, else 0.
  /// </summary>
  private int ObterPid()
  {
    try
    {
      return int.TryParse(File.ReadAllText(ArquivoLock).Trim(), out int pid) && ProcessoVivo(pid) ? pid : 0;
    }
    catch (IOException)
    {
      return 0;
    }
  }

  /// <summary>
  /// A zombie (ended, not yet reaped) counts as ended.
  /// </summary>
  private static bool ProcessoVivo(int pid)
  {
    try
    {
      string stat = File.ReadAllText($"/proc/{pid}/stat");
      return stat.Substring(stat.LastIndexOf(')') + 2, 1) != "Z";
    }
    catch (IOException)
    {
      return false;
    }
  }

  /// <summary>
  /// Whether the process catches SIGTERM (SigCgt of /proc/pid/status): mono-service sets its
  /// handler for it right after the service's OnStart returns.
  /// </summary>
  private static bool TrataSinalParada(int pid)
  {
    try
    {
      string linha = File.ReadAllLines($"/proc/{pid}/status").FirstOrDefault(l => l.StartsWith("SigCgt:"));
      return linha != null && (Convert.ToUInt64(linha.Substring(7).Trim(), 16) & (1UL << 14)) != 0;
    }
    catch (IOException)
    {
      return false;
    }
  }

  [DllImport("libc", SetLastError = true)]
  private static extern int kill(int pid, int sig);
}
