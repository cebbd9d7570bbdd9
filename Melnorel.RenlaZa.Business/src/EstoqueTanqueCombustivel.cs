/*
 * Keeps the fuel stock figures that the point of sale works with. Stock reads go through two
 * stored procedures, one per fuel or all tanks and one per tank and fuel, and both are rounded to
 * three decimals. Opening a cash shift runs a fixed sequence: rebuild each tank's stock base from
 * its latest physical reading plus later purchases, save the daily opening stock on the first
 * shift, then create or refresh one open movement row per nozzle. Closing a shift and later
 * encerrante or sale events only add commands to a caller's list or return SQL text, so the caller
 * decides when they run and in which transaction.
 */
using Melnorel.RenlaZa.Data;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    public class EstoqueTanqueCombustivel
    {
        public static double ConsultarEstoqueAtualCombustivel(Data.Bico bico)
        {
            if (bico.Tanque == null || bico.Tanque.Id <= 0)
            {
                bico = DAO.RecuperarUnico<Data.Bico>(bico.Id);

                if (bico.Tanque == null || bico.Tanque.Id <= 0) return 0;
            }

            if (bico.Tanque.Combustivel == null || bico.Tanque.Combustivel.Id <= 0)
            {
                bico.Tanque = DAO.RecuperarUnico<Tanque>(bico.Tanque.Id);

                if (bico.Tanque.Combustivel == null || bico.Tanque.Combustivel.Id <= 0) return 0;
            }

            var qtd = recuperarQuantidadeEstoqueCombustivel(bico.Tanque.Combustivel.Id);
            return Math.Round(qtd, 3);
        }

        #region METODOS AUXILIARES

        /// <summary>
        /// Builds an UPDATE that adds the calibration quantity to the nozzle's currently open
        /// movement row; COALESCE makes a null counter count as 0. The quantity is written with
        /// three decimals and a '.' separator, so the SQL literal does not depend on the machine's
        /// culture: 20 becomes "20.000".
        /// </summary>
        internal static String ObterComandoSQLAtualizacaoMovimentoBico_TotalAfericoesTurno(Data.Bico bico, Double qtdAfericao)
        {
            return string.Format("UPDATE mov_combust_bico mov SET mov.QTD_AFERICOES = coalesce(mov.QTD_AFERICOES,0) + {0} WHERE mov.bico_id = {1} and COALESCE(mov.caixa_aberto, 0) = 1", Util.ToString(qtdAfericao, "0.000", '.'), bico.Id);
        }

        /// <summary>
        /// Unlike the calibration command above, this one overwrites QTD_VARIACAO_MANUT with the
        /// given value instead of adding to it, so the caller must pass the shift's running total.
        /// Only rows with caixa_aberto = 1 are touched.
        /// </summary>
        internal static String ObterComandoSQLAtualizacaoMovimentoBico_TotalManutencoesBicoTurno(Data.Bico bico, Double qtdVariacaoPorManutencao)
        {
            return string.Format("UPDATE mov_combust_bico mov SET mov.QTD_VARIACAO_MANUT = {0} WHERE mov.bico_id = {1} and COALESCE(mov.caixa_aberto, 0) = 1", Util.ToString(qtdVariacaoPorManutencao, "0.000", '.'), bico.Id);
        }

        #endregion METODOS AUXILIARES

        #region ESTOQUES COMBUSTIVEIS

        /// <summary>
        /// Retorna a quantidade total em estoque do combustível informado
        /// </summary>
        private static double recuperarQuantidadeEstoqueCombustivel(int idCombustivel)
        {
            // Only the total is used here; the procedure is called in single-fuel mode, so the
            // list output stays null.
            List<Data.EstoqueTanqueCombustivel> listaEstoquesTanques;
            double qtdTotalCombustivel;

            chamarProcedureConsultaEstoqueCombustiveis(idCombustivel, out listaEstoquesTanques, out qtdTotalCombustivel);

            return qtdTotalCombustivel;
        }

        /// <summary>
        /// Retorna lista com os estoques atualizados de todos os tanques distribuidores de combustível
        /// </summary>
        public static List<Data.EstoqueTanqueCombustivel> RecuperarEstoqueTanquesCombustiveis()
        {
            List<Data.EstoqueTanqueCombustivel> listaEstoquesTanques;
            double qtdTotalCombustivel;

            // Id 0 switches the procedure call to list mode, so only the per-tank list is filled
            // and the total stays 0.
            chamarProcedureConsultaEstoqueCombustiveis(0, out listaEstoquesTanques, out qtdTotalCombustivel);

            return listaEstoquesTanques;
        }

        /// <summary>
        /// Realiza a chamada da SP que faz o cálculo dos estoques de combustíveis nos tanques distribuidores
        /// </summary>
        /// <param name="idCombustivel">Se for informado filtra a consulta pelo id do combustível</param>
        /// <param name="listaEstoquesTanques">Retorna a lista com os estoques atualizados de todos os tanques distribuidores de combustível</param>
        /// <param name="qtdTotalCombustivel">Retorna a qtd em estoque exclusivamente pelo combustível informado no parâmetro idCombustivel</param>
        private static void chamarProcedureConsultaEstoqueCombustiveis(int idCombustivel, out List<Data.EstoqueTanqueCombustivel> listaEstoquesTanques, out double qtdTotalCombustivel)
        {
            // Both outputs are set first so that the one the chosen mode does not fill has a
            // defined value: null list or zero total.
            listaEstoquesTanques = null;
            qtdTotalCombustivel = 0;

            // The mode is picked by idCombustivel: a positive id selects SUM over that fuel's
            // tanks, while 0 passes null and selects every column per tank. The date and shift
            // come from the last cash shift when one with a positive id is loaded, otherwise today
            // and shift 1. For fuel 3 on shift 2 the text reads "select SUM(QtdEstoqueRet) from
            // usp_estoque_combustivel(3, '<date as yyyy-MM-dd>', 2)".
            var query = string.Format(@"select {0} from usp_estoque_combustivel({1}, '{2:yyyy-MM-dd}', {3})",
                                        idCombustivel > 0 ? "SUM(QtdEstoqueRet)" : "TanqueIdRet, CombustivelIdRet, QtdEstoqueRet, DataHoraUltimaAtualizacaoRet",
                                        idCombustivel > 0 ? idCombustivel.ToString() : "null",
                                        Sistema.UltimoCaixa != null && Sistema.UltimoCaixa.Id > 0 ? Sistema.UltimoCaixa.DataMovimento : DateTime.Today,
                                        Sistema.UltimoCaixa != null && Sistema.UltimoCaixa.Id > 0 ? Sistema.UltimoCaixa.Turno : 1);

            var q = Sistema.Sessao.CreateSQLQuery(query);

            if (idCombustivel > 0)
            {
                // A SUM over no rows returns null, which becomes 0 here. Any result that is not a
                // boxed double also reads as 0 because of the "as" cast.
                var res = q.UniqueResult() as double?;
                qtdTotalCombustivel = Math.Round(res ?? 0, 3);
            }
            else
            {
                listaEstoquesTanques = new List<Data.EstoqueTanqueCombustivel>();

                var list = q.List();

                foreach (var atendimento in list)
                {
                    // Each row comes back as an object array in the order of the select list, so
                    // indexes 0 to 3 must stay aligned with TanqueIdRet, CombustivelIdRet,
                    // QtdEstoqueRet and DataHoraUltimaAtualizacaoRet. Missing values fall back to
                    // 0 or default(DateTime).
                    var arrayResult = (object[])atendimento;

                    listaEstoquesTanques.Add(new Data.EstoqueTanqueCombustivel()
                    {
                        IdTanque = arrayResult[0] as int? ?? 0,
                        IdCombustivel = (arrayResult[1] as int?) ?? 0,
                        Quantidade = (arrayResult[2] as double?) ?? 0,
                        DataHoraUltimaAtualizacao = (arrayResult[3] as DateTime?) ?? default(DateTime)
                    });
                }
            }
        }


        /// <summary>
        /// Runs only when a replication delegate has been registered in CacheDados. It first
        /// refreshes the nozzle encerrantes for the last cash shift, then invokes the delegate. Any
        /// exception is logged and swallowed, so the caller carries on even when replication fails.
        /// </summary>
        internal static void ForcarReplicacaoAtualizacaoEstoqueCombustiveis()
        {
            if (CacheDados.MetodoForcarReplicacaoDados != null)
            {
                try
                {
                    Abastecimento.AtualizarEncerrantesBicosTurno(Sistema.UltimoCaixa, Melnorel.RenlaZa.Data.Enum.MotivosSolicitacaoEncerrantes.PreecherValoresAnteriores_AbetraturaCaixa, string.Empty, false, true);
                    CacheDados.MetodoForcarReplicacaoDados();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, "ERRO ao forçar replicação de dados antes de gravar os estoques iniciais do dia (PAF_ECF): " + Util.GetExceptionDetails(ex));
                }
            }
        }

        /// <summary>
        /// Realiza a chamada da SP que faz o cálculo do estoque de um determinado combustível x tanque informado
        /// </summary>
        private static double chamarProcedureConsultaEstoqueTanque(int idTanque, int idCombustivel)
        {
            // Queries a single tank and fuel pair. Ids are formatted straight into the SQL, and a
            // null result gives 0.
            var query = string.Format(@"select QTDESTOQUE from USP_ESTOQUE_TANQUE_COMB({0}, {1})", idTanque, idCombustivel);
            var q = Sistema.Sessao.CreateSQLQuery(query);

            var res = q.UniqueResult() as double?;
            return Math.Round(res ?? 0, 3);
        }

        /// <summary>
        /// Retorna o estoque em um tanque informado de um Combustível informado
        /// </summary>
        private static double recuperarEstoqueTanqueCombustivel(int idTanque, int idCombustivel)
        {
            return chamarProcedureConsultaEstoqueTanque(idTanque, idCombustivel);
        }

        #endregion ESTOQUES COMBUSTIVEIS

        #region TRATAMENTOS INICIAIS ABERTURA CAIXA

        /// <summary>
        /// The tank, date and shift passed below are the caixa's own. Because a non-null caixa is
        /// passed, the recalculation skips the age and not-yet-open checks that only apply when it
        /// has to look up the last cash shift itself.
        /// </summary>
        public static void ExecutarTratamentosEstoqueCombustivel_AberturaCaixa(Data.Caixa caixa, bool entrandoEmCaixaJaAberto)
        {
            //Se o caixa já estiver aberto (ex: outro PDV já haviam aberto antes) e já houver movimento dos bicos,
            //Então sai do método
            if (entrandoEmCaixaJaAberto)
            {
                // Aliases used by the QueryOver lambdas. The join lets the filter restrict rows to
                // nozzles of this station's Cobertura.
                MovimentoCombustivelPorBico m = null;
                Data.Bico b = null;

                // Looks for any open movement row for the same date and shift on this Cobertura.
                // Take(1) with a nullable projection yields null when none exists, and ?? turns
                // that into 0.
                var idM = Sistema.Sessao.QueryOver<MovimentoCombustivelPorBico>(() => m)
                                        .JoinAlias(() => m.Bico, () => b)
                                        .Where(() => m.DataMovimento == caixa.DataMovimento && m.TurnoMovimento == caixa.Turno && m.CaixaAberto && b.Cobertura.Id == Sistema.NumeroCobertura)
                                        .SelectList(list => list.Select(() => m.Id))
                                        .Take(1)
                                        .SingleOrDefault<int?>() ?? 0;

                if (idM > 0) return;
            }

            // The order matters: the base is rebuilt for all tanks (null tank) before the opening
            // stock is read, so the opening stock uses the refreshed base. The nozzle rows are
            // handled last.
            RecalcularBaseCalculoEstoqueTanque(caixa, caixa.DataMovimento, caixa.Turno, null, Melnorel.RenlaZa.Data.Enum.TiposMotivoRecalculoEstoqueTanque.AberturaDeCaixa, false);
            // Only the first shift of the day writes the daily opening stock; later shifts leave
            // it as recorded.
            if (caixa.Turno == 1) gravarEstoqueInicialDiario(caixa.DataMovimento);
            ExecutarTratamentosMovimentoBicosAberturaCaixa(caixa.DataMovimento, caixa.Turno);
        }

        /// <summary>
        /// Grava estoque inicial diário baseado nas formações de base de cálculo
        /// </summary>
        private static void gravarEstoqueInicialDiario(DateTime data)
        {
            // Works as an upsert with one row per fuel and date. Tank rows are grouped by fuel,
            // the existing row for that date is reused or a new one is made, and all saves run in
            // one transaction at the end. For example, fuel 2 in tank 1 with 3000.5 and tank 4
            // with 1200.25 stores 4200.75, timestamped with the later of the two tank update
            // times.
            List<Data.EstoqueTanqueCombustivel> listaEstoquesTanques;
            double qtdTotalCombustivel;

            chamarProcedureConsultaEstoqueCombustiveis(0, out listaEstoquesTanques, out qtdTotalCombustivel);

            List<ComandoBD> comandos = new List<ComandoBD>();

            // The list is non-null here because the procedure was called with id 0, which is list
            // mode.
            foreach (var estoqueCombustivel in listaEstoquesTanques.GroupBy(e => e.IdCombustivel))
            {
                var estoqueInicial = Sistema.Sessao.QueryOver<EstoqueInicialDiario>().Where(e => e.Combustivel.Id == estoqueCombustivel.Key && e.DataReferencia == data.Date).Take(1).SingleOrDefault();
                if (estoqueInicial == null)
                {
                    estoqueInicial = new EstoqueInicialDiario()
                    {
                        Combustivel = new Data.Combustivel() { Id = estoqueCombustivel.Key },
                        DataReferencia = data.Date
                    };
                }

                estoqueInicial.Quantidade = Math.Round(estoqueCombustivel.Sum(e => e.Quantidade), 3);
                estoqueInicial.DataHoraAtualizacao = estoqueCombustivel.Max(e => e.DataHoraUltimaAtualizacao);

                var precoVigente = Combustivel.RecuperarPrecoVigente(estoqueInicial.Combustivel);
                // Stores the current cash sale price as a snapshot. It stays 0 when there is no
                // price or the price is not positive.
                if (precoVigente != null && precoVigente.PrecoVendaVista.GetValueOrDefault() > 0) estoqueInicial.PrecoVigenteMomento = precoVigente.PrecoVendaVista.GetValueOrDefault();
                else estoqueInicial.PrecoVigenteMomento = 0;

                comandos.Add(new ComandoBD(estoqueInicial, TipoComandoBD.Salvar));

            }

            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Calcula a quantidade total comprada por tamnque, entre a data de referência da Última Medição Física x Último Caixa
        /// </summary>
        private static double calcularQuantidadeCompradaPorTanqueNoPeriodo(Tanque tanque, DateTime dataUltimaMedicao, short turnoUltimaMedicao, DateTime dataUltimoCaixa, short turnoUltimoCaixa)
        {
            // Sums the quantities distributed to this tank for its current fuel between two (date,
            // shift) points, with both ends included. With the measurement on day D shift 2 and
            // the last shift on D+1 shift 1, a purchase on D shift 1 is excluded, while purchases
            // on D shift 2 and on D+1 shift 1 count. The result is rounded to three decimals.
            return Math.Round(Sistema.Sessao.QueryOver<DistribuicaoCompraTanqueCombustivel>()
                                                    .Where(d => d.Tanque == tanque &&
                                                                d.Combustivel == tanque.Combustivel &&
                                                                (d.DataCompra > dataUltimaMedicao || (d.DataCompra == dataUltimaMedicao && d.Turno >= turnoUltimaMedicao)) &&
                                                                (d.DataCompra < dataUltimoCaixa || (d.DataCompra == dataUltimoCaixa && d.Turno <= turnoUltimoCaixa)))
                                                    .Select(Projections.Sum<DistribuicaoCompraTanqueCombustivel>(x => x.Quantidade)).SingleOrDefault<double>(), 3);
        }

        /// <summary>
        /// Creates or refreshes one open movement row per nozzle for the given date and shift, all
        /// saved in one transaction on the shared session. On failure it logs, waits 2 seconds and
        /// tries again. The counter rises once per pass and a retry happens only while it is below
        /// 2, so there are at most two attempts and a second failure is only logged.
        /// </summary>
        internal static void ExecutarTratamentosMovimentoBicosAberturaCaixa(DateTime dataMovimento, short turno)
        {
            int tentativasRestantes = 0;
            bool deveReprocessar = false;
            do
            {
                tentativasRestantes++;
                deveReprocessar = false;

                try
                {
                    var bicos = Bico.RecuperarTodos(false, false, false, false);
                    var ultimosEncerrantes = Bico.RecuperarUltimosEncerrantesBicosAutomacao();

                    var comandos = new List<ComandoBD>();

                    foreach (var bico in bicos)
                    {
                        var mov = recuperarMovimentoBicoTurno(bico, dataMovimento, turno);

                        // No row for this nozzle, date and shift yet: a new one is created and
                        // marked as created at opening. Existing rows keep their creation type.
                        if (mov == null || mov.Id <= 0)
                        {
                            mov = new MovimentoCombustivelPorBico();
                            mov.TipoCriacaoLinha = Melnorel.RenlaZa.Data.Enum.TiposCriacaoLinhaMovimentoBico.Abertura_DataObjeto;
                        }

                        mov.Bico = bico;
                        mov.CaixaAberto = true;
                        mov.DataMovimento = dataMovimento;
                        mov.TurnoMovimento = turno;

                        // With pump automation and a nozzle in service, the latest reading
                        // received from automation becomes the row's final encerrante. Nozzles
                        // without a reading keep whatever value the row already had.
                        if (Sistema.UtilizaAutomacaoBombas && !bico.BicoFora)
                        {
                            var ultimoEncerrante = ultimosEncerrantes.FirstOrDefault(u => u.Bico.Id == bico.Id);

                            if (ultimoEncerrante != null) mov.EncerranteFinal = ultimoEncerrante.UltimoEncerrante;
                        }

                        bool encontrouEncerranteTurnoAnterior;
                        // Sets the previous shift's closing encerrante. This may fall back to the
                        // row's own EncerranteFinal, which is why the automation reading must be
                        // set before this call.
                        PreencherMovimentoBico_DadosTurnoAnterior(ref mov, Sistema.Sessao, out encontrouEncerranteTurnoAnterior);

                        //Nova implementação: quando estiver utilizando automação o sistema sempre tenta buscar a última foto de encerrante
                        //que foi recebida da automação e preenche o movimento com esse valor
                        //Se algum problema ocorrer (altamente improvável) então preenche o encerrante final do movimento com o anterior

                        if (mov.EncerranteFinal <= 0)
                        {
                            // Without an automation reading, the final value starts equal to the
                            // previous closing, so the shift opens with zero volume sold on this
                            // nozzle.
                            mov.EncerranteFinal = mov.EncerranteFinalTurnoAnterior;
                        }

                        mov.DataHoraUltimaAtualizacao = DateTime.Now;

                        comandos.Add(new ComandoBD(mov, TipoComandoBD.Salvar));
                    }

                    DAO.ExecutarComandosTransacionados(comandos, Sistema.Sessao, false);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, string.Format("ERRO no tratamento dos movimentos de combustível por bico, por ocasião da abertura de caixa (tentativa {0}): {1}", tentativasRestantes, Util.GetExceptionDetails(ex)));

                    if (tentativasRestantes < 2)
                    {
                        System.Threading.Thread.Sleep(2000);
                        deveReprocessar = true;
                    }
                }
            } while (deveReprocessar);
        }

        private static MovimentoCombustivelPorBico recuperarMovimentoBicoTurno(Data.Bico bico, DateTime dataMovimento, short turno)
        {
            // Expects at most one movement row per nozzle, date and shift. Returns null when there
            // is none.
            return Sistema.Sessao.QueryOver<MovimentoCombustivelPorBico>().Where(m => m.Bico == bico && m.DataMovimento == dataMovimento && m.TurnoMovimento == turno).SingleOrDefault();
        }

        /// <summary>
        /// Preenche o movimento do bico informado com os dados da última medição anterior
        /// </summary>
        public static void PreencherMovimentoBico_DadosTurnoAnterior(ref MovimentoCombustivelPorBico movBico, NHibernate.ISession sessao, out bool encontrouEncerranteTurnoAnterior)
        {
            // Tries two sources in order and accepts each only when it is at most 2 days older
            // than the movement's date. For a movement on day D, a source dated D-2 is used but
            // one dated D-3 is not. If neither qualifies, the row's own final encerrante is
            // copied, giving a zero difference, and the flag stays false.
            encontrouEncerranteTurnoAnterior = false;

            var ultimoEncerranteTurno = Bico.ObterEncerranteTurnoAnterior(movBico.Bico, movBico.DataMovimento, movBico.TurnoMovimento, sessao);
            if (ultimoEncerranteTurno != null && ultimoEncerranteTurno.Id > 0 && movBico.DataMovimento.Subtract(ultimoEncerranteTurno.DataMovimento).TotalDays <= 2)
            {
                movBico.EncerranteFinalTurnoAnterior = ultimoEncerranteTurno.EncerranteFinal;
                encontrouEncerranteTurnoAnterior = true;
            }
            else
            {
                // Second source: the nearest earlier movement row of the same nozzle, ordered by
                // date and then shift.
                var movBicoAnterior = RecuperarMovimentoBicoTurnoImediatamenteAnterior(movBico, sessao);
                if (movBicoAnterior != null && movBicoAnterior.Id > 0 && movBico.DataMovimento.Subtract(movBicoAnterior.DataMovimento).TotalDays <= 2)
                {
                    movBico.EncerranteFinalTurnoAnterior = movBicoAnterior.EncerranteFinal;
                    encontrouEncerranteTurnoAnterior = true;
                }
                else movBico.EncerranteFinalTurnoAnterior = movBico.EncerranteFinal;
            }
        }

        #endregion TRATAMENTOS INICIAIS ABERTURA CAIXA

        #region FORMAÇÃO BASE PARA CALCULO ESTOQUE

        /// <summary>
        /// Recupera última medição física dos tanques com data <= data Último Caixa informado por parâmetro
        /// </summary>
        private static MedicaoFisica recuperarUltimaMedicaoFisicaTanque(Tanque tanque, DateTime dataMovimentoUltimoCaixa, short turnoMovimentoUltimoCaixa)
        {
            // Picks the newest measurement at or before the last cash shift's (date, shift),
            // ordered by date and then shift, both descending. It is limited to the tank's current
            // fuel, so readings taken under a previous fuel are ignored.
            var ultimaMedicao = Sistema.Sessao.QueryOver<MedicaoFisica>().Where(m => (m.DataMovimento < dataMovimentoUltimoCaixa || (m.DataMovimento == dataMovimentoUltimoCaixa && m.IdTurno <= turnoMovimentoUltimoCaixa)) && m.Tanque == tanque && m.Combustivel == tanque.Combustivel).OrderBy(m => m.DataMovimento).Desc.ThenBy(m => m.IdTurno).Desc.Take(1).SingleOrDefault();
            return ultimaMedicao;
        }

        #endregion FORMAÇÃO BASE PARA CALCULO ESTOQUE

        #region MÉTODOS ALTERAÇÃO COMBUSTÍVEIS

        internal static bool ValidarEstoqueDentroLimiteTanque(Data.Bico bico, out double estoqueAtualTanque, out double capacidadeEstoqueTanque)
        {
            // Reads the stock before any null checks, so the caller must supply a nozzle whose
            // tank and fuel ids are set.
            estoqueAtualTanque = recuperarEstoqueTanqueCombustivel(bico.Tanque.Id, bico.Tanque.Combustivel.Id);

            // Stays 0 whenever the tank or its type cannot be resolved; in those cases the method
            // returns true, treating the stock as within limits.
            capacidadeEstoqueTanque = 0;

            var tanque = bico.Tanque;
            if (tanque == null || tanque.Id <= 0) return true;

            // Reloads the tank when its type was not loaded with the nozzle, and gives up with
            // true if the type is still missing.
            if (tanque.Tipo == null || tanque.Tipo.Id <= 0) tanque = Combustivel.RecuperarTanque(bico.Tanque.Id);
            if (tanque.Tipo == null || tanque.Tipo.Id <= 0) return true;

            capacidadeEstoqueTanque = tanque.Tipo.CapacidadeTratada;

            // Within limits includes being exactly full. For example, 14800 against a capacity of
            // 15000 returns true, while 15000.001 returns false.
            return estoqueAtualTanque <= capacidadeEstoqueTanque;
        }

        internal static bool ImprimirRelatorioGerencialMedicoesFisicasPAFECF(List<MedicaoFisica> medicoesFisicas)
        {
            // Lines are built for the fiscal printer's column count and passed through
            // Util.SubstringEx with that width.
            int numColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            var sb = new StringBuilder();

            sb.AppendLine("ESTOQUE FÍSICO DE COMBUSTÍVEIS");

            // One line per measurement. The tank id is padded to two digits and the volume uses
            // "00,000.000", whose group and decimal separators follow the current culture: 1234.5
            // prints as 01,234.500 under an English culture and 01.234,500 under Portuguese.
            foreach (var medicao in medicoesFisicas)
                sb.AppendLine(Util.SubstringEx(string.Format("#EF:TA={0} VOL={1} {2}", medicao.Tanque.Id.ToString("00"), medicao.Quantidade.GetValueOrDefault().ToString("00,000.000"), medicao.Tanque.Combustivel.Descricao), numColunas));

            // The trailing line break from the last AppendLine is removed before the text is sent
            // to the printer.
            var rtest = sb.ToString().TrimEnd('\r', '\n');

            return ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialEstoque, rtest);
        }

        /// <summary>
        /// Same layout as the physical stock report, with a different title and a "#PE:TQ= ... VOL=
        /// ..." line prefix. It prints under the same report index and returns the printer call's
        /// result.
        /// </summary>
        internal static bool ImprimirRelatorioGerencialVariacaoVolumetricaNegativaEstoqueTanqueCombustivelPAFECF(List<MedicaoFisica> medicoesFisicas)
        {
            int numColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            var sb = new StringBuilder();
            sb.AppendLine("PERDA DE COMBUSTÍVEIS");

            foreach (var medicao in medicoesFisicas)
                sb.AppendLine(Util.SubstringEx(string.Format("#PE:TQ= {0} VOL= {1} {2}", medicao.Tanque.Id.ToString("00"), medicao.Quantidade.GetValueOrDefault().ToString("00,000.000"), medicao.Tanque.Combustivel.Descricao), numColunas));

            var rtest = sb.ToString().TrimEnd('\r', '\n');


            return ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialEstoque, rtest);
        }

        #endregion MÉTODOS ALTERAÇÃO COMBUSTÍVEIS

        /// <summary>
        /// Rebuilds each tank's stock base, which is the latest physical reading plus purchases
        /// made after it up to the last cash shift. Logs use the replication log type when running
        /// during replication. The age and not-yet-open checks below run only when no caixa is
        /// passed in.
        /// </summary>
        public static void RecalcularBaseCalculoEstoqueTanque(Data.Caixa ultimoCaixa, DateTime dataMovimentoEvento, short turnoMovimentoEvento, Tanque tanque, Melnorel.RenlaZa.Data.Enum.TiposMotivoRecalculoEstoqueTanque motivoRecalculo, bool processandoReplicacao)
        {
            var tipoLog = TiposLog.Erro;
            if (processandoReplicacao) tipoLog = TiposLog.Replicacao;

            Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 1 - " + (tanque == null ? "Todos os tanques" : "tanque " + tanque.Id) + " - motivo: " + motivoRecalculo.ToString());

            if (ultimoCaixa == null)
            {
                // Without a caixa, the last cash shift of the POS that controls the encerrantes is
                // used as the reference point.
                ultimoCaixa = (PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(processandoReplicacao, true));
                Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 2");

                if (ultimoCaixa == null || ultimoCaixa.Id <= 0)
                {
                    Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 2A - não encontrou último caixa do PDV que controla os encerrantes");
                    return;
                }
                else Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 3 - Encontrado último caixa do PDV que controla os encerrantes: ID " + ultimoCaixa.Id);

                // Events 5 or more days older than that shift are ignored. With the shift on day
                // 10, an event on day 5 gives 5 and aborts, while one on day 6 gives 4 and goes
                // on.
                if (ultimoCaixa.DataMovimento.Subtract(dataMovimentoEvento).TotalDays >= 5)
                {
                    Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 3A - abortado pois o evento refere-se a um movimento ocorrido há 5 ou mais dias");
                    return;
                }

                // Events after the last opened shift are ignored. A purchase on the same date but
                // a later shift is still accepted, while a purchase on a later date is not.
                if (dataMovimentoEvento > ultimoCaixa.DataMovimento || (dataMovimentoEvento == ultimoCaixa.DataMovimento && turnoMovimentoEvento > ultimoCaixa.Turno && motivoRecalculo != Melnorel.RenlaZa.Data.Enum.TiposMotivoRecalculoEstoqueTanque.CompraCombustivel))
                {
                    Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 3B - abortado pois movimento ocorreu em dia ou turno ainda não aberto no PDV que controla os encerrantes");
                    return;
                }
            }

            Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 4");

            List<Tanque> listaTanques = null;
            if (tanque != null && tanque.Id > 0)
            {
                listaTanques = new List<Tanque>(); listaTanques.Add(tanque);
                Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 4A");
            }
            else
            {
                // No single tank given, so every tank in force on the event's date and shift is
                // processed.
                listaTanques = Combustivel.RecuperarTodosTanques(true, true, false, dataMovimentoEvento, turnoMovimentoEvento);
                Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 4B");
            }

            if (Util.IsNullOrEmpty(listaTanques))
                Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - abortando pois não há tanques vigentes");
            else
            {
                foreach (var t in listaTanques)
                {
                    Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 5 - tanque " + t.Id);

                    var baseEstoque = recuperarBaseCalculoEstoqueTanque(t, t.Combustivel);
                    bool inserirBasePelaPrimeiraVez = false;

                    if (baseEstoque != null && baseEstoque.Id > 0)
                    {
                        // An existing base is kept when the event is older than its last
                        // measurement. For a measurement event this compares date and shift; for a
                        // purchase it compares date only, so a purchase on the measurement's date,
                        // on any shift, still recalculates.
                        if (motivoRecalculo == Melnorel.RenlaZa.Data.Enum.TiposMotivoRecalculoEstoqueTanque.MedicaoFisica
                            && (dataMovimentoEvento < baseEstoque.DataMovimentoUltimaMedicaoFisica || (dataMovimentoEvento == baseEstoque.DataMovimentoUltimaMedicaoFisica && turnoMovimentoEvento < baseEstoque.TurnoMovimentoUltimaMedicaoFisica)) ||
                            (motivoRecalculo == Melnorel.RenlaZa.Data.Enum.TiposMotivoRecalculoEstoqueTanque.CompraCombustivel && dataMovimentoEvento < baseEstoque.DataMovimentoUltimaMedicaoFisica))
                        {
                            Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 5A - abortado pois a Medição ou Compra que foi incluída/alterada/excluída é anterior à última medição física do tanque");
                            continue;
                        }
                    }
                    else
                    {
                        inserirBasePelaPrimeiraVez = true;
                        // A new base starts with a default date, which is earlier than the cutoff
                        // below, so the measurement lookup always runs for it.
                        baseEstoque = new BaseCalculoEstoqueCombustivel() { Tanque = t, Combustivel = t.Combustivel };
                    }

                    // Purchases normally keep the stored measurement and only recompute the
                    // purchased total. The measurement is looked up again for other motives or
                    // when the stored measurement date is before the fixed cutoff.
                    if (motivoRecalculo != Melnorel.RenlaZa.Data.Enum.TiposMotivoRecalculoEstoqueTanque.CompraCombustivel || baseEstoque.DataMovimentoUltimaMedicaoFisica < new DateTime(2017, 1, 1))
                    {
                        var ultimaMedicaoFisica = recuperarUltimaMedicaoFisicaTanque(t, ultimoCaixa.DataMovimento, ultimoCaixa.Turno);

                        Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 6");

                        if (ultimaMedicaoFisica != null && ultimaMedicaoFisica.Id > 0)
                        {
                            Util.GerarLog(tipoLog, string.Format("Formação de base de cálculo de estoque de combustíveis - passo 7 - última Medição Física encontrada: ID {0} - Data Mov. {1:dd/MM/yyyy} - Turno {2} - Qtd: {3:0.000}", ultimaMedicaoFisica.Id, ultimaMedicaoFisica.DataMovimento, ultimaMedicaoFisica.IdTurno, ultimaMedicaoFisica.Quantidade.GetValueOrDefault()));

                            baseEstoque.DataMovimentoUltimaMedicaoFisica = ultimaMedicaoFisica.DataMovimento;
                            baseEstoque.TurnoMovimentoUltimaMedicaoFisica = (short)ultimaMedicaoFisica.IdTurno;
                            baseEstoque.QuantidadeUltimaMedicaoFisica = ultimaMedicaoFisica.Quantidade.GetValueOrDefault();
                        }
                        else
                        {
                            // With no measurement found, a new base is still saved with zeroed
                            // measurement fields, while an existing base is left untouched for
                            // this tank.
                            if (inserirBasePelaPrimeiraVez)
                                Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis do tanque " + t.Id + " não encontrou medição física recente (últimos 3 dias), mas vai gravar a linha na tabela com os valores zerados");
                            else
                            {
                                Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis do tanque " + t.Id + " abortado, pois não encontrou medição física recente (últimos 3 dias)");
                                continue;
                            }
                        }
                    }

                    // The purchased total is recomputed only when the stored measurement date is
                    // after the cutoff. Otherwise the previously saved value is kept as it was.
                    if (baseEstoque.DataMovimentoUltimaMedicaoFisica > new DateTime(2017, 1, 1))
                    {
                        baseEstoque.QuantidadeCompradaAposUltimaMedicaoFisica = calcularQuantidadeCompradaPorTanqueNoPeriodo(t, baseEstoque.DataMovimentoUltimaMedicaoFisica, baseEstoque.TurnoMovimentoUltimaMedicaoFisica, ultimoCaixa.DataMovimento, ultimoCaixa.Turno);
                        Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis - passo 8 - Qtd Comprada: " + baseEstoque.QuantidadeCompradaAposUltimaMedicaoFisica.ToString("0.000"));
                    }
                    else
                    {
                        Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis do tanque " + t.Id + " não consultou a qtd comprada, pois não encontrou medição física recente");
                    }

                    baseEstoque.DataHoraUltimaAtualizacao = DateTime.Now;
                    // Each tank is saved on its own, not in one transaction, so a failure part-way
                    // leaves earlier tanks already updated.
                    DAO.Salvar(baseEstoque);

                    Util.GerarLog(tipoLog, "Formação de base de cálculo de estoque de combustíveis concluído - passo 9 - tanque " + t.Id);
                }
            }
        }

        #region BASE CALCULO ESTOQUE

        /// <summary>
        /// Recupera base de cálculo do tanque informado
        /// </summary>
        private static BaseCalculoEstoqueCombustivel recuperarBaseCalculoEstoqueTanque(Tanque tanque, Data.Combustivel combustivel)
        {
            // Assumes one base per tank and fuel pair; Take(1) returns just one of them and yields
            // null when none exists.
            return Sistema.Sessao.QueryOver<BaseCalculoEstoqueCombustivel>().Where(b => b.Tanque == tanque && b.Combustivel == combustivel).Take(1).SingleOrDefault();
        }

        #endregion BASE CALCULO ESTOQUE

        #region CONTROLE MOVIMENTO COMBUSTIVEL POR BICO

        /// <summary>
        /// Executa os comandos SQL que deletam registros de movimento de bico de combustível com mais 15 dias do caixa que será ENCERRADO; e
        /// ajusta o status "caixa aberto" para todos os outros bicos
        /// </summary>
        internal static void ExecutarTratamentosMovimentoBicosFechamentoCaixa(DateTime dataMovimento, short turno, ref List<ComandoBD> comandosBD)
        {
            // Nothing is executed here; commands are appended to the caller's list. Rows dated
            // more than 15 days before the closing date are loaded for this Cobertura only, so
            // closing on day 20 queues deletes for rows dated before day 5.
            var monb = Sistema.Sessao.QueryOver<MovimentoCombustivelPorBico>()
                                        .Where(m => m.DataMovimento < dataMovimento.AddDays(-15))
                                        .JoinQueryOver<Data.Bico>(m => m.Bico)
                                        .Where(b => b.Cobertura.Id == Sistema.NumeroCobertura)
                                        .List();

            foreach (var m in monb)
            {
                comandosBD.Add(new ComandoBD(m, TipoComandoBD.Excluir));
            }

            // Queued after the deletes: marks every still-open movement row of this Cobertura as
            // closed, whatever its date or shift.
            comandosBD.Add(new ComandoBD(string.Format("UPDATE mov_combust_bico mov SET mov.caixa_aberto = 0 WHERE mov.bico_id in (select bico_id from bico where cobertura_id = {0}) and mov.caixa_aberto = 1", Sistema.NumeroCobertura), TipoComandoBD.ExecutarSQL));
        }

        public static MovimentoCombustivelPorBico RecuperarMovimentoBicoTurnoImediatamentePosterior(MovimentoCombustivelPorBico movBico, NHibernate.ISession sessao)
        {
            // Nearest later row of the same nozzle, ordered by date and then shift ascending;
            // returns null when the movement is the latest.
            return sessao.QueryOver<MovimentoCombustivelPorBico>().Where(m => m.Bico == movBico.Bico && (m.DataMovimento > movBico.DataMovimento || (m.DataMovimento == movBico.DataMovimento && m.TurnoMovimento > movBico.TurnoMovimento))).OrderBy(m => m.DataMovimento).Asc.OrderBy(m => m.TurnoMovimento).Asc.Take(1).SingleOrDefault();
        }

        public static MovimentoCombustivelPorBico RecuperarMovimentoBicoTurnoImediatamenteAnterior(MovimentoCombustivelPorBico movBico, NHibernate.ISession sessao)
        {
            // Mirror of the method above: the nearest earlier row, ordered by date and then shift
            // descending. Used as the fallback source for the previous closing encerrante.
            return sessao.QueryOver<MovimentoCombustivelPorBico>().Where(m => m.Bico == movBico.Bico && (m.DataMovimento < movBico.DataMovimento || (m.DataMovimento == movBico.DataMovimento && m.TurnoMovimento < movBico.TurnoMovimento))).OrderBy(m => m.DataMovimento).Desc.OrderBy(m => m.TurnoMovimento).Desc.Take(1).SingleOrDefault();
        }

        #endregion CONTROLE MOVIMENTO COMBUSTIVEL POR BICO

        #region PAF ECF

        #region MÉTODOS EVENTOS ENCERRANTES POR BICO

        internal static void PrepararComandoAtualizacaoMovimentoCombustivel_Encerrante(ref List<ComandoBD> comandos, EncerranteTurno et)
        {
            // Sets the final encerrante and resets QTD_VENDIDA_SEM_AUTOMACAO to 0, since a real
            // reading replaces the quantities counted by hand. The ROUND comparison skips rows
            // that already hold the value: a stored 1234.5678 rounds to 1234.568, so a new
            // 1234.568 changes nothing, timestamp included.
            comandos.Add(new ComandoBD(string.Format("UPDATE MOV_COMBUST_BICO mcb SET mcb.ENCERRANTE_FINAL = {0}, mcb.QTD_VENDIDA_SEM_AUTOMACAO = 0, DAT_HORA_ULT_ATUALIZACAO = '{1:yyyy-MM-dd HH:mm:ss}' WHERE mcb.DATA_MOV = '{2:yyyy-MM-dd}' AND mcb.TURNO_MOV = {3} AND mcb.BICO_ID = {4} AND ROUND(mcb.ENCERRANTE_FINAL,3) <> {0}",
                                            Util.ToString(et.EncerranteFinal, "0.000", '.'), DateTime.Now, et.DataMovimento, et.Turno, et.Bico.Id), TipoComandoBD.ExecutarSQL));
        }

        internal static void PrepararComandoAtualizacaoMovimentoCombustivel_VendaSemAutomacao(ref List<ComandoBD> comandos, Data.Venda venda, ItemVenda itemVenda, bool cancelamentoVenda)
        {
            // Adds the item's quantity to the hand-counted sales of the sale's cash date and
            // shift, negated on cancellation: 30.5 adds 30.500 and its cancellation adds -30.500.
            // The parentheses keep "+ (-30.500)" valid SQL. The value arrives as already formatted
            // text, so the ":0.000" format has no effect on it.
            comandos.Add(new ComandoBD(string.Format("UPDATE MOV_COMBUST_BICO mcb SET mcb.QTD_VENDIDA_SEM_AUTOMACAO = COALESCE(QTD_VENDIDA_SEM_AUTOMACAO,0) + ({0:0.000}), DAT_HORA_ULT_ATUALIZACAO = '{1:yyyy-MM-dd HH:mm:ss}' WHERE mcb.DATA_MOV = '{2:yyyy-MM-dd}' AND mcb.TURNO_MOV = {3} AND mcb.BICO_ID = {4}",
                                            Util.ToString(cancelamentoVenda ? itemVenda.Quantidade * -1 : itemVenda.Quantidade, "0.000", '.'), DateTime.Now, venda.Caixa.DataMovimento, venda.Caixa.Turno, itemVenda.Bico.Id), TipoComandoBD.ExecutarSQL));
        }

        #endregion MÉTODOS EVENTOS ENCERRANTES POR BICO

        #endregion PAF ECF
    }
}
