/*
 * Stops a fixed list of Windows services and ends a fixed list of processes by name, replacing
 * whatever arguments were passed with both lists. Main sends each name to the service or process
 * handler depending on which list holds it. A service is handled by first killing any process with
 * the same name, then stopping it through the service controller, and this repeats with short
 * sleeps until the service reports stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace KillServicesAndProcess
{
	public class Program
	{
		private static List<string> servicesName = new()
		{
			"PFAtualizadorServico",
			"PFAtualizadorCaixa",
			"ReplicadorCF",
			"PDVQueuePublisher",
			"PDVQueueConsumer",
			"PFPOSWiFi"
		};

		private static List<string> processesName = new()
		{
			"CFWin",
			"MonitorReplicadorCF",
			"ConfigCFWin",
			"PDADesktop",
			"PFGerenciadorFilas"
		};
		public static void Main(string[] args)
		{
			// Service names come before process names, so every service is handled before any
			// desktop process is ended.
			args = [.. servicesName, .. processesName];
			if (args == null || args.Length.Equals(0) || args[0].Equals("help"))
			{
				//Exemplo de chamada via cmd: nomePrograma servico1 servico2 servico3 processo1 processo2 etc...
				//Não tem problema ser somente serviço ou somente processo e não importa a ordem
				Console.WriteLine("Exemplo de chamada via cmd: nomePrograma servico1 servico2 servico3 processo1 processo2 etc...\nNão tem problema ser somente serviço ou somente processo e não importa a ordem");
				Console.WriteLine("Nome dos serviços: " + string.Join(", ", servicesName.ToArray()));
				Console.WriteLine("Nome dos processos: " + string.Join(", ", processesName.ToArray()));
				return;
			}

			foreach (string item in args)
			{
				// A name found in both lists would be treated as a service, because the service
				// list is checked first.
				if (servicesName.Contains(item))
				{
					KillServices(item);
				}
				else if (processesName.Contains(item))
				{
					KillProcess(item);
				}
				else
				{
					Console.WriteLine($"Argumento '{item}' não é um serviço ou processo válido!\nArgumento 'help' para mais detalhes!");
					return;
				}
			}
			Console.WriteLine("Comandos executados!");
		}
		/// <summary>
		/// Runs up to count rounds, each killing same-named processes and then trying a stop, with
		/// delay ms between rounds: by default ten tries and about 1.5 s of pauses; the result is
		/// not returned.
		/// </summary>
		private static void KillServices(string serviceName, int count = 10, int delay = 150)
		{
			for (int i = 0; i < count; i++)
			{
				KillProcess(serviceName);
				if (StopService(serviceName))
				{
					return;
				}
				Thread.Sleep(delay);
			}
		}

		private static bool KillProcess(string processName, int count = 10, int timeoutMilliseconds = 60000, int delay = 150)
		{
			try
			{
				for (int i = 0; i < count; i++)
				{
					var process = Process.GetProcessesByName(processName);
					try
					{
						foreach (var item in process)
						{
							if (!item.HasExited)
							{
								item.Kill();
								item.WaitForExit(timeoutMilliseconds);
								// Refresh updates HasExited, which the check below reads.
								item.Refresh();
							}
						}
						// All is true on an empty array, so a name with no running process counts as
						// done; any exception ends all retries with false.
						if (process.All(x => x.HasExited))
							return true;
					}
					finally
					{
						foreach (var p in process)
						{
							p.Dispose();
						}
					}

					Thread.Sleep(delay);
				}
				return false;
			}
			catch
			{
				return false;
			}
		}
		public static bool StopService(string serviceName, int timeoutMilliseconds = 60000)
		{
			try
			{
				using var service = new ServiceController(serviceName);
				try
				{
					// Reading ServiceName fails when no such service is installed, and that counts
					// as stopped, so the caller stops retrying.
					serviceName = service?.ServiceName;
				}
				catch
				{
					return true;
				}

				var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
				service.Refresh();
				if (service.Status == ServiceControllerStatus.Running)
				{
					service.Stop();
					// A timeout here throws, and the outer catch turns it into false so the caller
					// tries again.
					service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
				}
				service.Refresh();
				return service.Status.Equals(ServiceControllerStatus.Stopped);

			}
			catch
			{
				return false;
			}
		}
	}
}
