using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Pasta dos arquivos do banco de dados: ..\Data a partir da pasta dos executáveis
        /// (C:\CFWin\Bin -> C:\CFWin\Data), ao lado de ..\Config e ..\Logs.
        /// </summary>
        public static string PastaBancoDados => Path.GetFullPath(Path.Combine(PastaExecutavel, "..", "Data"));

        /// <summary>
        /// Indica se existe nesta máquina um serviço com o nome informado.
        /// </summary>
        public static bool VerificarSeServicoEstaInstalado(string nomeServico)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == nomeServico);
        }
    }
}
