/*
 * Keeps fuel stock data for tanks and nozzles. It reads stock through the database functions
 * usp_estoque_combustivel and USP_ESTOQUE_TANQUE_COMB, and it rebuilds each tank's stock
 * calculation base from its latest physical measurement plus the purchases made since. It also
 * creates or updates one movement row per nozzle and shift. Opening a cash register first
 * recalculates every tank's base and then writes the nozzle movement rows; closing one queues the
 * deletion of old rows and clears their open flag. Some methods only build SQL text or ComandoBD
 * entries, which callers run later in a transaction, and every query goes through the shared
 * Sistema.Sessao.
 */
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Holds only static members. It shares its name with the Data.EstoqueTanqueCombustivel row
    /// type, so that type is always written here with its namespace prefix.
    /// </summary>
    public class EstoqueTanqueCombustivel
    {
        #region "Métodos p/ Consultar Estoques de Combustíveis em Tanques Virtuais (com base em Vendas em Bicos)"

        /// <summary>
        /// Returns the stock of the fuel held in the nozzle's tank, rounded to 3 decimals. The
        /// value is the sum of all rows the stock function returns for that fuel, not just this
        /// tank. It returns 0 when the nozzle still has no tank, or the tank has no fuel, after
        /// reloading.
        /// </summary>
        public static double ConsultarEstoqueAtualCombustivel(Data.Bico bico)
        {
            if (bico.Tanque == null || bico.Tanque.Id <= 0)
            {
                // The nozzle may arrive without a usable tank reference, so it is reloaded by id.
                // Only the local parameter is replaced; the object the caller passed is left as it
                // was.
                bico = DAO.RecuperarUnico<Data.Bico>(bico.Id);
                if (bico.Tanque == null || bico.Tanque.Id <= 0)
                    return 0;

            }

            if (bico.Tanque.Combustivel == null || bico.Tanque.Combustivel.Id <= 0)
            {
                // Unlike the reload above, this assigns the reloaded tank to the nozzle's Tanque
                // property, so the nozzle object in hand is changed.
                bico.Tanque = DAO.RecuperarUnico<Tanque>(bico.Tanque.Id);
                if (bico.Tanque.Combustivel == null || bico.Tanque.Combustivel.Id <= 0)
                    return 0;
            }

            return Math.Round(recuperarQuantidadeEstoqueCombustivel(bico.Tanque.Combustivel.Id), 3);
        }

        /// <summary>
        /// Builds an UPDATE that adds qtdAfericao to the accumulated calibration quantity of the
        /// nozzle's movement rows still flagged with the register open. The value goes through
        /// Util.ToString with the "0.000" pattern and a '.' separator, so a 1.5 calibration turns a
        /// stored 10 into 11.5.
        /// </summary>
        internal static string ObterComandoSQLAtualizacaoMovimentoBico_TotalAfericoesTurno(Data.Bico bico, double qtdAfericao)
        {
            return string.Format("UPDATE mov_combust_bico mov SET mov.QTD_AFERICOES = coalesce(mov.QTD_AFERICOES,0) + {0} WHERE mov.bico_id = {1} and COALESCE(mov.caixa_aberto, 0) = 1", Util.ToString(qtdAfericao, "0.000", '.'), bico.Id);
        }

        /// <summary>
        /// Unlike the calibration command, this one overwrites QTD_VARIACAO_MANUT instead of adding
        /// to it. The caller must therefore pass the shift's full variation, not an increment.
        /// </summary>
        internal static string ObterComandoSQLAtualizacaoMovimentoBico_TotalManutencoesBicoTurno(Data.Bico bico, double qtdVariacaoPorManutencao)
        {
            return string.Format("UPDATE mov_combust_bico mov SET mov.QTD_VARIACAO_MANUT = {0} WHERE mov.bico_id = {1} and COALESCE(mov.caixa_aberto, 0) = 1", Util.ToString(qtdVariacaoPorManutencao, "0.000", '.'), bico.Id);
        }

        /// <summary>
        /// Uses the fuel-total branch of the shared call; the tank list output is left null there
        /// and is discarded.
        /// </summary>
        private static double recuperarQuantidadeEstoqueCombustivel(int idCombustivel)
        {
            List<Data.EstoqueTanqueCombustivel> estoquesTanques;
            double qtdTotalCombustivel;
            chamarProcedureConsultaEstoqueCombustiveis(idCombustivel, out estoquesTanques, out qtdTotalCombustivel);

            return qtdTotalCombustivel;
        }

        /// <summary>
        /// Passing 0 as the fuel id selects the per-tank listing for all fuels; the total output
        /// stays 0 and is discarded.
        /// </summary>
        public static List<Data.EstoqueTanqueCombustivel> RecuperarEstoqueTanquesCombustiveis()
        {
            List<Data.EstoqueTanqueCombustivel> estoquesTanques;
            double qtdTotalCombustivel;
            chamarProcedureConsultaEstoqueCombustiveis(0, out estoquesTanques, out qtdTotalCombustivel);

            return estoquesTanques;
        }

        /// <summary>
        /// Runs usp_estoque_combustivel for the date and shift of the current register. With a
        /// positive fuel id the query projects SUM(QtdEstoqueRet), and only qtdTotalCombustivel is
        /// filled. Otherwise the fuel argument is SQL null, and each returned row becomes one
        /// Data.EstoqueTanqueCombustivel. Outputs a branch does not fill keep their initial null or
        /// 0.
        /// </summary>
        private static void chamarProcedureConsultaEstoqueCombustiveis(int idCombustivel, out List<Data.EstoqueTanqueCombustivel> listaEstoquesTanques, out double qtdTotalCombustivel)
        {
            listaEstoquesTanques = null;
            qtdTotalCombustivel = 0;

            string campos = idCombustivel > 0 ? "SUM(QtdEstoqueRet)" : "TanqueIdRet, CombustivelIdRet, QtdEstoqueRet, DataHoraUltimaAtualizacaoRet";
            string paramCombustivel = idCombustivel > 0 ? idCombustivel.ToString() : "null";
            // Without a loaded last register, today's date and shift 1 are used, so stock is
            // computed as of the first shift of the current day.
            DateTime paramCaixa = Sistema.UltimoCaixa != null && Sistema.UltimoCaixa.Id > 0 ? Sistema.UltimoCaixa.DataMovimento : DateTime.Today;
            int paramTurno = Sistema.UltimoCaixa != null && Sistema.UltimoCaixa.Id > 0 ? Sistema.UltimoCaixa.Turno : 1;

            // For fuel 3 and shift 2 this yields "select SUM(QtdEstoqueRet) from
            // usp_estoque_combustivel(3, '<date as yyyy-MM-dd>', 2)". For fuel 0 the same call
            // gets null and lists the four columns.
            string sql = string.Format("select {0} from usp_estoque_combustivel({1}, '{2:yyyy-MM-dd}', {3})", campos, paramCombustivel, paramCaixa, paramTurno);
            
            ISQLQuery query = Sistema.Sessao.CreateSQLQuery(sql);

            if (idCombustivel > 0)
            {
                // When no rows are summed, the result is null. A result of a type other than
                // double also fails the as-cast. Both cases give 0.
                double qtd = (query.UniqueResult() as double?).GetValueOrDefault();

                qtdTotalCombustivel = Math.Round(qtd, 3);
            }
            else
            {
                listaEstoquesTanques = new List<Data.EstoqueTanqueCombustivel>();

                // Columns are read by position, in the order listed in campos. A null or
                // unexpectedly typed value becomes 0, or DateTime.MinValue for the timestamp.
                foreach (object[] r in query.List())
                {
                    listaEstoquesTanques.Add(new Data.EstoqueTanqueCombustivel()
                    {
                        IdTanque = (r[0] as int?).GetValueOrDefault(),
                        IdCombustivel = (r[1] as int?).GetValueOrDefault(),
                        Quantidade = (r[2] as double?).GetValueOrDefault(),
                        DataHoraUltimaAtualizacao = (r[3] as DateTime?).GetValueOrDefault()
                    });
                }
            }
        }
        #endregion

        /// <summary>
        /// Does anything only when a replication callback is registered. It first refreshes the
        /// shift's nozzle meter readings and then triggers replication. Any exception from either
        /// step is logged and swallowed, so the caller carries on.
        /// </summary>
        internal static void ForcarReplicacaoAtualizacaoEstoqueCombustiveis()
        {
            if (CacheDados.MetodoForcarReplicacaoDados != null)
            {
                try
                {
                    //ULTIMO ENCERRANTE DE REFERÊNCIA
                    //Se tiver automação, atualiza o encerrante dos bicos com os dados da automação
                    Abastecimento.AtualizarEncerrantesBicosTurno(Sistema.UltimoCaixa, MotivosSolicitacaoEncerrantes.ChamadaAoIniciarTurno, string.Empty, false, true);

                    CacheDados.MetodoForcarReplicacaoDados();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Todos, "ERRO ao forçar replicação de dados antes de gravar os estoques iniciais do dia (PAF_ECF)" + Util.GetExceptionDetails(ex));
                }
            }
        }

        /// <summary>
        /// Reads one tank-and-fuel stock value. A null or non-double result becomes 0, and the
        /// value is rounded to 3 decimals.
        /// </summary>
        private static double chamarProcedureConsultaEstoqueTanque(int idTanque, int idCombustivel)
        {
            string sql = string.Format("select QTDESTOQUE from USP_ESTOQUE_TANQUE_COMB({0}, {1})", idTanque, idCombustivel);

            ISQLQuery query = Sistema.Sessao.CreateSQLQuery(sql);

            double qtdEstoque = (query.UniqueResult() as double?).GetValueOrDefault();

            return Math.Round(qtdEstoque, 3);
        }

        private static double recuperarEstoqueTanqueCombustivel(int idTanque, int idCombustivel)
        {
            return chamarProcedureConsultaEstoqueTanque(idTanque, idCombustivel);
        }

        #region "Tratamento da Base de Cálculo de Estoque de Combustíveis para Tanques PAF"

        /// <summary>
        /// Runs when a cash register opens. When re-entering an already open register, one query
        /// looks for any movement row of this date, shift and local coverage still flagged open; if
        /// one exists, the earlier entry already did the work and the method returns. Otherwise it
        /// rebuilds the stock base of all tanks before writing the nozzle movement rows, in that
        /// order.
        /// </summary>
        public static void ExecutarTratamentosEstoqueCombustivel_AberturaCaixa(Caixa caixa, bool entrandoEmCaixaJaAberto)
        {
            if(entrandoEmCaixaJaAberto)
            {
                //Se já existir uma linha sequer de movimento dos bicos relativa ao caixa e ainda sinalizada como caixaAberto, 
                //é porque o usuário já foi trabalhado no caixa e está apenas logando novamente após um fechamento de sistema.
                //Não precisa, portanto, recalcular a base de estoque
                MovimentoCombustivelPorBico mov = null;
                Data.Bico bico = null;
                // Only mov.Id is projected, with Take(1), so qtdCaixaAberto holds the id of some
                // open row, or 0 when none matches. It is not a count.
                int qtdCaixaAberto = Sistema.Sessao.QueryOver<MovimentoCombustivelPorBico>(() => mov)
                    .JoinAlias(() => mov.Bico, () => bico)
                    .Where(() => mov.DataMovimento == caixa.DataMovimento && mov.TurnoMovimento == caixa.Turno && mov.CaixaAberto && bico.Cobertura.Id == Sistema.NumeroCobertura)
                    .SelectList(list => list.Select(() => mov.Id))
                    .Take(1)
                    .SingleOrDefault<int?>().GetValueOrDefault();

                if (qtdCaixaAberto > 0)
                    return;
            }

            // Passing the register itself skips the last-register lookup and the age and
            // future-date guards inside the recalculation. A null tank means every tank.
            RecalcularBaseCalculoEstoqueTanque(caixa, caixa.DataMovimento, caixa.Turno, null, TiposMotivoRecalculoEstoqueTanque.AbrirTurno, false);

            //Tarefas de Tratamentos/Consistências relativos a tabela Mov_combust_bico da RenlaZa, 
            //que controla dados de encerrantes e de estoque/vendas de combustíveis por bico
            ExecutarTratamentosMovimentoBicosAberturaCaixa(caixa.DataMovimento, caixa.Turno);
        }

        /// <summary>
        /// Sums the purchase quantities distributed to this tank for its current fuel, rounded to 3
        /// decimals. The window runs from the measurement's date and shift up to the last
        /// register's date and shift, both ends inclusive. For a measurement on day 10 shift 2 and
        /// a register on day 11 shift 1, it counts day 10 shifts 2 and later, plus day 11 shift 1.
        /// </summary>
        private static double calcularQuantidadeCompradaPorTanqueNoPeriodo(Tanque tanque, DateTime dataUltimaMedicao, short turnoUltimaMedicao, DateTime dataUltimoCaixa, short turnoUltimoCaixa)
        {
            return Math.Round(Sistema.Sessao.QueryOver<DistribuicaoCompraTanqueCombustivel>()
                .Where(d => d.Tanque == tanque 
                         && d.Combustivel == tanque.Combustivel 
                         && (d.DataCompra > dataUltimaMedicao || (d.DataCompra == dataUltimaMedicao && d.Turno >= turnoUltimaMedicao))
                         && (d.DataCompra < dataUltimoCaixa || (d.DataCompra == dataUltimoCaixa && d.Turno <= turnoUltimoCaixa)))
                .Select(Projections.Sum<DistribuicaoCompraTanqueCombustivel>(x => x.Quantidade))
                .SingleOrDefault<double>(), 3);
        }

        internal static void ExecutarTratamentosMovimentoBicosAberturaCaixa(DateTime dataMovimento, short turno)
        {
            // The whole pass runs at most twice. After the first failure it waits 2 seconds and
            // retries; a second failure is only logged.
            int tentativas = 0;
            bool repetirOperacao;
            do
            {
                tentativas++;
                repetirOperacao = false;

                try
                {
                    List<Data.Bico> bicos = Bico.RecuperarTodos(false, false, false, false);
                    List<UltimoEncerranteBico> ultimosEncerrantesBicosAutomacao = Bico.RecuperarUltimosEncerrantesBicosAutomacao();

                    // Commands for all nozzles are collected first and executed together after the
                    // loop. An exception while building any nozzle's row aborts the attempt before
                    // anything is executed.
                    List<ComandoBD> comandosBD = new List<ComandoBD>();

                    foreach (Data.Bico bico in bicos)
                    {
                        // An existing row for this nozzle, date and shift is reused and updated.
                        // Only a missing row is created, and it is marked as created by shift
                        // opening.
                        MovimentoCombustivelPorBico movBico = recuperarMovimentoBicoTurno(bico, dataMovimento, turno);
                        if (movBico == null || movBico.Id <= 0)
                        {
                            movBico = new MovimentoCombustivelPorBico();
                            movBico.TipoCriacaoLinha = TiposCriacaoLinhaMovimentoBico.AbrirTurno;
                        }

                        movBico.Bico = bico;
                        movBico.CaixaAberto = true;

                        movBico.DataMovimento = dataMovimento;
                        movBico.TurnoMovimento = turno;

                        // With pump automation, each nozzle not flagged as out of service takes
                        // its closing meter from the latest automation reading. A nozzle without a
                        // reading keeps whatever value its row already had.
                        if (Sistema.UtilizaAutomacaoBombas && !bico.BicoFora)
                        {
                            //Preenche o encerrante do bico, que será o melhor referencial, sempre que a automação estiver habilitada
                            UltimoEncerranteBico ultimoEncerranteAutomacao = ultimosEncerrantesBicosAutomacao.FirstOrDefault(u => u.Bico.Id == bico.Id);
                            if (ultimoEncerranteAutomacao != null)
                                movBico.EncerranteFinal = ultimoEncerranteAutomacao.UltimoEncerrante;
                        }

                        bool encontrouEncerranteTurnoAnterior;
                        // Fills the previous shift's closing meter. If no positive closing meter
                        // was set above, the current one is copied from it, so both readings start
                        // equal.
                        PreencherMovimentoBico_DadosTurnoAnterior(ref movBico, Sistema.Sessao, out encontrouEncerranteTurnoAnterior);
                        if (movBico.EncerranteFinal <= 0)
                            movBico.EncerranteFinal = movBico.EncerranteFinalTurnoAnterior;

                        movBico.DataHoraUltimaAtualizacao = DateTime.Now;

                        // InserirOuAtualizar lets new and reused rows go through the same command.
                        comandosBD.Add(new ComandoBD(movBico, TipoComandoBD.InserirOuAtualizar));
                    }

                    DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Todos, string.Format("ERRO no tratamento dos movimentos de combustível por bico, por ocasião da abertura de caixa (tentativa {0}): {1}", tentativas, Util.GetExceptionDetails(ex)));

                    if (tentativas < 2)
                    {
                        System.Threading.Thread.Sleep(2000);
                        repetirOperacao = true;
                    }
                }
            }
            while (repetirOperacao);
        }

        /// <summary>
        /// Expects at most one row per nozzle, date and shift; more than one match makes
        /// SingleOrDefault throw. That exception is caught, logged and retried by the loop above.
        /// </summary>
        private static MovimentoCombustivelPorBico recuperarMovimentoBicoTurno(Data.Bico bico, DateTime dataMovimento, short turno)
        {
            return Sistema.Sessao.QueryOver<MovimentoCombustivelPorBico>()
                .Where(m => m.Bico == bico && m.DataMovimento == dataMovimento && m.TurnoMovimento == turno)
                .SingleOrDefault();
        }

        /// <summary>
        /// Sets EncerranteFinalTurnoAnterior from the first source that qualifies: the previous
        /// shift's registered closing meter, then the nozzle's immediately preceding movement row.
        /// Each is accepted only when its date is at most 2 days before this movement's date, and
        /// the out flag is set true. For a movement on day 10, a source from day 8 is accepted,
        /// while one from day 7 (3 days) falls through.
        /// </summary>
        public static void PreencherMovimentoBico_DadosTurnoAnterior(ref MovimentoCombustivelPorBico movBico, NHibernate.ISession sessao, out bool encontrouEncerranteTurnoAnterior)
        {
            encontrouEncerranteTurnoAnterior = false;

            EncerranteTurno encTurnoAnterior = Bico.ObterEncerranteTurnoAnterior(movBico.Bico, movBico.DataMovimento, movBico.TurnoMovimento, sessao);

            if (encTurnoAnterior != null && encTurnoAnterior.Id > 0)
            {
                //ULTIMO ENCERRANTE DE REFERÊNCIA
                //Sempre preenche o encerrante anterior do movimentoBico, quando o último turno tem uma diferença de no máximo 2 dias com o turno atual
                if (movBico.DataMovimento.Subtract(encTurnoAnterior.DataMovimento).TotalDays <= 2)
                {
                    movBico.EncerranteFinalTurnoAnterior = encTurnoAnterior.EncerranteFinal;
                    encontrouEncerranteTurnoAnterior = true;
                    return;
                }
            }

            // Reached when no registered closing meter exists or it is too old. The nozzle's own
            // previous movement row is tried next.
            MovimentoCombustivelPorBico movimentacaoAnteriorBico = RecuperarMovimentoBicoTurnoImediatamenteAnterior(movBico, sessao);
            if (movimentacaoAnteriorBico != null && movimentacaoAnteriorBico.Id > 0)
            {
                if (movBico.DataMovimento.Subtract(movimentacaoAnteriorBico.DataMovimento).TotalDays <= 2)
                {
                    movBico.EncerranteFinalTurnoAnterior = movimentacaoAnteriorBico.EncerranteFinal;
                    encontrouEncerranteTurnoAnterior = true;
                    return;
                }
            }

            // With no recent reference, the previous reading equals the current closing meter and
            // the out flag stays false. The difference between the two readings is therefore 0.
            movBico.EncerranteFinalTurnoAnterior = movBico.EncerranteFinal;
        }

        /// <summary>
        /// Returns the latest physical measurement of the tank with its current fuel at or before
        /// the given date and shift, ordered by date and then shift, both descending. Returns null
        /// when none exists.
        /// </summary>
        private static MedicaoFisica recuperarUltimaMedicaoFisicaTanque(Tanque tanque, DateTime dataMovimentoUltimoCaixa, short turnoMovimentoUltimoCaixa)
        {
            return Sistema.Sessao.QueryOver<MedicaoFisica>()
                .Where(m => (m.DataMovimento < dataMovimentoUltimoCaixa || (m.DataMovimento == dataMovimentoUltimoCaixa && m.IdTurno <= turnoMovimentoUltimoCaixa))
                         && m.Tanque == tanque && m.Combustivel == tanque.Combustivel)
                .OrderBy(m => m.DataMovimento).Desc.ThenBy(m => m.IdTurno).Desc
                .Take(1).SingleOrDefault();
        }

        #endregion

        #region "Métodos Auxiliares ao PAF-ECF"

        /// <summary>
        /// Compares the tank's current stock with its type's capacity; equal counts as within the
        /// limit. For example, 15000.000 against a capacity of 15000 gives true, and 15000.001
        /// gives false. When the tank or its type cannot be found, it returns true with capacity 0.
        /// </summary>
        internal static bool ValidarEstoqueDentroLimiteTanque(Data.Bico bico, out double estoqueAtualTanque, out double capacidadeEstoqueTanque)
        {
            estoqueAtualTanque = recuperarEstoqueTanqueCombustivel(bico.Tanque.Id, bico.Tanque.Combustivel.Id);

            capacidadeEstoqueTanque = 0;
            Tanque tanque = bico.Tanque;
            if (tanque == null || tanque.Id <= 0)
                return true;
            
            // The tank type may not be loaded on the nozzle's tank, so the tank is fetched again
            // by id before giving up.
            if (tanque.Tipo == null || tanque.Tipo.Id <= 0)
                tanque = Combustivel.RecuperarTanque(bico.Tanque.Id);

            if (tanque.Tipo == null || tanque.Tipo.Id <= 0)
                return true;

            capacidadeEstoqueTanque = tanque.Tipo.CapacidadeTratada;

            return estoqueAtualTanque <= capacidadeEstoqueTanque;
        }

        /// <summary>
        /// Prints a management report on the fiscal printer: a title line, then one line per
        /// measurement with the tank id as two digits, the volume and the fuel description. Each
        /// line is cut to the printer's column count. Tank 3 holding 1234.5 prints "#EF:TA=03
        /// VOL=01,234.500 ..." where the current culture uses ',' and '.' as group and decimal
        /// separators. Returns the printer call's result.
        /// </summary>
        internal static bool ImprimirRelatorioGerencialMedicoesFisicasPAFECF(List<MedicaoFisica> medicoesFisicas)
        {
            int numColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ESTOQUE FÍSICO DE COMBUSTÍVEIS");

            foreach (MedicaoFisica medicao in medicoesFisicas)
            {
                sb.AppendLine(Util.SubstringEx(string.Format("#EF:TA={0} VOL={1} {2}", medicao.Tanque.Id.ToString("00"), medicao.Quantidade.GetValueOrDefault().ToString("00,000.000"), medicao.Tanque.Combustivel.Descricao), numColunas));
            }

            // AppendLine leaves a trailing line break, which is removed so the report does not end
            // with an empty line.
            string linhasPAF = sb.ToString().TrimEnd(new char[] { '\r', '\n' });

            return ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialEstoque, linhasPAF);
        }

        /// <summary>
        /// Same layout as the physical stock report, with the loss title and a "#PE:TQ= " prefix.
        /// It is printed under the same report index as the stock report.
        /// </summary>
        internal static bool ImprimirRelatorioGerencialVariacaoVolumetricaNegativaEstoqueTanqueCombustivelPAFECF(List<MedicaoFisica> medicoesFisicas)
        {
            int numColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("PERDA DE COMBUSTÍVEIS");

            foreach (MedicaoFisica medicao in medicoesFisicas)
            {
                sb.AppendLine(Util.SubstringEx(string.Format("#PE:TQ= {0} VOL= {1} {2}", medicao.Tanque.Id.ToString("00"), medicao.Quantidade.GetValueOrDefault().ToString("00,000.000"), medicao.Tanque.Combustivel.Descricao), numColunas));
            }

            string linhasPAF = sb.ToString().TrimEnd(new char[] { '\r', '\n' });

            return ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialEstoque, linhasPAF);
        }

        #endregion

        #region "Movimento de Combustível por Bico"
        public static void RecalcularBaseCalculoEstoqueTanque(Caixa ultimoCaixa, DateTime dataMovimentoEvento, short turnoMovimentoEvento, Tanque tanque, TiposMotivoRecalculoEstoqueTanque motivoRecalculo, bool processandoReplicacao)
        {
            TiposLog tipoLogPAF = TiposLog.Todos;
            if (processandoReplicacao)
                tipoLogPAF = TiposLog.PAF_ECF;

            Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 1 - {0} - motivo: {1}", tanque == null ? "Todos os tanques" : "tanque " + tanque.Id.ToString(), motivoRecalculo.ToString()));

            // Only when no register is passed does the method look up the last register of the PDV
            // that controls the meters and apply the guards below. Callers that pass a register
            // skip them.
            if (ultimoCaixa == null)
            {
                ultimoCaixa = PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(processandoReplicacao, true);
                Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 2"));

                if (ultimoCaixa == null || ultimoCaixa.Id <= 0)
                {
                    Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 2A - não encontrou último caixa do PDV que controla os encerrantes"));
                    return;
                }

                Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 3 - Encontrado último caixa do PDV que controla os encerrantes: ID {0}", ultimoCaixa.Id));

                //Garantia de não processar replicações de "gordura" que não dizem respeito à última semana
                //ProcessandoReplicacao - quer dizer que estou chamando essa validação quando estou processando todo o log de replicação, e assim restringir alguns tipos de ações/entradas
                if (ultimoCaixa.DataMovimento.Subtract(dataMovimentoEvento).TotalDays >= 5)
                {
                    Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 3A - abortado pois o evento refere-se a um movimento ocorrido há 5 ou mais dias"));
                    return;
                }

                // Aborts for events after the register's date, or in a later shift on the same
                // date. Since && binds tighter than ||, the purchase exception applies only to the
                // same-date, later-shift case.
                if (dataMovimentoEvento > ultimoCaixa.DataMovimento || (dataMovimentoEvento == ultimoCaixa.DataMovimento && turnoMovimentoEvento > ultimoCaixa.Turno && motivoRecalculo != TiposMotivoRecalculoEstoqueTanque.AdicionarExcluirCompra))
                {
                    Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 3B - abortado pois movimento ocorreu em dia ou turno ainda não aberto no PDV que controla os encerrantes"));
                    return;
                }
            }

            Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 4"));

            List<Tanque> tanques = null;
            if (tanque != null && tanque.Id > 0)
            {
                tanques = new List<Tanque>();
                tanques.Add(tanque);
                Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 4A"));
            }
            else
            {
                tanques = Combustivel.RecuperarTodosTanques(true, true, false, dataMovimentoEvento, turnoMovimentoEvento);
                
                Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 4B"));
            }

            if (Util.IsNullOrEmpty(tanques))
            {
                Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - abortando pois não há tanques vigentes"));
                return;
            }

            foreach (Tanque tqNaoNulo in tanques)
            {
                Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 5 - tanque {0}", tqNaoNulo.Id));

                // One base row is kept per tank and fuel pair.
                BaseCalculoEstoqueCombustivel baseTanque = recuperarBaseCalculoEstoqueTanque(tqNaoNulo, tqNaoNulo.Combustivel);

                bool baseCalculoIncluida = false;
                if (baseTanque != null && baseTanque.Id > 0)
                {
                    // For an existing base, a retroactive stock change before the base's
                    // measurement date and shift leaves this tank untouched. A purchase change is
                    // compared by date only, so one dated earlier on the measurement's own day
                    // still proceeds.
                    if (motivoRecalculo == TiposMotivoRecalculoEstoqueTanque.ManutencaoEstoqueDataRetroativa
                          && (dataMovimentoEvento < baseTanque.DataMovimentoUltimaMedicaoFisica || (dataMovimentoEvento == baseTanque.DataMovimentoUltimaMedicaoFisica && turnoMovimentoEvento < baseTanque.TurnoMovimentoUltimaMedicaoFisica))
                          || (motivoRecalculo == TiposMotivoRecalculoEstoqueTanque.AdicionarExcluirCompra && dataMovimentoEvento < baseTanque.DataMovimentoUltimaMedicaoFisica))
                    {
                        Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 5A - abortado pois a Medição ou Compra que foi incluída/alterada/excluída é anterior à última medição física do tanque"));
                        continue;
                    }
                }
                else
                {
                    // A new base is flagged so that, even without any measurement, a zeroed row is
                    // still saved for the tank.
                    baseCalculoIncluida = true;
                    baseTanque = new BaseCalculoEstoqueCombustivel();
                    baseTanque.Tanque = tqNaoNulo;
                    baseTanque.Combustivel = tqNaoNulo.Combustivel;
                }

                // A purchase change normally reuses the stored measurement and only recomputes
                // purchases. The measurement is looked up again only when the stored measurement
                // date is before a fixed cutoff date; every other motive always looks it up.
                if (motivoRecalculo != TiposMotivoRecalculoEstoqueTanque.AdicionarExcluirCompra || baseTanque.DataMovimentoUltimaMedicaoFisica < new DateTime(2017, 1, 1))
                {
                    // The lookup is bounded by the last register's date and shift, not by the
                    // event's.
                    MedicaoFisica medicaoFisica = recuperarUltimaMedicaoFisicaTanque(tqNaoNulo, ultimoCaixa.DataMovimento, ultimoCaixa.Turno);
                    Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 6"));

                    if (medicaoFisica != null && medicaoFisica.Id > 0)
                    {
                        Util.GerarLog(tipoLogPAF, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 7 - última Medição Física encontrada: ID {0} - Data Mov. {1:dd/MM/yyyy} - Turno {2} - Qtd: {3:0.000}", medicaoFisica.Id, medicaoFisica.DataMovimento, medicaoFisica.IdTurno, medicaoFisica.Quantidade.GetValueOrDefault()));

                        baseTanque.DataMovimentoUltimaMedicaoFisica = medicaoFisica.DataMovimento;
                        baseTanque.TurnoMovimentoUltimaMedicaoFisica = (short)medicaoFisica.IdTurno;
                        baseTanque.QuantidadeUltimaMedicaoFisica = medicaoFisica.Quantidade.GetValueOrDefault();
                    }
                    else if (baseCalculoIncluida)
                    {
                        Util.GerarLog(tipoLogPAF, "Formação de base de cálculo de estoque de combustíveis do tanque " + tqNaoNulo.Id + " não encontrou medição física recente (últimos 3 dias), mas vai gravar a linha na tabela com os valores zerados");
                    }
                    else
                    {
                        Util.GerarLog(tipoLogPAF, "Formação de base de cálculo de estoque de combustíveis do tanque " + tqNaoNulo.Id + " abortado, pois não encontrou medição física recente (últimos 3 dias)");
                        continue;
                    }
                }

                // Purchases are summed only after a measurement later than the cutoff date.
                // Otherwise QuantidadeCompradaAposUltimaMedicaoFisica keeps whatever value it
                // already had.
                if (baseTanque.DataMovimentoUltimaMedicaoFisica > new DateTime(2017, 1, 1))
                {
                    baseTanque.QuantidadeCompradaAposUltimaMedicaoFisica = calcularQuantidadeCompradaPorTanqueNoPeriodo(tqNaoNulo, baseTanque.DataMovimentoUltimaMedicaoFisica, baseTanque.TurnoMovimentoUltimaMedicaoFisica, ultimoCaixa.DataMovimento, ultimoCaixa.Turno);
                    Util.GerarLog(tipoLogPAF, "Formação de base de cálculo de estoque de combustíveis - passo 8 - Qtd Comprada: " + baseTanque.QuantidadeCompradaAposUltimaMedicaoFisica.ToString("0.000"));
                }
                else
                {
                    Util.GerarLog(tipoLogPAF, "Formação de base de cálculo de estoque de combustíveis do tanque " + tqNaoNulo.Id + " não consultou a qtd comprada, pois não encontrou medição física recente");
                }

                baseTanque.DataHoraUltimaAtualizacao = DateTime.Now;
                // Each tank's base is saved on its own inside the loop rather than in one batch.
                DAO.Salvar(baseTanque);

                Util.GerarLog(tipoLogPAF, "Formação de base de cálculo de estoque de combustíveis concluído - passo 9 - tanque " + tqNaoNulo.Id);
            }
        }
        #endregion

        #region "Finalização de Turno"
        /// <summary>
        /// Only appends to the caller's command list; nothing runs here. It queues deletes for this
        /// coverage's movement rows older than 4 days, then an UPDATE clearing caixa_aberto on this
        /// coverage's open rows. For dataMovimento on day 10, rows dated day 5 or earlier are
        /// deleted and day 6 is kept.
        /// </summary>
        internal static void ExecutarTratamentosMovimentoBicosFechamentoCaixa(DateTime dataMovimento, short turno, ref List<ComandoBD> comandosBD)
        {
            //Excluir os movimentos (encerrante e vendas de combustíveis) dos bicos com mais de 4 dias, para não travar o sistema quando os turnos fossem abertos
            foreach (MovimentoCombustivelPorBico movBico in Sistema.Sessao.QueryOver<MovimentoCombustivelPorBico>()
                                                                    .Where(m => m.DataMovimento < dataMovimento.AddDays(-4))
                                                                    .JoinQueryOver<Data.Bico>(m => m.Bico)
                                                                    .Where(b => b.Cobertura.Id == Sistema.NumeroCobertura)
                                                                    .List())
            {
                comandosBD.Add(new ComandoBD(movBico, TipoComandoBD.Excluir));
            }

            //Atualizar os movimentos em aberto para o campo "Caixa Aberto" = Falso
            comandosBD.Add(new ComandoBD(string.Format("UPDATE mov_combust_bico mov SET mov.caixa_aberto = 0 WHERE mov.bico_id in (select bico_id from bico where cobertura_id = {0}) and mov.caixa_aberto = 1", Sistema.NumeroCobertura), TipoComandoBD.ExecutarSQL));
        }
        #endregion

        #region "Métodos Privados"
        /// <summary>
        /// Take(1) keeps duplicate rows from throwing. Since no order is given, which duplicate
        /// comes back is not defined.
        /// </summary>
        private static BaseCalculoEstoqueCombustivel recuperarBaseCalculoEstoqueTanque(Tanque tanque, Data.Combustivel combustivel)
        {
            return Sistema.Sessao.QueryOver<BaseCalculoEstoqueCombustivel>()
                .Where(b => b.Tanque == tanque && b.Combustivel == combustivel)
                .Take(1).SingleOrDefault();                
        }

        /// <summary>
        /// Returns the nozzle's next movement row after the given date and shift, ordered by date
        /// and then shift, both ascending. Returns null when none exists.
        /// </summary>
        public static MovimentoCombustivelPorBico RecuperarMovimentoBicoTurnoImediatamentePosterior(MovimentoCombustivelPorBico movBico, NHibernate.ISession sessao)
        {
            return sessao.QueryOver<MovimentoCombustivelPorBico>()
                .Where(m => m.Bico == movBico.Bico && (m.DataMovimento > movBico.DataMovimento || (m.DataMovimento == movBico.DataMovimento && m.TurnoMovimento > movBico.TurnoMovimento)))
                .OrderBy(m => m.DataMovimento).Asc.OrderBy(m => m.TurnoMovimento).Asc
                .Take(1).SingleOrDefault();
        }

        /// <summary>
        /// Mirror of the method above, ordered descending, so the closest earlier row comes first.
        /// PreencherMovimentoBico_DadosTurnoAnterior relies on it.
        /// </summary>
        public static MovimentoCombustivelPorBico RecuperarMovimentoBicoTurnoImediatamenteAnterior(MovimentoCombustivelPorBico movBico, NHibernate.ISession sessao)
        {
            return sessao.QueryOver<MovimentoCombustivelPorBico>()
                .Where(m => m.Bico == movBico.Bico && (m.DataMovimento < movBico.DataMovimento || (m.DataMovimento == movBico.DataMovimento && m.TurnoMovimento < movBico.TurnoMovimento)))
                .OrderBy(m => m.DataMovimento).Desc.OrderBy(m => m.TurnoMovimento).Desc
                .Take(1).SingleOrDefault();
        }
     
        /// <summary>
        /// Queues an UPDATE that sets the closing meter of the row matching the meter's date, shift
        /// and nozzle, resets QTD_VENDIDA_SEM_AUTOMACAO to 0 and stamps the current time. The ROUND
        /// condition skips rows already holding the value to 3 decimals. For example, a stored
        /// 12345.6784 rounds to 12345.678, equals the new 12345.678 and is not touched.
        /// </summary>
        internal static void PrepararComandoAtualizacaoMovimentoCombustivel_Encerrante(ref List<ComandoBD> comandos, EncerranteTurno et)
        {
            comandos.Add(new ComandoBD(string.Format(@"UPDATE MOV_COMBUST_BICO mcb SET mcb.ENCERRANTE_FINAL = {0}, mcb.QTD_VENDIDA_SEM_AUTOMACAO = 0, DAT_HORA_ULT_ATUALIZACAO = '{1:yyyy-MM-dd HH:mm:ss}' WHERE mcb.DATA_MOV = '{2:yyyy-MM-dd}' AND mcb.TURNO_MOV = {3} AND mcb.BICO_ID = {4} AND ROUND(mcb.ENCERRANTE_FINAL,3) <> {0}", 
                Util.ToString(et.EncerranteFinal, "0.000", '.'), DateTime.Now, et.DataMovimento, et.Turno, et.Bico.Id), TipoComandoBD.ExecutarSQL));
        }

        /// <summary>
        /// Adds the item quantity to QTD_VENDIDA_SEM_AUTOMACAO of the row for the sale register's
        /// date and shift and the item's nozzle; COALESCE treats a null total as 0. For a
        /// cancellation the quantity is negated. Wrapping it in parentheses keeps the SQL valid, so
        /// a 20-litre sale adds 20.000 and its cancellation adds (-20.000).
        /// </summary>
        internal static void PrepararComandoAtualizacaoMovimentoCombustivel_VendaSemAutomacao(ref List<ComandoBD> comandos, Data.Venda venda, Data.ItemVenda itemVenda, bool cancelamentoVenda)
        {
            comandos.Add(new ComandoBD(string.Format(@"UPDATE MOV_COMBUST_BICO mcb SET mcb.QTD_VENDIDA_SEM_AUTOMACAO = COALESCE(QTD_VENDIDA_SEM_AUTOMACAO,0) + ({0:0.000}), DAT_HORA_ULT_ATUALIZACAO = '{1:yyyy-MM-dd HH:mm:ss}' WHERE mcb.DATA_MOV = '{2:yyyy-MM-dd}' AND mcb.TURNO_MOV = {3} AND mcb.BICO_ID = {4}",
                Util.ToString(cancelamentoVenda ? itemVenda.Quantidade * -1 : itemVenda.Quantidade, "0.000", '.'), DateTime.Now, venda.Caixa.DataMovimento, venda.Caixa.Turno, itemVenda.Bico.Id), TipoComandoBD.ExecutarSQL));
        }
        #endregion 
    }
}
