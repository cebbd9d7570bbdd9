/*
 * Static NHibernate Criteria queries and state changes for Data.FichaPreConta records, all run on
 * the shared Sistema.Sessao. RecuperarFicha resolves a typed code to a ficha by id, by barcode, or
 * by id first and then barcode. RecuperarValidarFicha builds on it: it rejects inactive, reserved
 * or locked fichas with a user message, then locks the ficha. It does this by saving an
 * EditandoPDV (PDA) or Finalizando (PDV) situation together with this terminal's number.
 * RecuperarFichasPresasAEsteTerminal finds fichas left in that locked state, and
 * LiberarFichasPresasAEsteTerminal clears them in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;

using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class FichaPreConta
    {
        #region METODOS FICHAPRECONTA

        public static List<Data.FichaPreConta> RecuperarTodasFichas()
        {
            return RecuperarTodasFichas(true);
        }
        /// <summary>
        /// Results are sorted by ascending Id; passing false adds the Ativa = true filter, while
        /// the parameterless overload passes true and so includes inactive fichas.
        /// </summary>
        public static List<Data.FichaPreConta> RecuperarTodasFichas(bool recuperarInclusiveFichasInativas)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>().AddOrder(new Order("Id", true));
            if (!recuperarInclusiveFichasInativas)
            {
                crit.Add(Restrictions.Eq("Ativa", true));
            }

            return crit.List<Data.FichaPreConta>().ToList();
        }

        public static List<Data.FichaPreConta> RecuperarFichasPorNumero(int numero)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>();
            return crit.List<Data.FichaPreConta>().ToList();
        }

        /// <summary>
        /// The left outer join on PreConta keeps fichas that have no pre-conta; the single result
        /// comes through the DAO helper with depth argument 6, the same value the barcode lookup
        /// uses.
        /// </summary>
        public static Data.FichaPreConta RecuperarFichaPorId(int id)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>()
                .CreateAlias("PreConta", "pc", JoinType.LeftOuterJoin)
                .Add(Restrictions.IdEq(id));
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.FichaPreConta>(Sistema.Sessao, crit, 6);
        }

        /// <summary>
        /// Builds an OR of plate, client id and conveniado id, adding each term only when that
        /// input is usable, then ANDs it with the Aberta situation; placaVeiculo must not be null
        /// because Replace is called on it.
        /// </summary>
        public static List<Data.FichaPreConta> RecuperarFichasDeClienteConveniadoPlaca(Data.Cliente cliente, Data.Conveniado conveniado, string placaVeiculo)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>().CreateAlias("PreConta", "PreConta", JoinType.LeftOuterJoin);
            Disjunction disjunction = new Disjunction();
            // Dashes are stripped only for this emptiness test; the restriction compares the plate
            // as given, so "ABC-1234" matches only stored values written with the dash.
            if (!Util.IsNullOrTrimEmpty(placaVeiculo.Replace("-", "")))
            {
                disjunction.Add(Restrictions.Eq("PreConta.PlacaVeiculo", placaVeiculo));
            }

            if (cliente != null && cliente.Id > 0)
            {
                disjunction.Add(Restrictions.Eq("PreConta.Cliente.Id", cliente.Id));
            }
            if (conveniado != null && conveniado.Id > 0)
            {
                disjunction.Add(Restrictions.Eq("PreConta.Conveniado.Id", conveniado.Id));
            }

            crit.Add(disjunction);
            crit.Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesFichaPreConta.Aberta));
            return crit.List<Data.FichaPreConta>().ToList();
        }

        public static Data.FichaPreConta RecuperarFichaPorCodigoBarras(string codigo)
        {
            // Every barcode variant below is OR-ed into one disjunction. For example, with
            // TamanhoCodigoBarrasFichas = 6 and input "a0012345a", it tests "a0012345a", then
            // "0012345", then "001234", then "012345".
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>().CreateAlias("this.PreConta", "PreConta", JoinType.LeftOuterJoin);

            Disjunction disjunction = new Disjunction();
            disjunction.Add(Restrictions.Eq("CodigoBarras", codigo));

            // The case-insensitive a…a wrapper is removed only when something lies between the two
            // letters. Because codigo is reassigned here, every later variant is derived from the
            // unwrapped value, for example "A123A" becomes "123".
            if (codigo.Length > 2 && codigo.ToLower().StartsWith("a") && codigo.ToLower().EndsWith("a"))
            {
                codigo = codigo.Substring(1, codigo.Length - 2);
                disjunction.Add(Restrictions.Eq("CodigoBarras", codigo));
            }

            // Runs only when a positive barcode size is configured and the code is longer than
            // that size; the first variant drops the last character.
            if (codigo.Length > 1 && Sistema.TamanhoCodigoBarrasFichas > 0 && codigo.Length > Sistema.TamanhoCodigoBarrasFichas)
            {
                string codigoSemPontoVerificador = codigo.Substring(0, codigo.Length - 1);
                disjunction.Add(Restrictions.Eq("CodigoBarras", codigoSemPontoVerificador));

                int diferenca;

                // Left padding is removed only when exactly the excess characters are all '0'. For
                // example, with size 6, "0001234" has an excess of 1 and starts with '0', giving
                // "001234".
                if (codigoSemPontoVerificador.Length > Sistema.TamanhoCodigoBarrasFichas)
                {
                    diferenca = codigoSemPontoVerificador.Length - Sistema.TamanhoCodigoBarrasFichas;
                    if (codigoSemPontoVerificador.StartsWith(new String('0', diferenca)))
                    {
                        string codigoSemPontoVerificadorRemoendoZerosAEsq = codigoSemPontoVerificador.Substring(diferenca);
                        disjunction.Add(Restrictions.Eq("CodigoBarras", codigoSemPontoVerificadorRemoendoZerosAEsq));
                    }
                }

                // The outer condition guarantees diferenca is at least 1 here, so the padding test
                // on the full code never uses an empty zero string.
                diferenca = codigo.Length - Sistema.TamanhoCodigoBarrasFichas;
                if (codigo.StartsWith(new String('0', diferenca)))
                {
                    string codigoRemoendoZerosAEsq = codigo.Substring(diferenca);
                    disjunction.Add(Restrictions.Eq("CodigoBarras", codigoRemoendoZerosAEsq));
                }
            }            

            crit.Add(disjunction);
            // Several variants may match different rows, and with no ordering the database decides
            // which single ficha is returned.
            crit.SetMaxResults(1);
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.FichaPreConta>(Sistema.Sessao, crit, 6);
        }
        /// <summary>
        /// Returns null, not an empty list, when nothing matches, so callers must test for null;
        /// RecuperarFichasPorIds below follows the same rule.
        /// </summary>
        public static List<Data.FichaPreConta> RecuperarFichasPorCodigosBarras(List<string> codigosBarras)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>();
            crit.Add(Restrictions.In("CodigoBarras", codigosBarras));
            IList<Data.FichaPreConta> fichas = crit.List<Data.FichaPreConta>();
            if (fichas == null || fichas.Count == 0)
            {
                return null;
            }

            return fichas.ToList();
        }

        public static List<Data.FichaPreConta> RecuperarFichasPorIds(List<int> ids)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>();
            crit.Add(Restrictions.In("Id", ids));
            IList<Data.FichaPreConta> fichas = crit.List<Data.FichaPreConta>();
            if (fichas == null || fichas.Count == 0)
            {
                return null;
            }

            return fichas.ToList();
        }

        /// <summary>
        /// Any exception from DAO.Excluir is caught, logged with its details and turned into false,
        /// so callers see only the boolean.
        /// </summary>
        public static bool Excluir(Data.FichaPreConta ficha)
        {
            try
            {
                DAO.Excluir(ficha);
                return true;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO - Não foi possível excluir a ficha: " + Util.GetExceptionDetails(ex));
                return false;
            }
        }

        /// <summary>
        /// Busca ficha pelo código (id ou codigo de barras)
        /// </summary>
        /// <param name="codigo"></param>
        /// <returns></returns>
        public static Data.FichaPreConta RecuperarFicha(string codigo)
        {
            // codigo must not be null. On the PDA every code first tries the id path; elsewhere
            // only a "/" prefix does, for example "/42" looks up id 42.
            codigo = codigo.Trim();
            Data.FichaPreConta ficha = null;
            if (Data.CacheDados.ExecutandoAplicativoPDA || (codigo.StartsWith("/") && codigo.Length > 1))
            {
                if (codigo.StartsWith("/") && codigo.Length > 1)
                {
                    // The "/" is removed before both lookups, so if id 42 is not found the barcode
                    // fallback searches for "42", not "/42".
                    codigo = codigo.Substring(1);
                }

                int id = Util.ToInt32(codigo);
                // Codes that do not yield a positive id skip the id query and go straight to the
                // barcode lookup.
                if (id > 0)
                {
                    ficha = RecuperarFichaPorId(id);
                }
            }

            if (ficha == null)
            {
                ficha = RecuperarFichaPorCodigoBarras(codigo);
            }
            return ficha;
        }

        /// <summary>
        /// Busca a ficha pelo código (id ou codigo de barras) e retorna o objeto
        /// </summary>
        /// <param name="codigo"></param>
        /// <param name="mostrarMsgFichaNaoEncontrada"></param>
        /// <returns></returns>
        public static Data.FichaPreConta RecuperarValidarFicha(string codigo, bool mostrarMsgFichaNaoEncontrada,
            out SituacoesFichaPreConta situacaoEncontrada)
        {
            // Every rejection returns null and leaves situacaoEncontrada as Livre; only the
            // not-found case can suppress its message, and all other rejections always show one.
            situacaoEncontrada = SituacoesFichaPreConta.Livre;

            codigo = codigo.Trim();
            Data.FichaPreConta ficha = RecuperarFicha(codigo);

            if (ficha == null)
            {
                if (mostrarMsgFichaNaoEncontrada)
                {
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ficha não encontrada", Data.Enum.TiposMensagem.Atencao);
                }
                return null;
            }
            
            if (!ficha.Ativa)
            {
                string motivoStr = Util.IsNullOrTrimEmpty(ficha.MotivoInativacao) ? 
                    string.Empty : "\r\n\r\nMotivo: " + ficha.MotivoInativacao;
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ficha inativa" + motivoStr, Data.Enum.TiposMensagem.Atencao);
                return null;
            }
            
            // The reserved-for-remaining-balance check applies only on the PDA; the PDV may still
            // open such a ficha.
            if (ficha.ReservadaParaSaldoRemanescente && Data.CacheDados.ExecutandoAplicativoPDA)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    "Essa ficha está reservada para lançamento de saldo remanescente dos produtos da prateleira/cobertura",
                    Data.Enum.TiposMensagem.Atencao);
                return null;
            }
            
            if (ficha.Situacao == Data.Enum.SituacoesFichaPreConta.EditandoPDV)
            {
                // On the PDV any EditandoPDV ficha is refused, while a PDA passes only when the
                // ficha is held by its own terminal number, so it can take back a ficha it already
                // locked.
                if (!Data.CacheDados.ExecutandoAplicativoPDA || Sistema.NumeroTerminal != ficha.NumeroTerminalEditando)
                {
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    "Essa ficha está sendo editada" + (ficha.NumeroTerminalEditando > 0 ? " pelo PDA " + ficha.NumeroTerminalEditando : " por outro terminal"), 
                    Data.Enum.TiposMensagem.Atencao);
                    return null;
                }
            }
            
            // Finalizando is refused on every terminal, including the one that set it.
            if (ficha.Situacao == Data.Enum.SituacoesFichaPreConta.Finalizando)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    "Essa ficha está sendo baixada" + (ficha.NumeroTerminalEditando > 0 ? " pelo PDV " + ficha.NumeroTerminalEditando : " por outro terminal"),
                    Data.Enum.TiposMensagem.Atencao);
                return null;
            }

            // The situation before locking is handed back to the caller, since the ficha's own
            // Situacao is overwritten next. The save then persists the lock immediately, and it
            // stays until the ficha is changed again or released by
            // LiberarFichasPresasAEsteTerminal.
            situacaoEncontrada = ficha.Situacao;
            if (Data.CacheDados.ExecutandoAplicativoPDA)
                ficha.Situacao = Data.Enum.SituacoesFichaPreConta.EditandoPDV;
            else
                ficha.Situacao = Data.Enum.SituacoesFichaPreConta.Finalizando;
            ficha.NumeroTerminalEditando = (int)Sistema.NumeroTerminal;
            DAO.Salvar(ficha);
            return ficha;
        }

        public static bool VerificarExistenciaFichasCadastradas()
        {
            // The count projection answers the question without loading any ficha rows.
            object resultado = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>()
                .SetProjection(Projections.Count("Id")).UniqueResult();

            return Convert.ToInt32(resultado) > 0;
        }

        public static Data.FichaPreConta RecuperarPrimeiraFichaLivreReservadaServicoExterno()
        {
            // Picks the lowest-Id ficha that is Livre and Ativa; unlike the next method it does
            // not test ReservadaParaSaldoRemanescente, and it uses depth 3 in the DAO helper.
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>()
                .Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesFichaPreConta.Livre))
                .Add(Restrictions.Eq("Ativa", true))
                .AddOrder(new Order("Id", true))
                .SetMaxResults(1);
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.FichaPreConta>(Sistema.Sessao, crit, 3);
        }
        public static Data.FichaPreConta RecuperarPrimeiraFichaLivreReservadaSaldoRemanescente()
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>()
                .Add(Restrictions.Eq("ReservadaParaSaldoRemanescente", true))
                .Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesFichaPreConta.Livre))
                .Add(Restrictions.Eq("Ativa", true))
                .AddOrder(new Order("Id", true))
                .SetMaxResults(1);
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.FichaPreConta>(Sistema.Sessao, crit, 3);
        }


        /// <summary>
        /// Recupera todas as fichas que estão sendo "editadas" por este terminal e as encerra (para o
        /// caso de ocorrer algum erro na exclusão de itens temporários por exemplo por falta de energia).
        /// </summary>
        public static void LiberarFichasPresasAEsteTerminal()
        {
            // Each held ficha is released one of two ways. If its pre-conta is still EmOperacao,
            // it goes back to Aberta and keeps the pre-conta. Otherwise the pre-conta is marked
            // Finalizada, the ficha becomes Livre and is detached, and its transfer removals are
            // queued. In both cases the terminal number is cleared, and all changes run in one
            // transaction.
            List<Data.FichaPreConta> listaFichasPresas = RecuperarFichasPresasAEsteTerminal();
            if (Util.IsNullOrEmpty(listaFichasPresas))
                return;

            List<ComandoBD> comandos = new List<ComandoBD>();
            foreach (Data.FichaPreConta fichaPreConta in listaFichasPresas)
            {
                if (fichaPreConta.PreConta != null && fichaPreConta.PreConta.Situacao == Data.Enum.SituacoesVenda.EmOperacao)
                    fichaPreConta.Situacao = Data.Enum.SituacoesFichaPreConta.Aberta;
                else
                {
                    if (fichaPreConta.PreConta != null)
                    {
                        // The pre-conta update command is queued before the ficha's reference is
                        // cleared, so its Finalizada state is still saved after the detach.
                        fichaPreConta.PreConta.Situacao = Data.Enum.SituacoesVenda.Finalizada;
                        comandos.Add(new ComandoBD(fichaPreConta.PreConta, TipoComandoBD.Atualizar));
                    }
                    fichaPreConta.Situacao = Data.Enum.SituacoesFichaPreConta.Livre;
                    fichaPreConta.PreConta = null;

                    // Remove todas as transferências que existiam na pré-conta desta ficha
                    Business.PreConta.PrepararExclusaoTransferenciasItensParaFicha(fichaPreConta, ref comandos);
                }

                fichaPreConta.NumeroTerminalEditando = 0;
                comandos.Add(new ComandoBD(fichaPreConta, TipoComandoBD.Atualizar));
            }

            if (comandos.Count > 0)
            {
                DAO.ExecutarComandosTransacionados(comandos);
            }
        }

        /// <summary>
        /// Recupera a ficha que estão sendo "editadas" por este terminal
        /// </summary>
        public static List<Data.FichaPreConta> RecuperarFichasPresasAEsteTerminal()
        {
            // Matches the pair RecuperarValidarFicha writes: this terminal's number plus
            // EditandoPDV on the PDA or Finalizando on the PDV.
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>()
                .CreateAlias("PreConta", "PreConta", JoinType.LeftOuterJoin)
                .Add(Restrictions.Eq("NumeroTerminalEditando", (int)Sistema.NumeroTerminal));

            // Se está sendo executado no PDA as fichas estão numa situação, e no PDV estão em outra
            if (Data.CacheDados.ExecutandoAplicativoPDA)
            {
                crit.Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesFichaPreConta.EditandoPDV));
            }
            else
            {
                crit.Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesFichaPreConta.Finalizando));
            }

            return crit.List<Data.FichaPreConta>().ToList();
        }

        internal static List<Data.FichaPreConta> RecuperarFichasConsumoAberto()
        {
            return RecuperarFichasConsumoAberto(DateTime.MinValue);
        }

        internal static List<Data.FichaPreConta> RecuperarFichasConsumoAberto(DateTime dataHoraAberturaMaxima)
        {
            // Returns every ficha that is not Livre. When a limit is given, the inner join also
            // drops fichas without a pre-conta and keeps those whose pre-conta started at or
            // before the limit.
            var crit = Sistema.Sessao.CreateCriteria<Data.FichaPreConta>()
                .Add(Restrictions.Not(Restrictions.Eq("SituacaoNumerica", (short)Data.Enum.SituacoesFichaPreConta.Livre)));

            // DateTime.MinValue, which the parameterless overload passes, means no date filter.
            if (dataHoraAberturaMaxima > DateTime.MinValue)
            {
                crit.CreateAlias("this.PreConta", "PreConta", JoinType.InnerJoin)
                .Add(Restrictions.Le("PreConta.DataHoraInicioOperacaoCPU", dataHoraAberturaMaxima));
            }

            return crit.List<Data.FichaPreConta>().ToList();
        }

        public static int ObterQuantidadeItensValidosPreConta(Data.FichaPreConta ficha)
        {
            // Counts only items whose Situacao is Normal; a null ficha, pre-conta or item
            // collection yields 0.
            if (ficha != null && ficha.PreConta != null && ficha.PreConta.Itens != null)
            {
                return ficha.PreConta.Itens.Count(i => i.Situacao == SituacoesItemVenda.Normal);
            }
            return 0;
        }

        #endregion        
    }
}
