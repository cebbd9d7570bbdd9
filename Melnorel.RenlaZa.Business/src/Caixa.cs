/*
 * Loads shift records (Data.Caixa) through NHibernate criteria, opens the next shift of a
 * terminal, and drives the related operator dialogs. Lookup methods pick the newest shift by
 * ordering on DataMovimento and then Turno, and either project a few columns into a detached
 * object or load a whole object tree through DAO helpers. Opening a shift saves the new record
 * first, then carries positive balances of the previous closed shift into it as supply entries,
 * registers tank measurements, and runs start-up checks for other modules. The static
 * caixaAbertoPeloPaa flag links AbrirProximoTurno to Abrir, so the former must set it before
 * calling the latter. Safe deposits are synced and then offered in a multi-select grid for
 * withdrawal or deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Transform;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Windows.Media;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        /// <summary>
        /// Shared by all calls: AbrirProximoTurno writes it just before calling Abrir, and Abrir
        /// reads it at the end and resets it to false, so a direct call to Abrir normally sees
        /// false.
        /// </summary>
        static private bool caixaAbertoPeloPaa;

        /// <summary>
        /// Returns the newest shift of one terminal. When the PDA application is running, both
        /// arguments are ignored and the call goes to the session overload, which searches across
        /// all terminals and loads the full object.
        /// </summary>
        public static Data.Caixa RecuperarUltimoCaixa(short numeroPDV,bool recuperarApenasPropriedadesPrincipais)
        {
            if (CacheDados.ExecutandoAplicativoPDA)
                return RecuperarUltimoCaixa(Sistema.Sessao);
            else
            {
                // Clears the session so the query reads current rows rather than entities already
                // cached in it.
                DAO.LimparSessaoAcessoBancoDados();

                // The subquery yields only the Id of the newest shift. It orders by DataMovimento
                // descending, then Turno descending, and keeps one row, so for two shifts on the
                // same day with turns 1 and 2, turn 2 wins. Keeping the selection in a subquery
                // lets the outer criteria add projections or fetch modes without disturbing that
                // ordering.
                DetachedCriteria dc = DetachedCriteria.For<Data.Caixa>()
                    .Add(Restrictions.Eq("PDV.Id", (int)numeroPDV))
                    .AddOrder(Order.Desc("DataMovimento"))
                    .AddOrder(Order.Desc("Turno"))
                    .SetMaxResults(1)
                    .SetProjection(Extensions.SetAlias("Id"));

                ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Caixa>()
                    .Add(Subqueries.PropertyEq("Id", dc));
                
                // Light mode reads just four columns. AliasToBeanResultTransformer fills a new
                // Data.Caixa with them and leaves its collections and other properties at their
                // defaults.
                if (recuperarApenasPropriedadesPrincipais)
                {
                    criteria.SetProjection(
                        Extensions.SetAlias("Id"),
                        Extensions.SetAlias("DataMovimento"),
                        Extensions.SetAlias("Turno"),
                        Extensions.SetAlias("StatusNumerico"));

                    criteria.SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Caixa)));

                    Data.Caixa caixaRetorno = criteria.UniqueResult<Data.Caixa>();

                    Sistema.Sessao.Evict(caixaRetorno);

                    return caixaRetorno;
                }
                else if (DAO.LazyLoad)
                {
                    // With lazy loading on, the global ForcarUnproxy flag is raised only around
                    // this call, so the DAO helper replaces proxies down to depth 10. It is
                    // lowered right after, even when the call throws, so later loads keep their
                    // normal behaviour.
                    CacheDados.ForcarUnproxy = true;
                    try
                    {
                        return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteria, 10);
                    }
                    finally
                    {
                        CacheDados.ForcarUnproxy = false;
                    }
                }
                else
                {
                    // Without lazy loading, both collections are fetched eagerly in the same query
                    // and the tree is unproxied only to depth 3.
                    criteria.SetFetchMode("ResponsaveisCaixa", FetchMode.Eager);
                    criteria.SetFetchMode("ModalidadesCaixa", FetchMode.Eager);
                    return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteria, 3);
                }
            }
        }

        /// <summary>
        /// Lists up to quantidadeRegistros closed shifts of one terminal, newest first by date and
        /// then turn. Open shifts are excluded, so the list only holds finished shifts.
        /// </summary>
        public static List<Data.Caixa> RecuperarUltimosCaixas(short numeroPDV, int quantidadeRegistros)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Caixa>()
                .Add(Restrictions.Eq("PDV.Id", (int)numeroPDV))
                .Add(Restrictions.Eq("StatusNumerico", (short)TiposStatusCaixa.Fechado))
                .AddOrder(Order.Desc("DataMovimento"))
                .AddOrder(Order.Desc("Turno"))
                .SetMaxResults(quantidadeRegistros);

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteria,0);
        }

        /// <summary>
        /// Default form: clears the session and loads the full newest shift of any terminal.
        /// </summary>
        public static Data.Caixa RecuperarUltimoCaixa(ISession sessao)
        {
            return RecuperarUltimoCaixa(sessao, true, false);
        }

        /// <summary>
        /// Uses the same selection as the terminal overload but has no PDV filter, so it returns
        /// the newest shift across all terminals. Passing false for limparSessao lets a caller keep
        /// its session contents.
        /// </summary>
        public static Data.Caixa RecuperarUltimoCaixa(ISession sessao, bool limparSessao, bool recuperarApenasPropriedadesPrincipais)
        {
            if (limparSessao)
                DAO.LimparSessaoAcessoBancoDados(sessao);

            DetachedCriteria dc = DetachedCriteria.For<Data.Caixa>()
                .AddOrder(Order.Desc("DataMovimento"))
                .AddOrder(Order.Desc("Turno"))
                .SetMaxResults(1)
                .SetProjection(Extensions.SetAlias("Id"));

            ICriteria criteria = sessao.CreateCriteria<Data.Caixa>()
                .Add(Subqueries.PropertyEq("Id", dc));

            if (recuperarApenasPropriedadesPrincipais)
            {
                criteria.SetProjection(
                    Extensions.SetAlias("Id"),
                    Extensions.SetAlias("DataMovimento"),
                    Extensions.SetAlias("Turno"),
                    Extensions.SetAlias("StatusNumerico"));

                criteria.SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Caixa)));

                Data.Caixa caixaRetorno = criteria.UniqueResult<Data.Caixa>();

                Sistema.Sessao.Evict(caixaRetorno);

                return caixaRetorno;
            }
            else if (DAO.LazyLoad)
            {
                CacheDados.ForcarUnproxy = true;
                try
                {
                    return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(sessao, criteria, 10);
                }
                finally
                {
                    CacheDados.ForcarUnproxy = false;
                }
            }
            else return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(sessao, criteria, 3);
        }

        /// <summary>
        /// Lets the operator pick one of the last 200 closed shifts of this terminal and reprints
        /// its stored closing report under a reprint header. The width defaults to 48 columns and
        /// is replaced by the fiscal printer's column count when a printer is connected, so
        /// centered lines match the paper.
        /// </summary>
        public static void GerarRelatorioUltimosCaixas()
        {
            int numeroColunasImpressao = 48;
            Sistema.VerificarComunicacaoImpressora();
            if (Sistema.ExisteImpressoraConectada)
                numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando últimos caixas");
            List<Data.Caixa> ultimosCaixas = RecuperarUltimosCaixas(Sistema.NumeroTerminal,200);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            List<ColunaGridSelecao> dadosgrid = new List<ColunaGridSelecao>();
            dadosgrid.Add(new ColunaGridSelecao() { Descricao = "Data Mov.", Propriedade = "DataMovimento", LarguraMinima = 75, TipoCampo = TiposCampoPesquisa.Data });
            dadosgrid.Add(new ColunaGridSelecao() { Descricao = "Turno", Propriedade = "Turno", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Inteiro });

            // The grid returns the chosen Data.Caixa in Conteudo. Any result other than OK ends
            // the method without output.
            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Relatório de Caixa", dadosgrid, ultimosCaixas, "Selecione a data/turno:");
            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
            {
                Data.Caixa caixaSelecionado = (Data.Caixa)retorno.Conteudo;

                string textoRelatorioFechamento = string.Empty;
                textoRelatorioFechamento += "\r\n";
                textoRelatorioFechamento += Util.CentralizarTexto(">>>  REIMPRESSAO DE RELATORIO DE CAIXA  <<<", numeroColunasImpressao);
                textoRelatorioFechamento += "\r\n\r\n";
                textoRelatorioFechamento += string.Format("Reimpresso em {0:dd/MM/yyyy} as {0:HH:mm} hs", DateTime.Now);
                textoRelatorioFechamento += "\r\n";
                textoRelatorioFechamento += "\r\n";
                // A full line of asterisks, centered at the column width, separates the reprint
                // header from the stored report text.
                textoRelatorioFechamento += Util.CentralizarTexto("*", numeroColunasImpressao, '*');
                textoRelatorioFechamento += "\r\n";
                textoRelatorioFechamento += caixaSelecionado.RelatorioFechamento;
                // With a printer, the operator chooses option 1 (screen) or 2 (print), and
                // cancelling aborts. Without one, the report always goes to the screen. Courier
                // New is fixed-width, so the column layout of the report stays aligned on screen.
                if (Sistema.ExisteImpressoraConectada)
                {
                    int idTipoImpressaoRelatorioCaixa = 1;
                    if (Sistema.ExisteImpressoraConectada)
                    {
                        List<ItemListaOpcoes> listaOpcoesRelatorio = new List<ItemListaOpcoes>();
                        listaOpcoesRelatorio.Add(new ItemListaOpcoes(1, "Apresentar na tela"));
                        listaOpcoesRelatorio.Add(new ItemListaOpcoes(2, "Imprimir"));

                        RetornoComunicacaoUsuario retornoTipoRelatorio = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Opções", listaOpcoesRelatorio, true, true);
                        if (retornoTipoRelatorio.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                            return;

                        idTipoImpressaoRelatorioCaixa = (retornoTipoRelatorio.Conteudo as ItemListaOpcoes).Id;
                    }

                    if (idTipoImpressaoRelatorioCaixa == 1)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(textoRelatorioFechamento, TiposMensagem.Alerta, "Relatório de caixa", new FontFamily("Courier New"));
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de fechamento de caixa");
                        ComunicacaoECF.ImprimirRelatorioGerencial(textoRelatorioFechamento);
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }
                }
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(textoRelatorioFechamento, TiposMensagem.Alerta, "Relatório de caixa",new FontFamily("Courier New"));
            }
        }

        /// <summary>
        /// Finds the shift of a given terminal, date and turn after clearing the session. Only the
        /// date part is compared, matching the midnight DataMovimento that Abrir stores. The object
        /// tree is unproxied to depth 2.
        /// </summary>
        internal static Data.Caixa RecuperarCaixa(short pdvBico, DateTime dataMovimento, short turno)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Caixa>()
                .Add(Restrictions.Eq("PDV.Id", (int)pdvBico))
                .Add(Restrictions.Eq("DataMovimento", dataMovimento.Date))
                .Add(Restrictions.Eq("Turno", turno))
                .SetMaxResults(1);

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteria, 2);
        }

        /// <summary>
        /// Returns the highest turn recorded for the terminal on that date, using a MAX projection.
        /// </summary>
        public static short ObterUltimoTurno(DateTime data, short numeroPDV)
        {
           return Sistema.Sessao.CreateCriteria<Data.Caixa>()
                .SetProjection(Projections.Max("Turno"))
                .Add(Restrictions.Eq("PDV.Id", (int)numeroPDV))
                .Add(Restrictions.Eq("DataMovimento", data.Date)).UniqueResult<short>();
        }

        /// <summary>
        /// The next turn is the highest turn plus one, so turns 1 to 3 recorded give 4. Unlike
        /// RecuperaProximoTurno, it applies no upper limit.
        /// </summary>
        public static short ObterProximoTurno(DateTime data, short numeroPDV)
        {
            return (short)(ObterUltimoTurno(data, numeroPDV) + 1);
        }

        /// <summary>
        /// Turns are valid from 1 to 10 inclusive, the same ceiling that RecuperaProximoTurno
        /// enforces.
        /// </summary>
        public static bool ValidarTurno(short numeroTurno)
        {
            if (numeroTurno < 1 || numeroTurno > 10)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Looks at the shift with the highest turn for the terminal on that date. No shift gives
        /// turn 1; turn 10 throws because no turn is left that day; otherwise it returns the next
        /// number, so a last turn of 4 gives 5.
        /// </summary>
        public static short RecuperaProximoTurno(short numPdv, DateTime data)
        {
            Data.Caixa caixa = Sistema.Sessao.QueryOver<Data.Caixa>().Where(i => i.DataMovimento == data.Date && i.PDV.Id == numPdv).OrderBy(i => i.Turno).Desc.Take(1).SingleOrDefault();

            if (caixa == null)
            {
                return 1;
            }
            else
            {
                if (caixa.Turno == 10)
                {
                    throw new Exception("Não há turno disponível para o dia: " + data);
                }
                else
                {
                    return (short)(caixa.Turno + 1);
                }
            }
        }

        /// <summary>
        /// Computes the next free turn for the date and opens it. The PAA flag goes into the static
        /// field because Abrir has no parameter for it.
        /// </summary>
        public static Data.Caixa AbrirProximoTurno(short numeroPDV, DateTime data, Data.Funcionario responsavel, Data.Caixa caixaAnterior, bool aberturaCaixaPaa = false)
        {
            caixaAbertoPeloPaa = aberturaCaixaPaa;
            try
            {
                return Caixa.Abrir(numeroPDV, data, RecuperaProximoTurno(numeroPDV, data), responsavel, caixaAnterior);
            }
            finally
            {
                caixaAbertoPeloPaa = false;
            }
        }

        /// <summary>
        /// Builds and saves an open shift with the given employee as its first responsible, then
        /// carries balances over from the previous shift, handles tank measurements and runs module
        /// start-up checks. Any exception is logged with its details and rethrown.
        /// </summary>
        public static Data.Caixa Abrir(short numeroPDV, DateTime data, short turno, Data.Funcionario responsavel, Data.Caixa caixaAnterior)
        {
            try
            {
                Data.Caixa caixa = new Data.Caixa();
                caixa.PDV = new Data.PDV() { Id = numeroPDV };
                caixa.DataMovimento = data.Date;
                caixa.Turno = turno;
                caixa.Status = TiposStatusCaixa.Aberto;
                caixa.DataHoraAberturaCPU = DateTime.Now;
                caixa.VersaoSistema = Sistema.Versao.ToString();
                caixa.ResponsaveisCaixa.Add(new CaixaResponsavel() { Caixa = caixa, Funcionario = responsavel, DataHoraEntradaCPU = DateTime.Now });

                // The new shift is saved before the carry-over so the supply entries created below
                // can reference it.
                DAO.Salvar(caixa);

                // Carry-over only happens when the previous shift is closed and at most two days
                // older, comparing date parts only. A previous shift two days earlier qualifies;
                // one three days earlier does not.
                if (caixaAnterior != null && caixaAnterior.Status == TiposStatusCaixa.Fechado)
                {
                    DateTime dataComparacao = data.Date;
                    if (dataComparacao.Subtract(caixaAnterior.DataMovimento.Date).Days <= 2)
                    {
                        bool gerouCaixaInverso = false;
                        // Each modality with a positive value and a mapped inverse type becomes
                        // one supply entry in the new shift. CARTACREDITO modalities, zero or
                        // negative values, and unmapped types are skipped.
                        foreach (ModalidadeCaixa resumoCaixa in caixaAnterior.ModalidadesCaixa)
                        {
                            if (resumoCaixa.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.CARTACREDITO || resumoCaixa.Valor <= 0)
                                continue;

                            TipoModalidadeCaixa tipoModalidadeInversa = obterTipoModalidadeInversa(resumoCaixa.TipoModalidadeCaixa);
                            if (tipoModalidadeInversa == null)
                                continue;

                            gerouCaixaInverso = true;

                            // The account is the change-configured account, or else the first
                            // cash-type account. If both are missing, opening stops with an
                            // exception, and by then the shift itself has already been saved.
                            Suprimento suprimento = new Suprimento()
                            {
                                Caixa = caixa,
                                ContaCorrente = ContaCorrente.RecuperarContaConfiguradaTipoTroco(false)
                            };

                            if (suprimento.ContaCorrente == null)
                                suprimento.ContaCorrente = ContaCorrente.RecuperarPrimeiraContaTipoCaixa();
                            if (suprimento.ContaCorrente == null)
                                throw new Exception("Não foi configurada no PFWin uma conta corrente referente a Suprimento!");

                            suprimento.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                            suprimento.DataHoraCPU = DateTime.Now;
                            suprimento.Funcionario = responsavel;
                            suprimento.Valor = resumoCaixa.Valor;

                            // The new modality repeats the previous value under the inverse type
                            // and is linked to both the new shift and the supply entry.
                            ModalidadeCaixa modalidadeCaixa = new ModalidadeCaixa()
                            {
                                Caixa = caixa,
                                Valor = resumoCaixa.Valor,
                                TipoModalidadeCaixa = tipoModalidadeInversa
                            };
                            caixa.ModalidadesCaixa.Add(modalidadeCaixa);

                            suprimento.ModalidadeCaixa = modalidadeCaixa;
                            // The type description is cut to 40 characters for the note field.
                            suprimento.Observacao = Util.SubstringEx(modalidadeCaixa.TipoModalidadeCaixa.Descricao, 40);

                            // Each entry is printed as a supply on the fiscal printer and then
                            // saved through SalvarMovimentoCaixa.
                            ComunicacaoECF.ImprimirSuprimento(suprimento.Valor);

                            Caixa.SalvarMovimentoCaixa(suprimento,false);
                        }

                        // The drawer opens once, after all entries, and only if at least one entry
                        // was created.
                        if (gerouCaixaInverso)
                            PDV.AbrirGavetaAberturaCaixaTrocoInicial();
                    }
                }

                // Measurement handling runs only on the terminal responsible for physical
                // measurements at closing.
                if (PDV.VerificarPDVResponsavelMedicaoFisicaFechamento())
                {
                    int perfilTurnoRegistroCombustivelAberturaFechamento = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TURNO_REGISTRO_COMBUSTIVEL_ABERTURA_FECHAMENTO));
                    // In measurement mode 2, the operator is asked for tank measurements when the
                    // turn profile is 0 (any turn) or equals the turn being opened. For example, a
                    // profile of 3 prompts only when turn 3 is opened.
                    if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MODO_ABERTURA_FUTURA_MEDICAO_FISICA_TANQUES)) == 2 &&                          
                        (perfilTurnoRegistroCombustivelAberturaFechamento == 0 || perfilTurnoRegistroCombustivelAberturaFechamento == turno))
                    {
                        RetornoComunicacaoUsuario retornoSolicitacaoMedicoesFisicas = CacheDados.ComunicacaoUsuario.SolicitarMedicaoFisicaTanques();
                        if (retornoSolicitacaoMedicoesFisicas.Resultado == TiposRetornoComunicacaoUsuario.OK)
                        {
                            List<MedicaoFisica> medicoesFisicasInformadas = retornoSolicitacaoMedicoesFisicas.Conteudo as List<MedicaoFisica>;
                            Combustivel.FinalizarRegistroMedicoesFisicasTurno(caixa, medicoesFisicasInformadas);
                        }
                    }

                    // Registra nas medidas físicas a data e o caixa em que as mesmas foram realizadas.
                    // [Apenas medidas que foram feitas através do controle de inclusão automática de medidas físicas.
                    // Caso contrário, elas já devem ter sido armazenadas no método acima]
                    if (caixaAnterior != null)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando medições físicas realizadas");
                        // In mode 2, the pending measurements of the previous shift are discarded,
                        // since the prompt above already collected measurements. In other modes,
                        // they are fetched and registered on the new shift.
                        if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MODO_ABERTURA_FUTURA_MEDICAO_FISICA_TANQUES)) == 2)
                        {
                            Combustivel.DescartarMedicoesFisicasAguardandoAberturaTurnoParaReplicacao(caixaAnterior);
                        }
                        else
                        {
                            List<MedicaoFisica> medicoesFisicasInformadas = Combustivel.RecuperarMedicoesFisicasAguardandoAberturaTurnoParaReplicacao(caixaAnterior);
                            Combustivel.FinalizarRegistroMedicoesFisicasTurno(caixa, medicoesFisicasInformadas);
                        }

                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }
                }

                // Once the shift exists, other modules run their start-up checks: contingency
                // handling, and loading mobile recharge offers. Pending recharges are undone only
                // if the offers loaded. Pending PAF file submission runs only in the PDV
                // application.
                if (Sistema.NFCeAtiva)
                    NFCe.VerificarNecessidadeTratamentoForcadoContingencias();

                if(Sistema.RecargaCelularAtiva)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo produtos disponíveis para Recarga de Celular");
                    if(RecargaCelular.ObterOperacoesDisponiveis())
                        RecargaCelular.TratarRecargasCelularAguardandoDesfazimento();

                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }

                if (Sistema.VersaoClientePadraoNacional && CacheDados.ExecutandoAplicativoPDV)
                    Fiscal.TratarPendenciaEnvioArquivoPAF();

                // Only openings started through AbrirProximoTurno with the PAA flag update
                // Sistema.UltimoCaixa. The flag is cleared here so the next opening starts from
                // false.
                if (caixaAbertoPeloPaa)
                {
                    Sistema.UltimoCaixa = caixa;
                    caixaAbertoPeloPaa = false;
                }

                return caixa;
            }
            catch (Exception ex)
            {
                // Details go to the console and to the bug log before the exception is rethrown to
                // the caller.
                string msgEx = Util.GetExceptionDetails(ex);
                Console.WriteLine(msgEx);
                Util.GerarLog(TiposLog.Debug, msgEx);
                throw ex;
            }
        }

        /// <summary>
        /// Maps a modality type id to its inverse id: 2 to 1, 4 to 3, and 7 to 6. Any other id
        /// yields null, which makes Abrir skip that balance. A mapped type is loaded by its id.
        /// </summary>
        static TipoModalidadeCaixa obterTipoModalidadeInversa(TipoModalidadeCaixa tipoModalidadeCaixa)
        {
            int id = 0;

            switch (tipoModalidadeCaixa.Id)
            {
                case 2: id = 1; break;
                case 4: id = 3; break;
                case 7: id = 6; break;
            }

            TipoModalidadeCaixa tipoInverso = null;
            if (id > 0)
                tipoInverso = RecuperarTipoModalidadeCaixaPorId(id, false);

            return tipoInverso;
        }

        /// <summary>
        /// Authorizes the operation, syncs safe deposits, and returns the ones the operator picks.
        /// It returns null on any refusal, missing setting, empty list or cancel. Deletion needs
        /// password approval from a role chosen by tipoPermissaoExclusao and is audited; withdrawal
        /// only needs an employee to identify themselves. Both out parameters start as null, and
        /// only the one for the chosen path is filled.
        /// </summary>
        private static List<Data.DepositoCofre> obterDepositosSelecionadosBrinks(out Data.Funcionario funcionarioAutorizador, out Data.Usuario usuarioAutorizador, TiposPermissaoExclusaoDepositosCofre tipoPermissaoExclusao, bool exclusaoDepositos)
        {
            funcionarioAutorizador = null;
            usuarioAutorizador = null;

            if (exclusaoDepositos)
            {
                PapeisUsuario papel;
                // Permission types other than the three mapped roles return null without asking
                // for a password.
                if (tipoPermissaoExclusao == TiposPermissaoExclusaoDepositosCofre.Gerente) papel = PapeisUsuario.Gerente;
                else if (tipoPermissaoExclusao == TiposPermissaoExclusaoDepositosCofre.Supervisor) papel = PapeisUsuario.Supervisor;
                else if (tipoPermissaoExclusao == TiposPermissaoExclusaoDepositosCofre.ENCARREGADO) papel = PapeisUsuario.Encarregado;
                else return null;

                usuarioAutorizador = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Exclusão de depósitos dos cofres Brinks", papel);
                if (usuarioAutorizador == null) return null;

                Auditoria.Registrar("Autorizada a exclusão de depósito(s) realizado(s) no cofre Brinks", OperacoesTrilhaAuditoria.Liberada, usuarioAutorizador.Id);
            }
            else
            {
                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");
                if ((int)retorno.Resultado != (int)TiposRetornoComunicacaoUsuario.OK) return null;

                funcionarioAutorizador = (Data.Funcionario)retorno.Conteudo;
            }

            // The access user and password for the deposit service must both be configured before
            // the safe is queried.
            if (Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BRINKS_USUARIO_ACESSO)))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O usuário de acesso ao sistema Brinks não foi configurado." +
                    "\r\nNão será possível consultar os depósitos realizados.", TiposMensagem.Erro);
                return null;
            }

            if (Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BRINKS_SENHA_ACESSO)))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A senha de acesso ao sistema Brinks não foi configurado." +
                    "\r\nNão será possível consultar os depósitos realizados.", TiposMensagem.Erro);
                return null;
            }

            // A blank serial number ends the method without any message.
            string numeroSerialCofre = DepositoCofre.ObterNumeroSerialCofre();

            if (Util.IsNullOrTrimEmpty(numeroSerialCofre)) return null;

            // Deposits not yet sent are first stored locally and confirmed using the transaction
            // id of the first one, so the list below includes them.
            List<Data.DepositoCofre> depositos = DepositoCofre.ObterDepositosDetalhadosNaoEnviados(numeroSerialCofre);
            if (depositos != null && depositos.Count > 0)
            {
                DepositoCofre.SalvarListaDepositos(depositos);
                DepositoCofre.ConfirmarDepositos(depositos[0].IdTransacao);
            }

            // Only deposits not yet linked to a withdrawal are offered.
            depositos = DepositoCofre.ObterDepositosCofreSemSangria(numeroSerialCofre);
            if (depositos == null || depositos.Count == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum depósito foi encontrado.");
                return null;
            }

            bool selecionouTodosRegistros = false;
            bool cancelar = false;
            List<Data.DepositoCofre> depositosSelecionados = null;

            // The grid allows multiple selection. An empty selection shows a message and shows the
            // grid again; any result other than OK cancels and returns null.
            do
            {
                selecionouTodosRegistros = false;
                cancelar = false;

                List<ColunaGridSelecao> dadosVisivelGrid = new List<ColunaGridSelecao>();
                dadosVisivelGrid.Add(new ColunaGridSelecao() { Descricao = "Cofre", Propriedade = "NumeroSerialCofre", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 100 });
                dadosVisivelGrid.Add(new ColunaGridSelecao() { Descricao = "Funcionário", Propriedade = "NomeFuncionario", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 170 });
                dadosVisivelGrid.Add(new ColunaGridSelecao() { Descricao = "Nº Recibo", Propriedade = "NumeroRecibo", TipoCampo = TiposCampoPesquisa.Inteiro, LarguraMinima = 65 });
                dadosVisivelGrid.Add(new ColunaGridSelecao() { Descricao = "Data", Propriedade = "DataHoraDeposito", TipoCampo = TiposCampoPesquisa.Data, LarguraMinima = 70 });
                dadosVisivelGrid.Add(new ColunaGridSelecao() { Descricao = "Turno", Propriedade = "Turno", TipoCampo = TiposCampoPesquisa.Inteiro, LarguraMinima = 65 });
                dadosVisivelGrid.Add(new ColunaGridSelecao() { Descricao = "Hora", Propriedade = "DataHoraDeposito", TipoCampo = TiposCampoPesquisa.Hora, LarguraMinima = 50 });
                dadosVisivelGrid.Add(new ColunaGridSelecao() { Descricao = "Valor (R$)", Propriedade = "Valor", TipoCampo = TiposCampoPesquisa.Decimal, LarguraMinima = 65 });

                string textoExplicacao;
                if (exclusaoDepositos) textoExplicacao = "Selecione o(s) depósito(s) para exclusão";
                else textoExplicacao = "Selecione o(s) depósito(s) para lançamento da(s) sangria(s)";

                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Depósitos Realizados", dadosVisivelGrid, depositos, textoExplicacao, true);
                if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                {
                    cancelar = true;
                    break;
                }

                // Multi-select returns a List<object>, which is cast here to deposits.
                depositosSelecionados = (retorno.Conteudo as List<object>).Cast<Data.DepositoCofre>().ToList();
                if (Util.IsNullOrEmpty(depositosSelecionados))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum depósito foi selecionado");
                    selecionouTodosRegistros = true;
                }
            }
            while (selecionouTodosRegistros);

            if (cancelar)
                return null;

            return depositosSelecionados;
        }
    }
}
