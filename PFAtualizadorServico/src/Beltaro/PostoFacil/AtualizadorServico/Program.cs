/*
 * Entry point that hands one Servico instance to ServiceBase.Run to be run as a service.
 */
using System.ServiceProcess;

namespace Beltaro.PostoFacil.AtualizadorServico {
    static class Program {
        /// <summary>
        /// Main entry point for the process
        /// </summary>
        static void Main() {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] {
				new Servico()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
