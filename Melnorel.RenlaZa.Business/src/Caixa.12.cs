/*
 * Finds, lists, reports and opens cash register shifts (Data.Caixa) through NHibernate criteria,
 * mostly on the shared Sistema.Sessao, and gathers safe deposits for the user to pick. "Latest"
 * always means ordered by DataMovimento, then Turno, both descending, so a later turno on the same
 * date wins over an earlier one. GerarRelatorioUltimosCaixas uses RecuperarUltimosCaixas,
 * ObterProximoTurno builds on ObterUltimoTurno, and Abrir uses obterTipoModalidadeInversa to turn
 * the previous shift's non-cash balances into supplies for the new shift. User prompts and status
 * messages all go through CacheDados.ComunicacaoUsuario, and the unproxy paths briefly set the
 * global CacheDados.ForcarUnproxy flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        #region Propriedades públicas

        #region Métodos públicos

        /// <summary>
        /// Recuperar último caixa
        /// </summary>
        /// <param name="numeroPDV">Indica o número do PDV</param>
        /// <param name="recuperarApenasPropriedadesPrincipais">Indica que deve se recuperar apenas as propridades principais do Caixa (Id, DataMovimento, Turno e Status)</param>
        /// <returns></returns>
        public static Data.Caixa RecuperarUltimoCaixa(short numeroPDV, bool recuperarApenasPropriedadesPrincipais)
        {
            // In PDA mode, numeroPDV and recuperarApenasPropriedadesPrincipais are ignored. The
            // session overload called here clears the session and loads the full latest caixa of
            // the whole table, with no filter on the terminal.
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                return RecuperarUltimoCaixa(Sistema.Sessao);
            }
            else
            {
                // The session is cleared first so the query reads current rows from the database
                // rather than entities cached from earlier loads.
                DAO.LimparSessaoAcessoBancoDados();
                // The subquery picks a single Id, the newest caixa of this PDV. For example, with
                // caixas (day D, turno 2), (day D, turno 3) and (day D-1, turno 5), turno 3 of day
                // D is chosen, because the date is ordered first.
                DetachedCriteria detachedCriteria = DetachedCriteria.For<Data.Caixa>()
                    .Add(Restrictions.Eq("PDV.Id", (int)numeroPDV))
                    .AddOrder(Order.Desc("DataMovimento"))
                    .AddOrder(Order.Desc("Turno"))
                    .SetMaxResults(1)
                    .SetProjection(Data.Extensions.SetAlias("Id"));

                // The outer query matches only that Id, so it yields at most one row. The load
                // options below can then be set on it without affecting the ordering or the limit.
                ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Caixa>()
                    .Add(Subqueries.PropertyEq("Id", detachedCriteria));
                // The light path returns a plain Data.Caixa in which only Id, DataMovimento, Turno
                // and StatusNumerico are filled. Its collections are not loaded, so callers must
                // not expect responsible people or modalities on it.
                if (recuperarApenasPropriedadesPrincipais)
                {
                    criteria.SetProjection(
                        Data.Extensions.SetAlias("Id"),
                        Data.Extensions.SetAlias("DataMovimento"),
                        Data.Extensions.SetAlias("Turno"),
                        Data.Extensions.SetAlias("StatusNumerico"));
                    // AliasToBeanResultTransformer builds the object from the projected aliases.
                    // Each alias must match a settable property name of Data.Caixa.
                    criteria.SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Caixa)));
                    Data.Caixa caixa = criteria.UniqueResult<Data.Caixa>();
                    // The object is evicted so the session does not track it. A later flush will
                    // not write this partial object back.
                    if (caixa != null) Sistema.Sessao.Evict(caixa);
                    return caixa;
                }
                else
                {
                    // With lazy loading, ForcarUnproxy is set only for the length of the call, so
                    // that the tree is unproxied to depth 10. The flag is reset even if that call
                    // throws.
                    if (DAO.LazyLoad)
                    {
                        Data.CacheDados.ForcarUnproxy = true;
                        try
                        {
                            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteria, 10);
                        }
                        finally
                        {
                            Data.CacheDados.ForcarUnproxy = false;
                        }
                    }
                    else
                    {
                        // Without lazy loading, both collections are joined in the same query, so
                        // the unproxy pass only needs depth 3 instead of 10.
                        criteria.SetFetchMode("ResponsaveisCaixa", FetchMode.Join);
                        criteria.SetFetchMode("ModalidadesCaixa", FetchMode.Join);
                        return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteria, 3);
                    }
                }
            }
        }

        /// <summary>
        /// Recuperar últimos caixas
        /// </summary>
        /// <param name="numeroPDV">Indica o número do PDV</param>
        /// <param name="quantidadeRegistros">Indica a quantidade de registros a ser retornada</param>
        /// <returns></returns>
        public static List<Data.Caixa> RecuperarUltimosCaixas(short numeroPDV, int quantidadeRegistros)
        {
            // Only closed caixas are listed, newest first, and quantidadeRegistros caps the row
            // count. The result can therefore hold fewer rows than asked for, or none.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Caixa>()
                .Add(Restrictions.Eq("PDV.Id", (int)numeroPDV))
                .Add(Restrictions.Eq("StatusNumerico", (short)TiposStatusCaixa.Fechado))
                .AddOrder(Order.Desc("DataMovimento"))
                .AddOrder(Order.Desc("Turno"))
                .SetMaxResults(quantidadeRegistros);
            // Depth 0 is passed, unlike the other lookups here, which pass 2, 3 or 10.
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteria, 0);
        }

        /// <summary>
        /// Recuperar último caixa
        /// </summary>
        /// <returns></returns>
        public static Data.Caixa RecuperarUltimoCaixa(ISession sessao)
        {
            // Shorthand for a full load with the session cleared first. This is the path the PDA
            // branch of the numeroPDV overload takes.
            return RecuperarUltimoCaixa(sessao, true, false);
        }

        /// <summary>
        /// Recuperar último caixa
        /// </summary>
        /// <param name="limparSessao">Indica se deve limpar a sessão do banco de dados</param>
        /// <param name="recuperarApenasPropriedadesPrincipais">Indica que deve se recuperar apenas as propridades principais do Caixa (Id, DataMovimento, Turno e Status)</param>
        /// <returns></returns>
        public static Data.Caixa RecuperarUltimoCaixa(ISession sessao, bool limparSessao, bool recuperarApenasPropriedadesPrincipais)
        {
            // Clearing is optional here because the caller owns the session passed in. When it is
            // skipped, entities already in that session may be returned as they are.
            if (limparSessao)
            {
                DAO.LimparSessaoAcessoBancoDados(sessao);
            }

            // This subquery has no PDV restriction, so it takes the latest caixa across every
            // terminal stored in the database this session reads.
            DetachedCriteria detachedCriteria = DetachedCriteria.For<Data.Caixa>()
                .AddOrder(Order.Desc("DataMovimento"))
                .AddOrder(Order.Desc("Turno"))
                    .SetMaxResults(1)
                    .SetProjection(Data.Extensions.SetAlias("Id"));

            // The criteria is built on the sessao argument, so the query runs in the caller's
            // session and not in Sistema.Sessao.
            ICriteria criteria = sessao.CreateCriteria<Data.Caixa>()
                .Add(Subqueries.PropertyEq("Id", detachedCriteria));
            if (recuperarApenasPropriedadesPrincipais)
            {
                criteria.SetProjection(
                    Data.Extensions.SetAlias("Id"),
                    Data.Extensions.SetAlias("DataMovimento"),
                    Data.Extensions.SetAlias("Turno"),
                    Data.Extensions.SetAlias("StatusNumerico"));
                criteria.SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Caixa)));
                Data.Caixa caixa = criteria.UniqueResult<Data.Caixa>();
                // Eviction uses Sistema.Sessao and not the sessao
                // argument. When a different session is passed in, the object is not evicted from
                // the session that loaded it.
                if (caixa != null) Sistema.Sessao.Evict(caixa);
                return caixa;
            }
            else
            {
                if (DAO.LazyLoad)
                {
                    Data.CacheDados.ForcarUnproxy = true;
                    try
                    {
                        return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(sessao, criteria, 10);
                    }
                    finally
                    {
                        Data.CacheDados.ForcarUnproxy = false;
                    }
                }
                else
                {
                    // Unlike the numeroPDV overload, this path sets no join fetch for
                    // ResponsaveisCaixa or ModalidadesCaixa before unproxying to depth 3.
                    return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(sessao, criteria, 3);
                }
            }
        }

        /// <summary>
        /// Gerar os relatórios dos ultimos caixas fechados
        /// </summary>
        /// <param name="ecfInicializada">Indica que a ECF está inicializada e possibilita a impressão do documento da ECF</param>
        public static void GerarRelatorioUltimosCaixas(bool ecfInicializada)
        {
            // The report is laid out for 48 columns unless the ECF is initialized, in which case
            // the printer's column count is used so the centered lines fit the paper.
            int tamanhoLinha = 48;
            if (ecfInicializada)
            {
                tamanhoLinha = ComunicacaoECF.ObterNumeroColunasImpressao();
            }
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando últimos caixas");
            // Lists the last 200 closed caixas of this terminal for the user to pick from. Open
            // caixas never appear in the grid.
            List<Data.Caixa> dadosCaixas = RecuperarUltimosCaixas(Sistema.NumeroTerminal, 200);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            List<ColunaGridSelecao> colunasGrid = new List<ColunaGridSelecao>();
            colunasGrid.Add(
                new ColunaGridSelecao()
                {
                    Descricao = "Data Mov.",
                    Propriedade = "DataMovimento",
                    LarguraMinima = 75,
                    TipoCampo = TiposCampoPesquisa.Data,
                });
            colunasGrid.Add(
                new ColunaGridSelecao()
                {
                    Descricao = "Turno",
                    Propriedade = "Turno",
                    LarguraMinima = 50,
                    TipoCampo = TiposCampoPesquisa.Numerico,
                });

            // The grid returns the selected Data.Caixa in Conteudo. Any result other than OK ends
            // the method without showing anything.
            RetornoComunicacaoUsuario retornoSelecao = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Relatório de Caixa", colunasGrid, dadosCaixas, "Selecione a data/turno:");
            if (retornoSelecao.Resultado == TiposRetornoComunicacaoUsuario.OK)
            {
                Data.Caixa caixa = (Data.Caixa)retornoSelecao.Conteudo;
                // The report is a header, centered to tamanhoLinha, followed by the stored
                // RelatorioFechamento text of the chosen caixa, which is appended unchanged.
                string relatorio = string.Empty;
                relatorio += "\r\n";
                relatorio += Util.CentralizarTexto(">>>  REIMPRESSAO DE RELATORIO DE CAIXA  <<<", tamanhoLinha);
                relatorio += "\r\n\r\n";
                // Index 0 is reused by both format items, so the current time is shown once as
                // date and once as hours and minutes.
                relatorio += string.Format("Reimpresso em {0:dd/MM/yyyy} as {0:HH:mm} hs", DateTime.Now);
                relatorio += "\r\n";
                relatorio += "\r\n";
                // Builds a separator line of asterisks as wide as the report, by centering "*"
                // padded with '*'.
                relatorio += Util.CentralizarTexto("*", tamanhoLinha, '*');
                relatorio += "\r\n";
                relatorio += caixa.RelatorioFechamento;
                if (ecfInicializada)
                {
                    // 1 means the screen and 2 means the printer. With no printer connected, the
                    // choice list is skipped and the report goes to the screen.
                    int destinoRelatorio = 1;
                    if (Sistema.ExisteImpressoraConectada)
                    {
                        List<ItemListaOpcoes> itensLista = new List<ItemListaOpcoes>();
                        itensLista.Add(new ItemListaOpcoes(1, "Apresentar na tela"));
                        itensLista.Add(new ItemListaOpcoes(2, "Imprimir"));
                        RetornoComunicacaoUsuario retSelecao = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Opções", itensLista, true, true);
                        // Cancelling the choice list drops the report entirely, without showing it
                        // on screen either.
                        if (retSelecao.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
                        {
                            return;
                        }
                        // The Id of the chosen ItemListaOpcoes decides the destination. Any Id
                        // other than 1 sends the report to
                        // ComunicacaoECF.ImprimirRelatorioGerencial.
                        destinoRelatorio = (retSelecao.Conteudo as ItemListaOpcoes).Id;
                    }
                    if (destinoRelatorio == 1)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(relatorio, TiposMensagem.Informacao, "Relatório de caixa", new System.Windows.Media.FontFamily("Courier New"));
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de fechamento de caixa");
                        ComunicacaoECF.ImprimirRelatorioGerencial(relatorio);
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(relatorio, TiposMensagem.Informacao, "Relatório de caixa", new System.Windows.Media.FontFamily("Courier New"));
                }
            }
        }

        /// <summary>
        /// Recupera caixa pelo número do PDV bico, data de movimento e turno
        /// </summary>
        /// <param name="pdvBico">Número do PDV</param>
        /// <param name="dataMovimento">Data de movimento</param>
        /// <param name="turno">Turno</param>
        /// <returns>Caixa</returns>
        internal static Data.Caixa RecuperarCaixa(short pdvBico, DateTime dataMovimento, short turno)
        {
            // The session is cleared so the lookup hits the database. The date is matched with its
            // time removed, so any DateTime on the right day finds the caixa.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Caixa>()
                .Add(Restrictions.Eq("PDV.Id", (int)pdvBico))
                .Add(Restrictions.Eq("DataMovimento", dataMovimento.Date))
                .Add(Restrictions.Eq("Turno", turno))
                .SetMaxResults(1);
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteria, 2);
        }

        /// <summary>
        /// Obter último turno definido para a data informada
        /// </summary>
        /// <param name="data">Data de movimento</param>
        /// <param name="numeroPDV">Número do PDV</param>
        /// <returns>Número do último turno</returns>
        public static short ObterUltimoTurno(DateTime data, short numeroPDV)
        {
            // Takes the highest Turno stored for this PDV on that date. The Max projection is read
            // through UniqueResult<short>.
            short? retorno = Sistema.Sessao.CreateCriteria<Data.Caixa>()
                .SetProjection(Projections.Max("Turno"))
                .Add(Restrictions.Eq("PDV.Id", (int)numeroPDV))
                .Add(Restrictions.Eq("DataMovimento", data.Date))
                .UniqueResult<short>();
            return retorno.GetValueOrDefault();
        }

        /// <summary>
        /// Próximo turno para a data informada à partir do último turno registrado
        /// </summary>
        /// <param name="data">Data do turno</param>
        /// <returns>Próxmo turno</returns>
        public static short ObterProximoTurno(DateTime data, short numeroPDV)
        {
            // Example: if the last turno stored for the date is 2, this returns 3. The result is
            // not checked against ValidarTurno here.
            return (short)(ObterUltimoTurno(data, numeroPDV) + 1);
        }

        /// <summary>
        /// Validar número do turno
        /// </summary>
        /// <param name="numeroTurno">Número do turno</param>
        /// <returns>Indica se número do turno é válido</returns>
        public static bool ValidarTurno(short numeroTurno)
        {
            // Only turnos 1 to 10 are accepted. 0 and 11 give false, while 1, 5 and 10 give true.
            if (numeroTurno < 1 || numeroTurno > 10)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Abrir Caixa
        /// </summary>
        /// <param name="numeroPDV">Número do PDV onde será aberto o caixa</param>
        /// <param name="data">Data de movimento do caixa</param>
        /// <param name="turno">Turno do caixa</param>
        /// <param name="responsavel">Responsável pelo caixa</param>
        /// <param name="caixaAnterior">Caixa anterior e que será a base para a nova operação caso necessário</param>
        /// <returns>Caixa criado</returns>
        public static Data.Caixa Abrir(short numeroPDV, DateTime data, short turno, Funcionario responsavel, Data.Caixa caixaAnterior)
        {
            try
            {
                // The new caixa starts as Aberto, with the date stripped of its time and the
                // system version recorded as a string.
                Data.Caixa caixa = new Data.Caixa()
                {
                    PDV = new PDV() { Id = (int)numeroPDV },
                    DataMovimento = data.Date,
                    Turno = turno,
                    Status = TiposStatusCaixa.Aberto,
                    DataHoraAberturaCPU = DateTime.Now,
                    VersaoSistema = Sistema.Versao.ToString()
                };
                // The responsible person is linked on both sides, through the collection and the
                // Caixa back reference, before the first save.
                caixa.ResponsaveisCaixa.Add(new CaixaResponsavel()
                {
                    Caixa = caixa,
                    Funcionario = responsavel,
                    DataHoraEntradaCPU = DateTime.Now
                });
                #region Lançamento de troco inicial (suprimento) por troca de expediente

                // The caixa is saved before any supply is created, because each Suprimento and
                // ModalidadeCaixa below refers to it.
                DAO.Salvar(caixa);

                // Opening change is carried over only when a previous caixa exists and is closed.
                // Otherwise the new caixa gets no automatic supply.
                if (caixaAnterior != null && caixaAnterior.Status == TiposStatusCaixa.Fechado)
                {
                    DateTime dtCaixaAtual = data.Date;
                    // Difference in whole days between the two dates. For example, a previous
                    // caixa two days earlier gives 2 and qualifies, while three days earlier gives
                    // 3 and is skipped.
                    if (dtCaixaAtual.Subtract(caixaAnterior.DataMovimento.Date).Days <= 2)
                    {
                        bool registrouSuprimentoTroco = false;
                        // Each non-cash modality of the previous caixa with a positive value,
                        // whose type maps to an inverse type, becomes one supply and one new
                        // modality of the same value on the new caixa.
                        foreach (ModalidadeCaixa modalidadeCaixaAnterior in caixaAnterior.ModalidadesCaixa)
                        {
                            //Caso NÃO SEJA A MODALIDADE FINANCEIRA EM ESPÉCIE E O VALOR MAIOR QUE 0 (ZERO)
                            if (modalidadeCaixaAnterior.TipoModalidadeCaixa.NaturezaFinanceira != NaturezasFinanceiras.Dinheiro &&
                                modalidadeCaixaAnterior.Valor > 0)
                            {
                                // A null here means the modality type has no inverse mapping. That
                                // modality is skipped and produces no supply.
                                TipoModalidadeCaixa tipoModalidadeCaixaTroco = obterTipoModalidadeInversa(modalidadeCaixaAnterior.TipoModalidadeCaixa);
                                if (tipoModalidadeCaixaTroco != null)
                                {
                                    registrouSuprimentoTroco = true;
                                    Suprimento suprimentoCaixa = new Suprimento();
                                    suprimentoCaixa.Caixa = caixa;
                                    // The account comes from the configured change account, then
                                    // from the first caixa-type account. If neither exists, the
                                    // exception below leaves the catch block, which logs and
                                    // rethrows it.
                                    suprimentoCaixa.ContaCorrente = ContaCorrente.RecuperarContaConfiguradaTipoTroco(false);
                                    if (suprimentoCaixa.ContaCorrente == null)
                                    {
                                        suprimentoCaixa.ContaCorrente = ContaCorrente.RecuperarPrimeiraContaTipoCaixa();
                                    }

                                    // The check runs after both lookups, so the exception is
                                    // raised only when there is neither a configured change
                                    // account nor any caixa-type account.
                                    if (suprimentoCaixa.ContaCorrente == null)
                                    {
                                        throw new Exception("Não foi configurada no PFWin uma conta corrente referente a Suprimento!");
                                    }
                                    //------------------------------------------------------------------------------
                                    //Acessando dados da ECF antes do processamento do suprimento
                                    suprimentoCaixa.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                                    //------------------------------------------------------------------------------
                                    suprimentoCaixa.DataHoraCPU = DateTime.Now;
                                    suprimentoCaixa.Funcionario = responsavel;
                                    suprimentoCaixa.Valor = modalidadeCaixaAnterior.Valor;
                                    // The new modality copies the previous value under the inverse
                                    // type. It is added to the caixa's collection and linked to
                                    // the supply, so both refer to the same record.
                                    ModalidadeCaixa modalidadeCaixa = new ModalidadeCaixa()
                                    {
                                        Caixa = caixa,
                                        Valor = modalidadeCaixaAnterior.Valor,
                                        TipoModalidadeCaixa = tipoModalidadeCaixaTroco
                                    };
                                    // Adds the modality to the caixa, which was saved earlier. The
                                    // supply saved next points to it through ModalidadeCaixa.
                                    caixa.ModalidadesCaixa.Add(modalidadeCaixa);
                                    suprimentoCaixa.ModalidadeCaixa = modalidadeCaixa;
                                    //Faz truncamento do campo observacao, caso a descrição seja maior que 40 caracteres
                                    suprimentoCaixa.Observacao = Util.SubstringEx(modalidadeCaixa.TipoModalidadeCaixa.Descricao, 40);

                                    //Imprimir troco inicial do suprimento de troco no PDV (abertura de caixa)
                                    ComunicacaoECF.ImprimirSuprimento(suprimentoCaixa.Valor);

                                    // The supply is printed through the ECF before it is stored. A
                                    // failure in printing or in saving leaves the loop through the
                                    // catch block at the end.
                                    SalvarMovimentoCaixa(suprimentoCaixa, false);
                                }
                            }
                        }

                        // The drawer opens once after the loop, however many supplies were
                        // registered, and only when at least one was.
                        if (registrouSuprimentoTroco)
                        {
                            PDV.AbrirGavetaAberturaCaixaTrocoInicial();
                        }
                    }
                }
                #endregion
                //----------------------------------------------------------
                //Tratativa de finalização das medições físicas para a bomba
                if (PDV.VerificarPDVResponsavelMedicaoFisicaFechamento())
                {
                    // A value of 0 in MedicoesFisicaTrocaTurno means every turno asks for
                    // measurements. Any other value limits the request to that turno number.
                    int trocaTurnoMedicaoFisica = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MedicoesFisicaTrocaTurno));
                    // Mode 2 asks the user for tank measurements when the caixa opens. Other modes
                    // instead reuse measurements left pending by the previous caixa, as handled
                    // below.
                    if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModoMedicaoEncerranteCaixa)) == 2)
                    {
                        // Example: with a setting of 0, every opening asks; with 2, only opening
                        // turno 2 asks, and opening turno 1 or 3 does not.
                        if (trocaTurnoMedicaoFisica == 0 || trocaTurnoMedicaoFisica == turno)
                        {
                            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarMedicaoFisicaTanques();
                            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                            {
                                List<MedicaoFisica> medicoesFisicas = retorno.Conteudo as List<MedicaoFisica>;

                                Combustivel.FinalizarRegistroMedicoesFisicasTurno(caixa, medicoesFisicas);
                            }
                        }
                    }
                    // The pending measurements of the previous caixa are discarded in mode 2 and
                    // replicated into the new caixa in other modes. No previous caixa means
                    // nothing is done.
                    if (caixaAnterior != null)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando medições físicas realizadas");
                        // The profile is read again here, with the same test as above, to choose
                        // between discarding and replicating.
                        if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModoMedicaoEncerranteCaixa)) == 2)
                        {
                            Combustivel.DescartarMedicoesFisicasAguardandoAberturaTurnoParaReplicacao(caixaAnterior);
                        }
                        else
                        {
                            List<MedicaoFisica> listaDados = Combustivel.RecuperarMedicoesFisicasAguardandoAberturaTurnoParaReplicacao(caixaAnterior);
                            Combustivel.FinalizarRegistroMedicoesFisicasTurno(caixa, listaDados);
                        }
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }
                }
                //----------------------------------------------------------
                if (Sistema.NFCeAtiva)
                {
                    NFCe.VerificarNecessidadeTratamentoForcadoContingencias();
                }
                if (Sistema.RecargaCelularAtiva)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(@"Obtendo produtos disponíveis para Recarga de Celular");
                    // Pending top-ups are handled only when the available operations could be
                    // obtained. The status message is hidden in both cases.
                    if (RecargaCelular.ObterOperacoesDisponiveis())
                    {
                        RecargaCelular.TratarRecargasCelularAguardandoDesfazimento();
                    }
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }

                // The PAF file step runs only in the PDV application on the national standard
                // client version, not in PDA mode.
                if (Sistema.VersaoClientePadraoNacional && CacheDados.ExecutandoAplicativoPDV)
                {
                    Fiscal.TratarPendenciaEnvioArquivoPAF();
                }

                return caixa;
            }
            catch (Exception ex)
            {
                // Every failure in the opening sequence is written to the console and to the error
                // log with full details, then rethrown to the caller.
                string mensagemErro = Util.GetExceptionDetails(ex);
                Console.WriteLine(mensagemErro);
                Util.GerarLog(TiposLog.Erro, mensagemErro);
                throw ex;
            }
        }

        /// <summary>
        /// Obter tipo modalidade de caixa inversa para suprimentio e sangria no troco inicial
        /// </summary>
        /// <param name="tipoModalidadeCaixa">Tipo de modalidade de caixa</param>
        /// <returns>Tipo de modalidade de caixa inversa</returns>
        private static TipoModalidadeCaixa obterTipoModalidadeInversa(TipoModalidadeCaixa tipoModalidadeCaixa)
        {
            // Only three modality types have an inverse: ChequeDia, PagarCheque and ContasReceber.
            // Any other Id leaves idModalidadeCaixa at 0.
            int idModalidadeCaixa = 0;
            switch (tipoModalidadeCaixa.Id)
            {
                case (int)IdentificacoesModalidades.ChequeDia:
                    idModalidadeCaixa = (int)IdentificacoesModalidades.ChequeTroco;
                    break;
                case (int)IdentificacoesModalidades.PagarCheque:
                    idModalidadeCaixa = (int)IdentificacoesModalidades.PagarChequeTroco;
                    break;
                case (int)IdentificacoesModalidades.ContasReceber:
                    idModalidadeCaixa = (int)IdentificacoesModalidades.ContasReceberTroco;
                    break;
            }

            TipoModalidadeCaixa tipoModalidadeCaixaInversa = null;
            // When no mapping applied, the id is still 0, so no lookup is made and null is
            // returned. Abrir reads null as a modality to skip.
            if (idModalidadeCaixa > 0)
            {
                tipoModalidadeCaixaInversa = RecuperarTipoModalidadeCaixaPorId(idModalidadeCaixa, false);
            }

            return tipoModalidadeCaixaInversa;
        }

        private static List<DepositoCofre> obterDepositosSelecionadosBrinks(out Funcionario funcionarioAutorizador, out Usuario usuarioAutorizador, TiposPermissaoExclusaoDepositosCofre tipoPermissaoExclusao, bool exclusaoDepositos)
        {
            // Both out values start null. Only one of them is filled: the user when deleting
            // deposits, the employee otherwise. A filled value stays filled even if the method
            // later returns null.
            funcionarioAutorizador = null; usuarioAutorizador = null;
            RetornoComunicacaoUsuario retorno;

            //------------------------------------------------------
            //Solicitar identificação do funcionário ou usuário
            if (exclusaoDepositos)
            {
                PapeisUsuario papelUsuario;
                // The permission type chooses the role whose password can authorize deletion. Any
                // type other than Promotor, Supervisor or Gerente returns null without prompting.
                if (tipoPermissaoExclusao == TiposPermissaoExclusaoDepositosCofre.Promotor)
                {
                    papelUsuario = PapeisUsuario.PromotorVendas;
                }
                else if (tipoPermissaoExclusao == TiposPermissaoExclusaoDepositosCofre.Supervisor)
                {
                    papelUsuario = PapeisUsuario.Supervisor;
                }
                else if (tipoPermissaoExclusao == TiposPermissaoExclusaoDepositosCofre.Gerente)
                {
                    papelUsuario = PapeisUsuario.Gerente;
                }
                else
                {
                    return null;
                }

                // A null user means the password release failed or was cancelled. A successful
                // release is recorded in the audit trail under that user's Id before any deposit
                // is read.
                usuarioAutorizador = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Exclusão de depósitos dos cofres Brinks", papelUsuario);
                if (usuarioAutorizador == null)
                {
                    return null;
                }
                else
                {
                    Auditoria.Registrar("Autorizada a exclusão de depósito(s) realizado(s) no cofre Brinks", OperacoesTrilhaAuditoria.Exclusao, usuarioAutorizador.Id);
                }
            }
            else
            {
                // For posting withdrawals, an employee identification is asked for instead of a
                // password release. Any result other than OK returns null.
                retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");
                if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                {
                    return null;
                }
                funcionarioAutorizador = (Funcionario)retorno.Conteudo;
            }
            //------------------------------------------------------


            //------------------------------------------------------
            //Verificar configuração de usuário e senha de acesso ao cofre Brinks
            if (Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsuarioBrinks)))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O usuário de acesso ao sistema Brinks não foi configurado.\r\nNão será possível consultar os depósitos realizados.", TiposMensagem.Alerta);
                return null;
            }

            if (Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaBrinks)))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A senha de acesso ao sistema Brinks não foi configurado.\r\nNão será possível consultar os depósitos realizados.", TiposMensagem.Alerta);
                return null;
            }
            //------------------------------------------------------

            //Recuperar os dados dos depósitos realizados pelos cofres
            string numeroSerialCofre = DepositoCofre.ObterNumeroSerialCofre();
            // An empty serial number returns null with no message shown by this method.
            if (Util.IsNullOrTrimEmpty(numeroSerialCofre))
            {
                return null;
            }

            // Deposits not yet sent are fetched, stored locally and then confirmed using the
            // IdTransacao of the first one. The confirmation is done only when at least one
            // deposit came back.
            List<DepositoCofre> depositosBrinks = DepositoCofre.ObterDepositosDetalhadosNaoEnviados(numeroSerialCofre);
            if (depositosBrinks != null && depositosBrinks.Count > 0)
            {
                DepositoCofre.SalvarListaDepositos(depositosBrinks);
                DepositoCofre.ConfirmarDepositos(depositosBrinks[0].IdTransacao);
            }

            // The list offered to the user is read again from the deposits that have no withdrawal
            // yet, so it includes the ones just stored above.
            depositosBrinks = DepositoCofre.ObterDepositosCofreSemSangria(numeroSerialCofre);
            if (depositosBrinks == null || depositosBrinks.Count == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum depósito foi encontrado.");
                return null;
            }
            //-------------------------------------------------------

            //Selecionar dados de depósitos realizados - lançamento da(s) sangria(s)
            bool solicitarNovamente = false, cancelar = false;
            List<DepositoCofre> depositosNFiscal = null;
            // The grid is shown again for as long as the user confirms with no deposit selected.
            // Cancelling or closing the grid exits the loop and returns null.
            do
            {
                solicitarNovamente = false;
                cancelar = false;

                List<ColunaGridSelecao> colunasGrid = new List<ColunaGridSelecao>();
                colunasGrid.Add(
                    new ColunaGridSelecao()
                    {
                        Descricao = "Cofre",
                        Propriedade = "NumeroSerialCofre",
                        TipoCampo = TiposCampoPesquisa.Texto,
                        LarguraMinima = 100
                    });
                colunasGrid.Add(
                    new ColunaGridSelecao()
                    {
                        Descricao = "Funcionário",
                        Propriedade = "NomeFuncionario",
                        TipoCampo = TiposCampoPesquisa.Texto,
                        LarguraMinima = 170
                    });
                colunasGrid.Add(
                    new ColunaGridSelecao()
                    {
                        Descricao = "Nº Recibo",
                        Propriedade = "NumeroRecibo",
                        TipoCampo = TiposCampoPesquisa.Numerico,
                        LarguraMinima = 65
                    });
                colunasGrid.Add(
                    new ColunaGridSelecao()
                    {
                        Descricao = "Data",
                        Propriedade = "DataHoraDeposito",
                        TipoCampo = TiposCampoPesquisa.Data,
                        LarguraMinima = 70
                    });
                colunasGrid.Add(
                    new ColunaGridSelecao()
                    {
                        Descricao = "Turno",
                        Propriedade = "Turno",
                        TipoCampo = TiposCampoPesquisa.Numerico,
                        LarguraMinima = 65
                    });
                colunasGrid.Add(
                    new ColunaGridSelecao()
                    {
                        Descricao = "Hora",
                        Propriedade = "DataHoraDeposito",
                        TipoCampo = TiposCampoPesquisa.Hora,
                        LarguraMinima = 50
                    });
                colunasGrid.Add(
                    new ColunaGridSelecao()
                    {
                        Descricao = "Valor (R$)",
                        Propriedade = "Valor",
                        TipoCampo = TiposCampoPesquisa.Moeda,
                        LarguraMinima = 65
                    });
                string tituloQuestao;
                if (exclusaoDepositos)
                {
                    tituloQuestao = "Selecione o(s) depósito(s) para exclusão";
                }
                else
                {
                    tituloQuestao = "Selecione o(s) depósito(s) para lançamento da(s) sangria(s)";
                }

                // The trailing true argument makes the grid return a List<object> of the chosen
                // rows, which is cast below.
                retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Depósitos Realizados", colunasGrid, depositosBrinks, tituloQuestao, true);

                if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                {
                    cancelar = true;
                    break;
                }

                // Each selected row is cast to DepositoCofre. Rows of any other type would make
                // the cast throw.
                depositosNFiscal = (retorno.Conteudo as List<object>).Cast<DepositoCofre>().ToList<DepositoCofre>();

                // An empty selection shows a message and sets solicitarNovamente, so the grid
                // opens again instead of returning an empty list.
                if (Util.IsNullOrEmpty(depositosNFiscal))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum depósito foi selecionado");
                    solicitarNovamente = true;
                }
            }
            while (solicitarNovamente);

            // cancelar is set only by the break above, so the list is returned only after an OK
            // with at least one deposit selected.
            if (cancelar)
            {
                return null;
            }

            return depositosNFiscal;
        }

        #endregion

        #endregion
    }
}
