/*
 * TEF: pré-vendas TEF (cartão no POS) cuja impressão ficou pendente ou incompleta, tratadas pelo PDV
 * (parte 014) na inicialização e no ciclo de tarefas da tela principal.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        /// <summary>
        /// Pré-vendas TEF que os terminais POS (PayGo e Sitef WiFi, MonitorTerminal) deixaram para a
        /// impressão neste PDV (NumeroPDVImpressao) e aguardam: cada uma é efetivada
        /// (ImprimirPreVendaTEF) na thread da tela, quando a tela principal está livre para iniciar uma
        /// operação.
        /// </summary>
        public static void VerificarPreVendasTEFImpressaoPendente(Dispatcher dispatcherThreadPrincipal, CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao)
        {
            List<PreVendaTEF> pendentes = Sistema.Sessao.QueryOver<PreVendaTEF>()
                .Where(p => p.NumeroPDVImpressao == Sistema.NumeroTerminal && !p.Finalizado && p.SituacaoNumerica == (short)StatusPreVendaTEF.ImpressaoComprovanteTEFPendenteImpressoraCaixa)
                .OrderBy(p => p.Id).Asc
                .List().ToList();

            foreach (PreVendaTEF preVendaTEF in pendentes)
            {
                bool telaLivre = (bool)dispatcherThreadPrincipal.Invoke(DispatcherPriority.Normal, new Func<bool>(() => metodoVerificarEstadoInicioOperacao()));
                if (!telaLivre)
                    return;

                int id = preVendaTEF.Id;
                dispatcherThreadPrincipal.Invoke(DispatcherPriority.Normal, new Action(() => ImprimirPreVendaTEF(id, CacheDados.ComunicacaoUsuario)));
            }
        }

        /// <summary>
        /// Na inicialização: pré-vendas TEF deixadas para este PDV que estavam com a emissão do comprovante
        /// fiscal em andamento quando o PDV parou ficam marcadas para checagem manual da impressão.
        /// </summary>
        public static void TratarPreVendasTEFImpressaoIncompleta()
        {
            List<PreVendaTEF> incompletas = Sistema.Sessao.QueryOver<PreVendaTEF>()
                .Where(p => p.NumeroPDVImpressao == Sistema.NumeroTerminal && !p.Finalizado && p.SituacaoNumerica == (short)StatusPreVendaTEF.ProcessandoEmissaoComprovanteFiscal)
                .List().ToList();

            foreach (PreVendaTEF preVendaTEF in incompletas)
            {
                Util.GerarLog(TiposLog.TEF, "Pré-venda TEF " + preVendaTEF.Id + " com impressão incompleta: marcada para checagem manual.");
                preVendaTEF.Situacao = StatusPreVendaTEF.ImpressaoNecessitaDeChecagemManual;
                DAO.Salvar(preVendaTEF);
            }
        }
    }
}
