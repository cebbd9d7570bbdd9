/*
 * Sistema members the POS WiFi / SmartPOS services (part 005) call at start-up and when closing sales.
 */
using System;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public static partial class Sistema
    {
        /// <summary>
        /// Liga UtilizaAutomacaoBombas pelo perfil UtilizaAutomacaoBombas ("s").
        /// </summary>
        public static void VerificarAtivacaoAutomacaoBombas()
        {
            UtilizaAutomacaoBombas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizaAutomacaoBombas) == "s";
        }

        /// <summary>
        /// Liga EnvioEmailConfigurado pela verificação da configuração de e-mail do SmartPOS.
        /// </summary>
        public static void EnvioEmailConfiguradoSmartPos()
        {
            EnvioEmailConfigurado = EnvioEmail.VerificaConfigEmailSmartPos();
        }

        /// <summary>
        /// Verifica se o banco de dados da retaguarda responde (flagErroConexao quando não) e se a
        /// versão do sistema é a 5.0.0 ou superior, a primeira que trabalha com NFC-e e SAT.
        /// </summary>
        public static bool VerificarPFWinPreparadoNFCe_e_SAT(out bool flagErroConexao)
        {
            flagErroConexao = false;
            try
            {
                Sessao.QueryOver<Data.Empresa>().Take(1).List();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "Erro ao acessar o banco de dados da retaguarda: " + Util.GetExceptionDetails(ex));
                flagErroConexao = true;
                return false;
            }

            return Fiscal.ObterVersaoSistema() >= new Version(5, 0, 0);
        }
    }
}
