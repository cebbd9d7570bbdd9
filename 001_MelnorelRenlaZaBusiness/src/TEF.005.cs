/*
 * TEF members the POS WiFi terminal monitor (part 005) calls for the card pre-sales (PreVendaTEF)
 * of a terminal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        /// <summary>
        /// Pré-vendas TEF do terminal ainda não finalizadas, da mais antiga para a mais nova.
        /// </summary>
        public static List<PreVendaTEF> RecuperarPreVendasTEFPendentesTerminal(TiposTEF tipoTEF, int numeroTerminal)
        {
            return Sistema.Sessao.QueryOver<PreVendaTEF>()
                .Where(p => p.NumeroTerminal == numeroTerminal && !p.Finalizado)
                .OrderBy(p => p.Id).Asc
                .List().ToList();
        }

        /// <summary>
        /// Efetivação da pré-venda TEF como venda no PDV: o código dessa efetivação não está no
        /// repositório, então a pré-venda fica como erro de impressão da venda (e seus
        /// abastecimentos são liberados por quem chama).
        /// </summary>
        public static void ImprimirPreVendaTEF(int idPreVendaTEF, IComunicacaoUsuario comunicacaoUsuario)
        {
            PreVendaTEF preVendaTEF = DAO.RecuperarUnico<PreVendaTEF>(idPreVendaTEF);
            if (preVendaTEF == null)
                return;

            Util.GerarLog(TiposLog.TEF, "Pré-venda TEF " + idPreVendaTEF + " não efetivada: efetivação no PDV não disponível.");
            preVendaTEF.Situacao = StatusPreVendaTEF.ErroImpressaoVenda;
            DAO.Salvar(preVendaTEF);
        }
    }
}
