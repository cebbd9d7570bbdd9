/*
 * Host of the POS Wi-Fi / SmartPOS business (part 005) as the Windows service PFPOSWiFi (program
 * PFPOSWiFi.exe, the name that CFWin starts, KillServicesAndProcess stops and the basic
 * configuration screen looks for). OnStart runs Operacao.Iniciar, which reads the settings of each
 * terminal kind from ..\Config\cfwin.ini and starts the enabled ones on their own threads; OnStop
 * runs Operacao.Encerrar, which ends them.
 */
using System.ServiceProcess;
using Melnorel.RenlaZa.POSWiFi.Business;

namespace Melnorel.RenlaZa.POSWiFi
{
    public class ServicoPFPOSWiFi : ServiceBase
    {
        public ServicoPFPOSWiFi()
        {
            ServiceName = "PFPOSWiFi";
        }

        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new ServicoPFPOSWiFi() });
        }

        protected override void OnStart(string[] args)
        {
            Util.GerarLog(TiposLog.Arquivo, "PFPOSWiFi - Serviço iniciado");
            Operacao.Iniciar();
        }

        protected override void OnStop()
        {
            Operacao.Encerrar();
            Util.GerarLog(TiposLog.Arquivo, "PFPOSWiFi - Serviço parado");
        }
    }
}
