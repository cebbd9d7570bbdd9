/*
 * Gives each payment terminal a stable number: the identifier is normalized, looked up in
 * TerminalPOSTEF and inserted when new, and its Id is returned.
 */
using Melnorel.RenlaZa.Data;
using NHibernate;
using System;
using System.Linq;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    public class TerminalPOSTEFService
    {
        public int ObterNumeroTerminalPOS(string identificacaoTerminal)
        {
            if (!Sistema.ValidaConexaoBancoDados())
                return 0;

            // Null or blank identifiers become an empty string, so they all share one row. Because
            // of trimming and uppercasing, " abc " and "ABC" map to the same terminal.
            identificacaoTerminal = Util.IsNullOrTrimEmpty(identificacaoTerminal) ? string.Empty : identificacaoTerminal.Trim().ToUpper();

            try
            {
                TerminalPOSTEF terminal = Sistema.Sessao.QueryOver<TerminalPOSTEF>().Where(x => x.Terminal == identificacaoTerminal).Take(1).SingleOrDefault();

                if (terminal == null)
                {
                    terminal = new TerminalPOSTEF { Terminal = identificacaoTerminal };
                    DAO.Salvar(terminal);
                }
                return terminal.Id;
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos(ex.Message);
                // 0 means no number; it is also returned when the database connection check fails.
                return 0;
            }
        }  
    }
}
