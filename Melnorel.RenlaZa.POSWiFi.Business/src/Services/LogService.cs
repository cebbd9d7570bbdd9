/*
 * Writes a log line for one terminal through the shared POS from ControladorSmartPOS, preparing
 * that terminal's log objects before every write.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    public class LogService
    {
        private POS pos = ControladorSmartPOS.POS;

        public void GerarLog(string log, int numeroterminal)
        {
            pos.InicializarObjetosLogPorTerminal(numeroterminal);
            pos.GerarLog(log, numeroterminal);
        }
    }
}
