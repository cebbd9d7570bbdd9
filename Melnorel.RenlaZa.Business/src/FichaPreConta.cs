/*
 * Static queries and rules for pre-bill tickets, all run on the shared Sistema.Sessao NHibernate
 * session. Lookups filter by active flag, external or leftover-stock reservation, state, barcode
 * or id, and several sort by ascending Id. RecuperarValidarFicha resolves a typed code through
 * RecuperarFicha and rejects tickets that are inactive, reserved or held elsewhere. It then locks
 * the ticket by saving Editando on a handheld, or Baixando at the till, together with this
 * terminal's number. LiberarFichasPresasAEsteTerminal later finds those same locks through
 * RecuperarFichasPresasAEsteTerminal and releases them with one batch of database commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using NHibernate;

namespace Melnorel.RenlaZa.Business
{
    public class FichaPreConta
    {
        #region Recuperar
        /// <summary>
        /// Recupera todas as fichas de pré-conta
        /// </summary>
        /// <returns></returns>
        public static List<Data.FichaPreConta> RecuperarTodasFichas()
        {
            // Passes true, so inactive tickets are included as well.
            return RecuperarTodasFichas(true);
        }

        /// <summary>
        /// Recupera todas as fichas externas ativas
        /// </summary>
        /// <returns></returns>
        public static List<Data.FichaPreConta> RecuperarTodasFichasExternas()
        {
            // Keeps only tickets that are both reserved for the external integrator and active;
            // Order("Id", true) sorts by ascending Id.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .Add(Restrictions.Eq("ReservadaParaIntegradorExterno", true))
                .Add(Restrictions.Eq("Ativa", true))
                .AddOrder(new Order("Id", true));
            List<Data.FichaPreConta> listaFichas = criteria.List<Data.FichaPreConta>().ToList();

            return listaFichas;
        }

        /// <summary>
        /// Recupera todas as fichas de pré-conta
        /// </summary>
        /// <param name="recuperarInclusiveFichasInativas">True recupera todas que estão no banco de dados, false somente as ativas</param>
        /// <returns></returns>
        public static List<Data.FichaPreConta> RecuperarTodasFichas(bool recuperarInclusiveFichasInativas)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .AddOrder(new Order("Id", true));

            // With false only active tickets are returned; with true the query has no filter at
            // all, just the ascending Id order.
            if (!recuperarInclusiveFichasInativas)
                criteria.Add(Restrictions.Eq("Ativa", true));

            List<Data.FichaPreConta> listaFichas = criteria.List<Data.FichaPreConta>().ToList();

            return listaFichas;
        }

        /// <summary>
        /// Recupera todas fichas liberadas para uso de outros terminais (as que não estão reservadas para serviço externo)
        /// </summary>
        /// <returns></returns>
        public static List<Data.FichaPreConta> RecuperarFichasSemUsoExterno()
        {
            // There is no Ativa filter and no ordering here, so inactive tickets come back too, in
            // whatever order the database yields them.
            List<Data.FichaPreConta> listaFichas = Sistema.Sessao.QueryOver<Data.FichaPreConta>()
            .Where(f => f.ReservadaParaIntegradorExterno == false)
            .List().ToList();

            return listaFichas;
        }

        /// <summary>
        /// Recupera uma ficha a partir de seu número
        /// </summary>
        /// <param name="numero"></param>
        /// <returns></returns>
        public static List<Data.FichaPreConta> RecuperarFichasPorNumero(int numero)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .Add(Restrictions.Eq("Id", numero));

            List<Data.FichaPreConta> listaFichas = criteria.List<Data.FichaPreConta>().ToList();

            return listaFichas;
        }

        /// <summary>
        /// Recupera a ficha a partir de seu id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static Data.FichaPreConta RecuperarFichaPorId(int id)
        {
            // The left outer join keeps tickets that have no pre-bill attached, so a ticket is
            // found by its Id whether or not it has one.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .CreateAlias("PreConta", "pc", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(Restrictions.IdEq(id));

            // Loads the ticket together with the next level of related objects.
            Data.FichaPreConta ficha = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.FichaPreConta>(Sistema.Sessao, criteria, (int)NiveisCarregamentoEmLote.CarregarProximoNivel);

            return ficha;
        }

        /// <summary>
        /// Retorna uma lista de fichas que possuem o cliente e/ou conveniado e/ou placa de veí­culo informado se o mesmo estiver calado na ficha
        /// </summary>
        /// <param name="cliente"></param>
        /// <param name="conveniado"></param>
        /// <param name="placaVeiculo"></param>
        /// <returns></returns>
        public static List<Data.FichaPreConta> RecuperarFichasDeClienteConveniadoPlaca(Data.Cliente cliente, Data.Conveniado conveniado, string placaVeiculo)
        {
            // The outer join exposes the pre-bill's fields under the alias PreConta. The optional
            // filters below are combined with OR, and the result is then limited to tickets in the
            // Aberta state.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .CreateAlias("PreConta", "PreConta", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

            Disjunction disjunction = new Disjunction();

            // placaVeiculo must not be null, because Replace is called on it. A plate made only of
            // hyphens or blanks adds no plate filter; otherwise the plate is compared as it was
            // passed.
            if (!Util.IsNullOrTrimEmpty(placaVeiculo.Replace("-", "")))
                disjunction.Add(Restrictions.Eq("PreConta.PlacaVeiculo", placaVeiculo));

            // A client or member adds a filter only when it has a positive Id, so unsaved objects
            // are ignored.
            if (cliente != null && cliente.Id > 0)
                disjunction.Add(Restrictions.Eq("PreConta.Cliente.Id", cliente.Id));

            if (conveniado != null && conveniado.Id > 0)
                disjunction.Add(Restrictions.Eq("PreConta.Conveniado.Id", conveniado.Id));

            criteria.Add(disjunction).Add(Restrictions.Eq("SituacaoNumerica", (short)Data.Enum.SituacoesFichaPreConta.Aberta));

            List<Data.FichaPreConta> listaFichas = criteria.List<Data.FichaPreConta>().ToList();
            return listaFichas;
        }


        /// <summary>
        /// Recupera a ficha de pre-conta que possuir o código de barras igual ao informado
        /// </summary>
        /// <param name="codigo"></param>
        /// <returns></returns>
        public static Data.FichaPreConta RecuperarFichaPorCodigoBarras(string codigo)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .CreateAlias("this.PreConta", "PreConta", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

            // Every candidate form of the scanned code is added to this OR, so the ticket is found
            // under whichever form is stored.
            Disjunction disjunction = new Disjunction();
            disjunction.Add(Restrictions.Eq("CodigoBarras", codigo));


            // A code longer than two characters that starts and ends with 'a' (either case) also
            // tries its inner part; for example "a010a" adds "010". Every later step then works on
            // that inner code.
            if ((codigo.Length > 2) && (codigo.ToLower().StartsWith("a")) && (codigo.ToLower().EndsWith("a")))
            {
                codigo = codigo.Substring(1, codigo.Length - 2);
                disjunction.Add(Restrictions.Eq("CodigoBarras", codigo));
            }

            // When a barcode size is configured and the code is longer, shorter forms are tried.
            // Example with size 4 and code "001234": "00123" is added without its last character;
            // its one excess leading zero is then dropped, giving "0123"; finally the two excess
            // zeros of the full code are dropped, giving "1234".
            if ((codigo.Length > 1) && (Sistema.TamanhoCodigoBarrasFichas > 0) && (codigo.Length > Sistema.TamanhoCodigoBarrasFichas))
            {
                string codigoSemUltimoNumero = codigo.Substring(0, codigo.Length - 1);
                disjunction.Add(Restrictions.Eq("CodigoBarras", codigoSemUltimoNumero));

                // The number of characters by which the shortened code exceeds the configured
                // size. Zeros are dropped only when exactly that many leading characters are all
                // zeros.
                int quantidadeZeros = codigoSemUltimoNumero.Length - Sistema.TamanhoCodigoBarrasFichas;

                if (codigoSemUltimoNumero.Length > Sistema.TamanhoCodigoBarrasFichas)
                {
                    if (codigoSemUltimoNumero.StartsWith(new string('0', quantidadeZeros))) //trata o zero à esquerda
                    {
                        string codigoSemUltimoNumeroSemZeroAEsquerda = codigoSemUltimoNumero.Substring(quantidadeZeros);
                        disjunction.Add(Restrictions.Eq("CodigoBarras", codigoSemUltimoNumeroSemZeroAEsquerda));
                    }
                }

                // Applies the same zero trimming to the full code. If its leading characters are
                // not all zeros nothing is added; for example "101234" with size 4 adds no form
                // here.
                quantidadeZeros = codigo.Length - Sistema.TamanhoCodigoBarrasFichas;
                if (codigo.StartsWith(new string('0', quantidadeZeros))) //trata o zero à esquerda
                {
                    string codigoSemUltimoNumeroSemZeroAEsquerda2 = codigo.Substring(quantidadeZeros);
                    disjunction.Add(Restrictions.Eq("CodigoBarras", codigoSemUltimoNumeroSemZeroAEsquerda2));
                }
            }

            criteria.Add(disjunction);
            // Only one row is fetched, even when several candidate forms match different tickets.
            criteria.SetMaxResults(1);

            Data.FichaPreConta ficha = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.FichaPreConta>(Sistema.Sessao, criteria, (int)NiveisCarregamentoEmLote.CarregarProximoNivel);

            return ficha;
        }

        /// <summary>
        /// Recupera a(s) fichas que possuem o código de barras contido na lsita codigosBarras
        /// </summary>
        /// <param name="codigosBarras"></param>
        /// <returns></returns>
        public static List<Data.FichaPreConta> RecuperarFichasPorCodigosBarras(List<string> codigosBarras)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta));

            // Builds an IN clause from the list; the tickets come back in no set order.
            criteria.Add(Restrictions.In("CodigoBarras", codigosBarras));

            IList<Data.FichaPreConta> fichas = criteria.List<Data.FichaPreConta>();

            // Callers get null, not an empty list, when no barcode matches.
            if ((fichas == null) || (fichas.Count == 0))
                return null;

            return fichas.ToList();
        }

        /// <summary>
        /// Recupera a(s) fichas que possuem o id contido na lista 
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public static List<Data.FichaPreConta> RecuperarFichasPorIds(List<int> ids)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta));

            criteria.Add(Restrictions.In("Id", ids));

            IList<Data.FichaPreConta> fichas = criteria.List<Data.FichaPreConta>();

            // As with the barcode lookup, null rather than an empty list means no Id matched.
            if ((fichas == null) || (fichas.Count == 0))
                return null;

            return fichas.ToList();
        }

        /// <summary>
        /// Exclui a ficha passada como parâmetro 
        /// </summary>
        /// <param name="ficha"></param>
        /// <returns></returns>
        public static bool Excluir(Data.FichaPreConta ficha)
        {
            // Any exception from the DAO is logged and turned into false, so callers must check
            // the result instead of catching.
            try
            {
                DAO.Excluir(ficha);
                return true;
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO - Não foi possível excluir a ficha: " + Util.GetExceptionDetails(e));
                return false;
            }
        }

        /// <summary>
        /// Recupera uma ficha que possa ser ele número sequencial ou o codigo de barras
        /// </summary>
        /// <param name="codigo"></param>
        /// <returns></returns>
        public static Data.FichaPreConta RecuperarFicha(string codigo)
        {

            // codigo must not be null; RecuperarValidarFicha checks this before it calls here.
            codigo = codigo.Trim();
            Data.FichaPreConta ficha = null;

            // On the handheld any code is tried first as an Id; elsewhere only a code starting
            // with "/" is. For example "/10" looks up Id 10. A value that does not convert to a
            // positive number skips the Id lookup.
            if ((CacheDados.ExecutandoAplicativoPDA) || (codigo.StartsWith("/") && (codigo.Length > 1)))
            {
                if (codigo.StartsWith("/") && (codigo.Length > 1))
                    codigo = codigo.Substring(1);

                int codigoNumerico = Util.ToInt32(codigo);
                if (codigoNumerico > 0)
                    ficha = RecuperarFichaPorId(codigoNumerico);
            }

            // If no ticket was found by Id, the same code is tried as a barcode, with the "/"
            // removed if there was one. So "/10" with no Id 10 searches for barcode "10".
            if (ficha == null)
                ficha = RecuperarFichaPorCodigoBarras(codigo);

            return ficha;
        }

        /// <summary>
        /// Recupera a ficha correspondente ao código informado
        /// </summary>
        /// <param name="codigo">Pode ser o Id (/10 no aplicativo de PDA) ou o CodigoBarras (10 ou a10 ou a010a no aplicativo de PDA e 10 no SmartPos)</param>
        /// <param name="mostrarMsgFichaNaoEncontrada">True mostra a messagem informando que a ficha não foi encontrada, false retorna null apenas</param>
        /// <param name="situacaoEncontrada">Situacao da ficha encontrada</param>
        /// <returns></returns>
        public static Data.FichaPreConta RecuperarValidarFicha(string codigo, bool mostrarMsgFichaNaoEncontrada, out SituacoesFichaPreConta situacaoEncontrada)
        {
            CacheDados.gravaLogPaa("Recuperando a ficha preConta");

            // Every rejection path returns with this left at zero; only the success branch sets a
            // real state.
            situacaoEncontrada = 0;

            if (codigo == null)
            {
                // On the SmartPos app the null code is written to its log; otherwise it is logged
                // as an error with the current stack trace.
                Util.GerarLog(CacheDados.ExecutandoAplicativoPOSWiFi ? TiposLog.SmartPos : TiposLog.Erro, "Erro ao recuperar ficha da pré-conta. Código é nulo. " + Environment.StackTrace);
                return null;
            }
            
            codigo = codigo.Trim();
            Data.FichaPreConta ficha = FichaPreConta.RecuperarFicha(codigo);

            if (ficha == null)
            {
                // The flag only silences the not-found case. Every rejection below is always
                // reported: to the SmartPos log when running on it, otherwise as a message box.
                if (mostrarMsgFichaNaoEncontrada)
                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": Business/FichaPreConta - Ficha não encontrada");
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ficha não encontrada", TiposMensagem.Erro);

                return null;
            }
            else if (!ficha.Ativa)
            {
                string motivo = ficha.MotivoInativacao;
                
                // The inactivation reason is appended after a blank line only when it has text.
                if (Util.IsNullOrTrimEmpty(motivo))
                    motivo = String.Empty;
                else
                    motivo = "\r\n\r\nMotivo: " + ficha.MotivoInativacao;

                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": Business/FichaPreConta - Ficha inativa" + motivo);
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ficha inativa" + motivo, TiposMensagem.Erro);

                return null;
            }
            else if ((ficha.ReservadaParaIntegradorExterno) && (CacheDados.ExecutandoAplicativoPDA))
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": Business/FichaPreConta - Essa ficha está reservada para sistema de pedidos externo");
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa ficha está reservada para sistema de pedidos externo", TiposMensagem.Erro);

                return null;
            }
            else if ((ficha.ReservadaParaSaldoRemanescente) && (CacheDados.ExecutandoAplicativoPDA))
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": Business/FichaPreConta - Essa ficha está reservada para lançamento de saldo remanescente dos produtos da prateleira/cobertura");
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa ficha está reservada para lançamento de saldo remanescente dos produtos da prateleira/cobertura", TiposMensagem.Erro);

                return null;
            }
            
            #region Editando

            else if ((ficha.Situacao == SituacoesFichaPreConta.Editando) && (!CacheDados.ExecutandoAplicativoPDA || !(Sistema.NumeroTerminal == ficha.NumeroTerminalEditando)))
		    {
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": Business/FichaPreConta - Essa ficha está sendo editada" + (ficha.NumeroTerminalEditando > 0 ? " pelo PDA " + ficha.NumeroTerminalEditando.ToString() : " por outro terminal"));
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa ficha está sendo editada" + (ficha.NumeroTerminalEditando > 0 ? " pelo PDA " + ficha.NumeroTerminalEditando.ToString() : " por outro terminal"), TiposMensagem.Erro);

                return null;
            }

            #endregion

            #region Baixando

            else if (ficha.Situacao == SituacoesFichaPreConta.Baixando)
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": Business/FichaPreConta - Essa ficha está sendo baixada" + (ficha.NumeroTerminalEditando > 0 ? " pelo PDV " + ficha.NumeroTerminalEditando.ToString() : " por outro terminal"));
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa ficha está sendo baixada" + (ficha.NumeroTerminalEditando > 0 ? " pelo PDV " + ficha.NumeroTerminalEditando.ToString() : " por outro terminal"), TiposMensagem.Erro);

                return null;
            }

            #endregion

            else
            {
                // The state before locking is returned to the caller, because the lock below
                // overwrites Situacao.
                situacaoEncontrada = ficha.Situacao;

                // The lock state depends on the app: Editando on a handheld, Baixando elsewhere.
                // Together with the terminal number, this is exactly what
                // RecuperarFichasPresasAEsteTerminal searches for.
                if (CacheDados.ExecutandoAplicativoPDA)
                    ficha.Situacao = SituacoesFichaPreConta.Editando;
                else
                    ficha.Situacao = SituacoesFichaPreConta.Baixando;

                ficha.NumeroTerminalEditando = (int)Sistema.NumeroTerminal;
                // Saved at once, so a later lookup from another terminal sees the lock and refuses
                // the ticket.
                DAO.Salvar(ficha);

                CacheDados.gravaLogPaa("Retornando a ficha preConta");

                return ficha;
            }
        }

        public static bool VerificarExistenciaFichasCadastradas()
        {
            // Counts every ticket row, active or not, and reports whether there is at least one.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .SetProjection(Projections.Count("Id"));

            int qtdFichas = criteria.UniqueResult<int>();

            return qtdFichas > 0;
        }

        /// <summary>
        /// Retorna a primeira ficha que
        /// 1) esteja reservada para serviço externo
        /// 2) esteja livre
        /// 3) esteja ativa
        /// </summary>
        /// <returns></returns>
        public static Data.FichaPreConta RecuperarPrimeiraFichaLivreReservadaServicoExterno()
        {
            // Returns the lowest-Id ticket that is reserved for the external integrator, in the
            // Disponivel state and active, loading only the main object.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .Add(Restrictions.Eq("ReservadaParaIntegradorExterno", true))
                .Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesFichaPreConta.Disponivel))
                .Add(Restrictions.Eq("Ativa", true)) 
                .AddOrder(new Order("Id", true))
                .SetMaxResults(1);

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.FichaPreConta>(Sistema.Sessao,
                criteria, (int)NiveisCarregamentoEmLote.CarregarApenasObjetosPrincipal);
        }

        /// <summary>
        /// Retorna a primeira ficha que
        /// 1) esteja reservada para lançamento de saldo remanescente
        /// 2) esteja livre
        /// 3) esteja ativa
        /// </summary>
        /// <returns></returns>
        public static Data.FichaPreConta RecuperarPrimeiraFichaLivreReservadaSaldoRemanescente()
        {
            // Uses the same selection as the method above, but for tickets reserved for leftover
            // shelf stock.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .Add(Restrictions.Eq("ReservadaParaSaldoRemanescente", true))
                .Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesFichaPreConta.Disponivel))
                .Add(Restrictions.Eq("Ativa", true))
                .AddOrder(new Order("Id", true))
                .SetMaxResults(1);

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.FichaPreConta>(Sistema.Sessao,
                criteria, (int)NiveisCarregamentoEmLote.CarregarApenasObjetosPrincipal);
        }

        /// <summary>
        /// Libera as fichas presas a este terminal
        /// </summary>
        public static void LiberarFichasPresasAEsteTerminal()
        {
            // Finds only the locks this terminal made in the current app mode, matching what
            // RecuperarValidarFicha saved.
            List<Data.FichaPreConta> fichas = RecuperarFichasPresasAEsteTerminal();
            
            if (Util.IsNullOrEmpty(fichas))
                return;

            // Pre-bill updates, transfer removals and ticket updates are collected here and
            // executed together at the end.
            List<ComandoBD> listaComandos = new List<ComandoBD>();

            foreach (Data.FichaPreConta ficha in fichas)
            {
                // A ticket whose pre-bill is still Livre keeps that pre-bill and simply goes back
                // to Aberta.
                if ((ficha.PreConta != null) && (ficha.PreConta.Situacao == SituacoesVenda.Livre))
                    ficha.Situacao = SituacoesFichaPreConta.Aberta;
                else
                {
                    // Otherwise an attached pre-bill is closed as finished without payment, using
                    // the SmartPos state on that app. Its update is queued before the reference is
                    // cleared below, because afterwards the pre-bill can no longer be reached from
                    // the ticket.
                    if (ficha.PreConta != null) //Estornamos a PreConta e apagamos o vinculo com a ficha
                    {
                        if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                            ficha.PreConta.Situacao = SituacoesVenda.FinalizadaSemPagamento;
                        else
                            ficha.PreConta.Situacao = SituacoesVenda.FinalizadaSemPagamentoSmartPos;

                        listaComandos.Add(new ComandoBD(ficha.PreConta, TipoComandoBD.Atualizacao));
                    }

                    // A ticket released this way becomes Disponivel with no pre-bill, unlike the
                    // Livre case above, which keeps its link.
                    ficha.Situacao = SituacoesFichaPreConta.Disponivel;
                    ficha.PreConta = null;
                    PreConta.PrepararExclusaoTransferenciasItensParaFicha(ficha, ref listaComandos);
                }

                // The terminal number is cleared in both cases; this is what removes the lock,
                // since the search above filters on it.
                ficha.NumeroTerminalEditando = 0;
                listaComandos.Add(new ComandoBD(ficha, TipoComandoBD.Atualizacao));
            }

            if (listaComandos.Count > 0)
                DAO.ExecutarComandosTransacionados(listaComandos);
        }

        public static List<Data.FichaPreConta> RecuperarFichasPresasAEsteTerminal()
        {
            // The outer join also returns locked tickets that have no pre-bill.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .CreateAlias("PreConta", "PreConta", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(Restrictions.Eq("NumeroTerminalEditando", (int)Sistema.NumeroTerminal));

            // The state filter mirrors the lock set in RecuperarValidarFicha, so a handheld only
            // finds its Editando tickets and a till only its Baixando ones.
            if (CacheDados.ExecutandoAplicativoPDA)
                criteria.Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesFichaPreConta.Editando));
            else
                criteria.Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesFichaPreConta.Baixando));

            return criteria.List<Data.FichaPreConta>().ToList();
        }

        /// <summary>
        /// Retorna as fichas que não estão no estado disponível.
        /// </summary>
        /// <returns></returns>
        internal static List<Data.FichaPreConta> RecuperarFichasConsumoAberto()
        {
            // DateTime.MinValue means no date limit, so every ticket that is not Disponivel is
            // returned.
            return RecuperarFichasConsumoAberto(DateTime.MinValue);
        }

        /// <summary>
        /// Retorna as fichas que não estão no estado disponível e criadas a mais tempo que a data passada por parametro.
        /// </summary>
        /// <param name="dataHoraAberturaMaxima">A data de abertura máxima para ser trazida a lista</param>
        /// <returns></returns>
        internal static List<Data.FichaPreConta> RecuperarFichasConsumoAberto(DateTime dataHoraAberturaMaxima)
        {
            // Any state other than Disponivel counts as open, including Livre, Editando and
            // Baixando.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.FichaPreConta))
                .Add(Restrictions.Not(Restrictions.Eq("SituacaoNumerica", (short)SituacoesFichaPreConta.Disponivel)));
            // With a date, CreateAlias uses an inner join, so tickets without a pre-bill are
            // dropped. Pre-bills started exactly at that date are still included, because Le is
            // inclusive.
            if (dataHoraAberturaMaxima > DateTime.MinValue)
            {
                criteria.CreateAlias("this.PreConta", "PreConta")
                    .Add(Restrictions.Le("PreConta.DataHoraInicioOperacaoCPU", dataHoraAberturaMaxima));
            }
            return criteria.List<Data.FichaPreConta>().ToList();
        }

        public static int ObterQuantidadeItensValidosPreConta(Data.FichaPreConta ficha)
        {
            // Returns zero when the ticket, its pre-bill or its item list is null. Otherwise only
            // items in the Ativo state are counted, and items in any other state are ignored.
            if(ficha != null && ficha.PreConta != null && ficha.PreConta.Itens != null)
                return ficha.PreConta.Itens.Count(i => i.Situacao == SituacoesItemVenda.Ativo);

            return 0;
        }

        #endregion
    }
}
