using System;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Apelido do banco de dados atendido pela thread do Queue Publisher; cada thread tem o seu.
        /// </summary>
        [ThreadStatic]
        private static string apelidoBDMonitoradoQueuePublisher;

        /// <summary>
        /// Guarda o apelido do banco de dados que a thread atual monitora; as linhas de log dessa
        /// thread passam a começar por ele, entre colchetes.
        /// </summary>
        public static void AtribuirApelidoBDMonitoradoQueuePublisher(string apelido)
        {
            apelidoBDMonitoradoQueuePublisher = apelido;
        }

        private static string PrefixoLogThread => IsNullOrTrimEmpty(apelidoBDMonitoradoQueuePublisher) ? string.Empty : "[" + apelidoBDMonitoradoQueuePublisher + "] ";

        /// <summary>
        /// Data e hora local no formato ISO 8601 com o fuso, por exemplo 2024-03-05T14:07:09-03:00.
        /// </summary>
        public static string FormatarDataHoraEmISO8601(DateTime dataHora)
        {
            return dataHora.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Verifica se o serviço está rodando e, caso não esteja, tenta iniciá-lo.
        /// </summary>
        /// <returns>True se o serviço está em execução, False caso contrário (também quando não está instalado).</returns>
        public static bool IniciarServico(string nomeServico, bool verificarSeServicoEstaInstalado, out string mensagemFalha)
        {
            mensagemFalha = string.Empty;
            try
            {
                // Service names compare ignoring case, as Windows compares them.
                if (verificarSeServicoEstaInstalado && !ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, nomeServico, StringComparison.OrdinalIgnoreCase)))
                {
                    mensagemFalha = "O serviço " + nomeServico + " não está instalado nesta máquina";
                    GerarLog(TiposLog.Geral, mensagemFalha);
                    return false;
                }

                using (ServiceController sc = new ServiceController(nomeServico))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                        return true;

                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    GerarLog(TiposLog.Geral, "O serviço " + nomeServico + " não estava rodando e foi iniciado agora");
                    return true;
                }
            }
            catch (Exception ex)
            {
                mensagemFalha = GetExceptionDetails(ex, true);
                return false;
            }
        }
    }
}
