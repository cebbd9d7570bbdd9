using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public static partial class Sistema
    {
        /// <summary>
        /// Atualiza UtilizaAutomacaoBombas a partir do perfil UtilizaAutomacaoBombas lido da conexão informada.
        /// </summary>
        public static void VerificarAtivacaoAutomacaoBombas(int idConexaoBancoDados)
        {
            UtilizaAutomacaoBombas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizaAutomacaoBombas, idConexaoBancoDados) == "s";
        }
    }
}
