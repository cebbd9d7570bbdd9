/*
 * Runs the database's stored procedures and triggers against rows written the way the application
 * writes them, on one Firebird database shared by the whole class. xUnit builds BancoProcedimentos
 * once for the class, and each test instance opens DBManager on its connection in the constructor
 * and closes it in Dispose. Rows go in through gravar (NHibernate saves in one transaction) or
 * inserir (a raw parameterised INSERT on the session's connection). Results come back through
 * DBManager.Sessao or through obterDados, which uses a connection and transaction of its own.
 * Since the tests share the database, they use separate ids so rows from one test are not counted
 * by another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.DAO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Dados
{
    /// <summary>
    /// One database for the class, brought to the schema by db/CriarBanco.
    /// </summary>
    public class BancoProcedimentos
    {
        /// <summary>
        /// Runs once for the class fixture, so every test in the class works on this one database.
        /// </summary>
        public ConexaoBancoDados Conexao { get; } = BancoTeste.CriarBanco("procedimentos");
    }

    /// <summary>
    /// The stored procedures and triggers of 030's scripts, each called in the form its callers use
    /// (SQL text, argument order and types; through the NHibernate session for Sistema.Sessao
    /// callers, through an FbDataAdapter in a transaction for ComunicacaoRetaguarda.ObterDados
    /// callers) on rows written here with the values the code writes.
    /// </summary>
    public class ProcedimentosTests : IClassFixture<BancoProcedimentos>, IDisposable
    {
        /// <summary>
        /// Only DBManager's session is opened and closed per test; the database itself outlives the
        /// test.
        /// </summary>
        private readonly ConexaoBancoDados conexao;

        public ProcedimentosTests(BancoProcedimentos banco)
        {
            conexao = banco.Conexao;
            DBManager.AbrirConexao(conexao);
        }

        public void Dispose()
        {
            DBManager.FecharConexao(conexao);
        }

        [Fact]
        public void DataFechamentoPeloPrazoENotaAPrazoGravadaSemEla()
        {
            // Prazo.cs: TipoFechamento 1 counts business days; Fechamento closes on DIA_1..DIA_3 of the month.
            var corridos = new Prazo { Id = 11, Descricao = "30 DIAS", TipoFechamento = 0, Dia1 = 30, Fechamento = false };
            // TipoFechamento 1 counts business days: from Friday 15 March, three business days
            // skip the weekend and land on Wednesday 20 March.
            var uteis = new Prazo { Id = 12, Descricao = "3 DIAS UTEIS", TipoFechamento = 1, Dia1 = 3, Fechamento = false };
            var mensal = new Prazo { Id = 13, Descricao = "DIAS 10 E 25", TipoFechamento = 0, Dia1 = 10, Dia2 = 25, Fechamento = true };
            var cliente = new Cliente { Id = 1101, Codigo = 1101, Nome = "CLIENTE PRAZO", TipoPessoa = "F", Prazo = corridos };
            gravar(corridos, uteis, mensal, cliente);

            // 30 calendar days from 15 March: March has 31 days, so 15 + 30 − 31 gives 14 April.
            Assert.Equal(new DateTime(2024, 4, 14), calcularDataFechamento(11, new DateTime(2024, 3, 15)));
            Assert.Equal(new DateTime(2024, 3, 20), calcularDataFechamento(12, new DateTime(2024, 3, 15))); // sexta + 3 dias uteis
            // 26 March is past both closing days, 10 and 25, so the next closing is the 10th of
            // the following month.
            Assert.Equal(new DateTime(2024, 4, 10), calcularDataFechamento(13, new DateTime(2024, 3, 26)));
            // No prazo 99 exists, and the base date comes back unchanged.
            Assert.Equal(new DateTime(2024, 3, 15), calcularDataFechamento(99, new DateTime(2024, 3, 15)));

            // The sale saves the note without a closing date and reads it back
            // (Venda.RecuperarDataFechamentoNotaPrazoECartaFrete).
            var requisicao = new Requisicao { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 15), Valor = 10, Situacao = SituacoesNotaPrazo.Aberta };
            var cartaFrete = new CartaFrete { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 16), Turno = 1, Valor = 10, Situacao = SituacoesNotaPrazo.EmAberto };
            // The projection reads the stored row, whose date follows the client's 30-day prazo:
            // 15 March gives 14 April, 16 March gives 15 April.
            gravar(requisicao, cartaFrete);

            Assert.Equal(new DateTime(2024, 4, 14), lerDataFechamento<Requisicao>(requisicao.Id));
            Assert.Equal(new DateTime(2024, 4, 15), lerDataFechamento<CartaFrete>(cartaFrete.Id));
        }

        [Fact]
        public void PosicaoDeCreditoDoClienteContaNotasEChequesEmAberto()
        {
            // atributo only loads a reference, so the limit rows must exist before the values that
            // point at them are saved.
            garantirAtributos();
            var cliente = new Cliente { Id = 1201, Codigo = 1201, Nome = "CLIENTE CREDITO", TipoPessoa = "F", NumeroCPFCNPJ = "11122233344" };
            gravar(cliente,
                new ValorParametroPessoa { Pessoa = cliente, ParametroAtributoLogico = atributo(8), Valor = "1.000,00" },
                new ValorParametroPessoa { Pessoa = cliente, ParametroAtributoLogico = atributo(20), Valor = "500" },
                // Both members the code writes for an open note count; a cancelled one does not.
                new Requisicao { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 10), DataFechamento = new DateTime(2024, 4, 10), Valor = 100, Situacao = SituacoesNotaPrazo.Aberta },
                new Requisicao { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 11), DataFechamento = new DateTime(2024, 4, 5), Valor = 50, Situacao = SituacoesNotaPrazo.EmAberto },
                new Requisicao { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 12), DataFechamento = new DateTime(2024, 4, 1), Valor = 70, Situacao = SituacoesNotaPrazo.Cancelada },
                new CartaFrete { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 13), DataFechamento = new DateTime(2024, 4, 20), Turno = 1, Valor = 30, Situacao = SituacoesNotaPrazo.EmAberto },
                // TelaEntradaDadosCheques writes EmAberto; Venda cancels with Cancelado.
                new Cheque { CPF_CNPJ_Titular = "11122233344", Valor = 200, DataDeposito = new DateTime(2024, 4, 1), Situacao = SituacoesCheque.EmAberto },
                new Cheque { CPF_CNPJ_Titular = "11122233344", Valor = 40, DataDeposito = new DateTime(2024, 4, 1), Situacao = SituacoesCheque.Cancelado },
                new ChequeDevolvido { NumeroCPFCNPJTitular = "11122233344", Valor = 25 });

            // Cliente.AtualizarPosicaoCreditoCliente
            var retorno = (object[])DBManager.Sessao.CreateSQLQuery(string.Format("SELECT valor_total_abertoret, saldoret, qtd_total_docs_abertosret, data_vencimento_mais_antigaret, valor_total_cheques_abertosret, saldo_chequesret, qtd_total_cheques_abertosRet FROM USP_ATUALIZA_SITUACAO_CREDITO ({0})", cliente.Id)).UniqueResult();

            // Open notes: 100 + 50 + 30 = 180, with the cancelled 70 left out; against the limit
            // "1.000,00", read as 1000, the balance is 820.
            Assert.Equal(180d, retorno[0] as double?);
            Assert.Equal(820d, retorno[1] as double?);
            // Three open documents; the earliest due date among them is 5 April, because the
            // cancelled note due on 1 April does not count.
            Assert.Equal(3, retorno[2] as int?);
            Assert.Equal(new DateTime(2024, 4, 5), retorno[3] as DateTime?);
            // Cheques: 200 open plus 25 returned makes 225, with the cancelled 40 left out; 500 −
            // 225 = 275, over two cheques.
            Assert.Equal(225d, retorno[4] as double?);
            Assert.Equal(275d, retorno[5] as double?);
            Assert.Equal(2, retorno[6] as int?);

            // Clear makes Get read the stored position from the database rather than any copy in
            // the session, and it matches what the procedure returned.
            DBManager.Sessao.Clear();
            PosicaoCredito posicao = DBManager.Sessao.Get<PosicaoCredito>(cliente.Id);
            Assert.Equal(820d, posicao.SaldoCreditoNotasPrazo);
            Assert.Equal(2, posicao.QtdChequesEmAberto);
        }

        [Fact]
        public void SaldoDeCreditoDoConveniadoEDoVeiculo()
        {
            garantirAtributos();
            var conveniador = new Cliente { Id = 1301, Codigo = 1301, Nome = "CONVENIADOR", TipoPessoa = "J" };
            var conveniado = new Conveniado { Id = 1302, Codigo = 1302, Nome = "MOTORISTA", TipoPessoa = "F", Conveniador = conveniador };
            var veiculo = new Veiculo { Placa = "TST1A23" };
            gravar(conveniador, conveniado, veiculo,
                new ValorParametroPessoa { Pessoa = conveniado, ParametroAtributoLogico = atributo(8), Valor = "300" },
                new ValorParametroVeiculo { Veiculo = veiculo, ParametroAtributoLogico = atributo(64), Valor = "500" },
                new Requisicao { Cliente = conveniador, Conveniado = conveniado, DataMovimento = new DateTime(2024, 3, 10), Valor = 120, Situacao = SituacoesNotaPrazo.EmAberto },
                new Requisicao { Cliente = conveniador, DataMovimento = new DateTime(2024, 3, 10), Valor = 40, Situacao = SituacoesNotaPrazo.Aberta },
                new Requisicao { Cliente = conveniador, Placa = "TST1A23", DataMovimento = new DateTime(2024, 3, 11), Valor = 100, Situacao = SituacoesNotaPrazo.Aberta },
                new Requisicao { Cliente = conveniador, Placa = "TST1A23", DataMovimento = new DateTime(2024, 4, 2), Valor = 80, Situacao = SituacoesNotaPrazo.Aberta },
                new CartaFrete { Cliente = conveniador, Placa = "TST1A23", DataMovimento = new DateTime(2024, 3, 12), Turno = 1, Valor = 50, Situacao = SituacoesNotaPrazo.EmAberto });

            // Cliente.ConsultarSaldoAtualCreditoNotasPrazo: a conveniado goes with its conveniador's id,
            // a vehicle without a person with the plate alone.
            Assert.Equal(180d, calcularSaldoCredito(TiposEntidadeCredito.Conveniado, conveniador.Id, conveniado.Id, string.Empty, new DateTime(2024, 3, 31)));
            // The conveniado's limit of 300, less its own 120 note, gives 180; the conveniador's
            // 40 note without a conveniado is not counted. The vehicle's limit of 500, less 100 +
            // 50 on its plate up to 31 March, gives 350; the 80 note of 2 April falls after that
            // date. The plate is passed without its hyphen, matching the stored TST1A23.
            Assert.Equal(350d, calcularSaldoCredito(TiposEntidadeCredito.Veiculo, 0, 0, "TST-1A23".Replace("-", "").Trim(), new DateTime(2024, 3, 31)));
        }

        [Fact]
        public void EncerranteDoAbastecimentoSemAutomacao()
        {
            // The nozzle opens at 1000 litres, and the meter readings below build on that.
            gravar(new Bico { Id = 41, EncerranteAberturaLitros = 1000 });
            inserir("ITEM_VENDA", ("ITEM_VENDA_ID", 4101), ("BICO_ID", 41), ("QTDE", 10.5));
            inserir("ITEM_VENDA", ("ITEM_VENDA_ID", 4102), ("BICO_ID", 41), ("QTDE", 4.25));

            // Each item adds its quantity to the last meter reading: 1000 + 10.5 = 1010.5, then
            // 1010.5 + 4.25 = 1014.75.
            object[] primeiro = obterEncerranteManual(4101, 41, 10.5);
            object[] segundo = obterEncerranteManual(4102, 41, 4.25);
            // Asking again for item 4101 returns the same encerrante id and reading, not 10.5
            // added a second time.
            object[] repetido = obterEncerranteManual(4101, 41, 10.5);

            Assert.True((primeiro[0] as int?) > 0);
            Assert.Equal(1010.5, primeiro[1] as double?);
            Assert.Equal(1014.75, segundo[1] as double?);
            Assert.Equal(primeiro, repetido);

            // The nozzle's last meter is kept in ULT_ENCERRANTE_BICO, its key given by the trigger.
            UltimoEncerranteBico ultimo = DBManager.Sessao.QueryOver<UltimoEncerranteBico>().Where(u => u.Bico.Id == 41).SingleOrDefault();
            Assert.True(ultimo.Id > 0);
            Assert.Equal(1014.75, ultimo.UltimoEncerrante);
        }

        [Fact]
        public void AbastecimentoDaAutomacaoDoPendente()
        {
            var pendente = new AbastecimentoPendente
            {
                Id = 5101, Bico = new Bico { Id = 51 }, DataHora = new DateTime(2024, 3, 15, 10, 0, 0), DataHoraAutomacao = new DateTime(2024, 3, 15, 10, 0, 0),
                EncerranteInicial = 2000, EncerranteFinal = 2020, Quantidade = 20, PrecoUnitario = 5.5, ValorTotal = 110
            };
            // The nozzle is saved before the pending fill that refers to it.
            gravar(pendente.Bico, pendente);

            // Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente
            object[] incluido = obterAbastecimentoAutomacao(pendente.Id);
            // The first call builds the automation fill and flags it 1; a second call returns the
            // same id flagged 0; an unknown pending id gives 0 and 0.
            object[] existente = obterAbastecimentoAutomacao(pendente.Id);
            object[] semPendente = obterAbastecimentoAutomacao(5199);

            int id = (incluido[0] as int?).GetValueOrDefault();
            Assert.True(id > 0);
            Assert.Equal((short)1, incluido[1] as short?);
            Assert.Equal(new object[] { id, (short)0 }, existente);
            Assert.Equal(new object[] { 0, (short)0 }, semPendente);

            // The row is the one the constructor AbastecimentoAutomacao(AbastecimentoPendente) builds.
            var esperado = new AbastecimentoAutomacao(pendente);
            // Clear makes RecuperarUnico read the written row rather than a cached object;
            // esperado is built in memory only, for comparison.
            DBManager.Sessao.Clear();
            AbastecimentoAutomacao gravado = DAO.DAO.RecuperarUnico<AbastecimentoAutomacao>(DBManager.Sessao, id);
            Assert.Equal(esperado.Situacao, gravado.Situacao);
            Assert.Equal(esperado.IdAbastecimentoPendente, gravado.IdAbastecimentoPendente);
            Assert.Equal(esperado.Quantidade, gravado.Quantidade);
            Assert.Equal(esperado.EncerranteFinal, gravado.EncerranteFinal);
            Assert.Equal(esperado.ValorTotal, gravado.ValorTotal);
            Assert.Equal(esperado.Bico.Id, gravado.Bico.Id);
            // The pending fill is left pointing at the automation fill that was created for it.
            Assert.Equal(id, DBManager.Sessao.Get<AbastecimentoPendente>(pendente.Id).AbastecimentoAutomacao.Id);
        }

        [Fact]
        public void EstoqueDeCombustivelNosTanques()
        {
            // Load below returns a reference to this raw row without reading it.
            inserir("COMBUSTIVEL", ("COMBUSTIVEL_ID", 61), ("DESCRICAO", "GASOLINA"), ("ABREVIACAO", "GC"), ("CODNOME", "GC"), ("ORDEM", 1), ("SN_LMC", 1));
            var tanque = new Tanque { Id = 61, LeituraEspecifica = false, Combustivel = DBManager.Sessao.Load<Combustivel>(61) };
            var bico = new Bico { Id = 61, Tanque = tanque };
            // 5000 measured plus 1000 bought makes 6000; the 15 March movement brings the stock to
            // 5798, and the 16 March one, 100 litres on the meter (10200 to 10300), brings it to
            // 5698.
            gravar(tanque, bico,
                new BaseCalculoEstoqueCombustivel
                {
                    Tanque = tanque, Combustivel = tanque.Combustivel, DataMovimentoUltimaMedicaoFisica = new DateTime(2024, 3, 15), TurnoMovimentoUltimaMedicaoFisica = 1,
                    QuantidadeUltimaMedicaoFisica = 5000, QuantidadeCompradaAposUltimaMedicaoFisica = 1000, DataHoraUltimaAtualizacao = new DateTime(2024, 3, 15, 8, 0, 0)
                },
                new MovimentoCombustivelPorBico
                {
                    Bico = bico, DataMovimento = new DateTime(2024, 3, 15), TurnoMovimento = 1, EncerranteFinalTurnoAnterior = 10000, EncerranteFinal = 10200,
                    QuantidadeTotalVendidaSemAutomacao = 5, TotalAfericoes = 3, DataHoraUltimaAtualizacao = new DateTime(2024, 3, 15, 14, 0, 0)
                },
                new MovimentoCombustivelPorBico
                {
                    Bico = bico, DataMovimento = new DateTime(2024, 3, 16), TurnoMovimento = 1, EncerranteFinalTurnoAnterior = 10200, EncerranteFinal = 10300,
                    DataHoraUltimaAtualizacao = new DateTime(2024, 3, 16, 14, 0, 0)
                });

            // EstoqueTanqueCombustivel.chamarProcedureConsultaEstoqueTanque: up to the last movement
            Assert.Equal(5698d, DBManager.Sessao.CreateSQLQuery(string.Format(@"select QTDESTOQUE from USP_ESTOQUE_TANQUE_COMB({0}, {1})", 61, 61)).UniqueResult() as double?);

            // EstoqueTanqueCombustivel.chamarProcedureConsultaEstoqueCombustiveis: up to the till's date and shift;
            // the tank, written with no deactivation date (DateTime.MinValue), is in use.
            var porCombustivel = DBManager.Sessao.CreateSQLQuery(string.Format(@"select {0} from usp_estoque_combustivel({1}, '{2:yyyy-MM-dd}', {3})",
                "SUM(QtdEstoqueRet)", "61", new DateTime(2024, 3, 15), (short)1)).UniqueResult() as double?;
            // This figure stops at 15 March, shift 1, so the 16 March movement is not in it.
            Assert.Equal(5798d, porCombustivel);

            // With "null" for the fuel id, the rows come per tank, and Single picks tank 61 out of
            // whatever else the shared database holds.
            var tanques = DBManager.Sessao.CreateSQLQuery(string.Format(@"select {0} from usp_estoque_combustivel({1}, '{2:yyyy-MM-dd}', {3})",
                "TanqueIdRet, CombustivelIdRet, QtdEstoqueRet, DataHoraUltimaAtualizacaoRet", "null", new DateTime(2024, 3, 15), (short)1)).List().Cast<object[]>().ToList();
            object[] linha = tanques.Single(t => (t[0] as int?) == 61);
            Assert.Equal(61, linha[1] as int?);
            // The last update is the 15 March movement's 14:00, not the base's 08:00 and not the
            // later 16 March movement.
            Assert.Equal(new DateTime(2024, 3, 15, 14, 0, 0), linha[3] as DateTime?);
        }

        [Fact]
        public void UltimosIdsDosMovimentos()
        {
            // These ids lie far above those of the other tests, so each inserted row is its
            // table's maximum in the shared database.
            inserir("VENDA", ("VENDA_ID", 900071));
            inserir("VENDA_LANCAMENTO_MANUAL", ("VENDA_LANC_MANUAL_ID", 900072));
            inserir("AFERICAO", ("AFERICAO_ID", 900073));
            inserir("MANUTENCAO_BICO", ("MANUTENCAO_BICO_ID", 900074));

            // Fiscal.obterUltimosIDsMovimentosBD
            var retorno = (object[])DBManager.Sessao.CreateSQLQuery("SELECT maxVendaId, maxVendaManualId, maxAfericaoId, maxManutencaoBicoId FROM usp_obtem_ultimos_ids_mov").UniqueResult();

            Assert.Equal(new object[] { 900071, 900072, 900073, 900074 }, retorno);
        }

        [Fact]
        public void ProximosNumerosDeReciboExtratoEDocumento()
        {
            // Quitacao.SolicitarQuitacao reads each id from the first column of its table.
            foreach (string gerador in new[] { "sp_gen_recibo_pagamento_id", "sp_gen_recibo_pag_cheque_id", "sp_gen_extrato_id" })
            {
                // The step survives obterDados' rollback, so the second read is one higher.
                int primeiro = Convert.ToInt32(obterDados("SELECT * FROM " + gerador, false).Rows[0][0]);
                int segundo = Convert.ToInt32(obterDados("SELECT * FROM " + gerador, false).Rows[0][0]);
                Assert.True(primeiro > 0);
                Assert.Equal(primeiro + 1, segundo);
            }

            // NFSe: reserves the next RPS number (committed), then only reads it.
            Assert.Equal(1, obterDados(string.Format("SELECT numDoc FROM sp_obtem_prox_num_doc('{0}', 1)", "12345678000199"), true).Rows[0][0] as int?);
            // Committed reservations for a CNPJ with no row written beforehand: the first gives 1
            // and the second gives 2.
            Assert.Equal(2, obterDados(string.Format("SELECT numDoc FROM sp_obtem_prox_num_doc('{0}', 1)", "12345678000199"), true).Rows[0][0] as int?);
            // A plain read of GERADOR_NF, rolled back, shows the next free number, 3.
            Assert.Equal(3, obterDados(string.Format("SELECT FIRST 1 NUMERO_PROX_RPS FROM GERADOR_NF WHERE NUM_CNPJ='{0}'", "12345678000199"), false).Rows[0][0] as int?);
        }

        [Fact]
        public void PerfilDaEmpresaOuDaRede()
        {
            // RetaguardaCaixa: profile 126 of the connection's company, as an integer.
            string comando = string.Format("SELECT valor_integer FROM sp_perfil_empresa_rede ({0}, 126)", 1);
            // Only the network profile exists at first, so its "1" comes back as the integer 1.
            gravar(new PerfilRede { PerfilId = 126, Valor = "1" });
            Assert.Equal(1, obterDados(comando, false).Rows[0][0] as int?);

            // Once the company has its own profile 126, its "0" wins over the network's.
            gravar(new PerfilEmpresa { PerfilId = 126, Valor = "0" });
            Assert.Equal(0, obterDados(comando, false).Rows[0][0] as int?);
        }

        [Fact]
        public void DocumentosEmAbertoParaQuitacao()
        {
            var cliente = new Cliente { Id = 1801, Codigo = 1801, Nome = "CLIENTE QUITACAO", TipoPessoa = "F" };
            var extratoFechado = new Extrato { Cliente = cliente, DataVencimento = new DateTime(2024, 4, 10), Valor = 999, EmpresaId = 1, Situacao = SituacoesNotaPrazo.Liquidada };
            var notaComParcela = new Requisicao { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 2), Valor = 60, EmpresaId = 1, Situacao = SituacoesNotaPrazo.Aberta };
            gravar(cliente, extratoFechado, notaComParcela,
                new Requisicao { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 1), Valor = 100, EmpresaId = 1, Situacao = SituacoesNotaPrazo.EmAberto },
                new Requisicao { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 1), Valor = 70, EmpresaId = 1, Situacao = SituacoesNotaPrazo.Cancelada },
                new Requisicao { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 1), Valor = 80, EmpresaId = 1, Situacao = SituacoesNotaPrazo.Aberta, Extrato = extratoFechado },
                new ParcelaCrediario { Requisicao = notaComParcela, DataVencimento = new DateTime(2024, 4, 2), NumeroDocumento = "60/1", Valor = 60, EmpresaId = 1, NumeroParcela = 1, Situacao = SituacoesNotaPrazo.EmAberto },
                new CartaFrete { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 3), Turno = 1, NumeroDocumento = "CF1", Valor = 30, EmpresaId = 1, Situacao = SituacoesNotaPrazo.Aberta },
                new Extrato { Cliente = cliente, DataVencimento = new DateTime(2024, 3, 20), Valor = 40, EmpresaId = 1, Situacao = SituacoesNotaPrazo.EmAberto },
                new Boleto { Cliente = cliente, DataVencimento = new DateTime(2024, 3, 25), Valor = 50, EmpresaId = 1, Situacao = SituacoesNotaPrazo.EmAberto });

            // Quitacao.recuperarDocumentosQuitacaoCliente / RecuperarNotasAbertoCliente
            DataTable documentos = obterDados(string.Format("SELECT * FROM sp_quitacao_notas_prazo({0},{1},{2},'{3:yyyy-MM-dd}','S',NULL,NULL)", "NULL", 1, cliente.Id, new DateTime(2024, 3, 31)), false);

            // Sorted by document type, since the procedure's row order is not checked.
            var lidos = documentos.Rows.Cast<DataRow>()
                .Select(r => new { Doc = r["DOC"].ToString(), Valor = (decimal)r["VAL_TOTAL"], Movimento = (DateTime)r["DAT_MOVIMENTO"] })
                .OrderBy(d => d.Doc).ToList();
            // Left out: the cancelled 70, the 80 note on a settled statement, and that statement's
            // 999. The 60 note with an installment appears once, as its installment CRD, not as
            // REQ.
            Assert.Equal(new[] { "BLQ", "CRD", "EXT", "FRE", "REQ" }, lidos.Select(d => d.Doc));
            // The values in that order are boleto 50, installment 60, statement 40, freight letter
            // 30 and note 100.
            Assert.Equal(new[] { 50m, 60m, 40m, 30m, 100m }, lidos.Select(d => d.Valor));
            // The installment row carries its note's movement date, 2 March.
            Assert.Equal(new DateTime(2024, 3, 2), lidos.Single(d => d.Doc == "CRD").Movimento);
        }

        [Fact]
        public void ExtratoDasNotasQuitadasPeloRecibo()
        {
            var cliente = new Cliente { Id = 1901, Codigo = 1901, Nome = "CLIENTE EXTRATO", TipoPessoa = "F" };
            gravar(cliente);
            // Till 1901 holds the sale (10 March, shift 2), and till 1902 holds the receipt (20
            // March).
            inserir("CAIXA", ("CAIXA_ID", 1901), ("DAT_MOVIMENTO", new DateTime(2024, 3, 10)), ("TURNO_ID", 2), ("STATUS", 0));
            inserir("CAIXA", ("CAIXA_ID", 1902), ("DAT_MOVIMENTO", new DateTime(2024, 3, 20)), ("TURNO_ID", 1), ("STATUS", 0));
            inserir("PRODUTO_NIVEL1", ("PRODUTO_NIVEL1_ID", 1901), ("DESCRICAO", "LUBRIFICANTES"));
            inserir("PRODUTO", ("PRODUTO_ID", 1901), ("DESCRICAO", "OLEO 1L"), ("PRODUTO_NIVEL1_ID", 1901));
            inserir("VENDA", ("VENDA_ID", 1901), ("CAIXA_ID", 1901), ("PLACA", "ABC1234"), ("MOTORISTA", "JOAO"));
            // PDV.VendaItemSmartPos.cs writes Registrado for a sold item; Venda cancels it with Cancelado.
            inserir("ITEM_VENDA", ("ITEM_VENDA_ID", 1901), ("VENDA_ID", 1901), ("NUMERO_ITEM", 1), ("PRODUTO_ID", 1901), ("QTDE", 2.0), ("VAL_TOTAL", 50.0), ("SITUACAO", (short)SituacoesItemVenda.Registrado));
            inserir("ITEM_VENDA", ("ITEM_VENDA_ID", 1902), ("VENDA_ID", 1901), ("NUMERO_ITEM", 2), ("PRODUTO_ID", 1901), ("QTDE", 1.0), ("VAL_TOTAL", 25.0), ("SITUACAO", (short)SituacoesItemVenda.Cancelado));
            inserir("PAGAMENTO", ("PAGAMENTO_ID", 1901), ("VENDA_ID", 1901), ("VALOR", 50.0));
            inserir("DETALHE_PGTO_NOTA_PRAZO", ("DETALHE_PGTO_NOTA_PRAZO_ID", 1901), ("PAGAMENTO_ID", 1901));
            // Load gives a reference to the raw-inserted payment detail 1901, which ties this note
            // to the sale through its payment.
            var comVenda = new Requisicao
            {
                Cliente = cliente, DataMovimento = new DateTime(2024, 3, 10), Valor = 50, EmpresaId = 1, Situacao = SituacoesNotaPrazo.Quitado,
                DetalhePagamentoNotaPrazo = DBManager.Sessao.Load<DetalhePagamentoNotaPrazo>(1901)
            };
            var semVenda = new Requisicao { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 12), Valor = 30, EmpresaId = 1, Situacao = SituacoesNotaPrazo.RECEBIDA };
            gravar(comVenda, semVenda,
                new Requisicao { Cliente = cliente, DataMovimento = new DateTime(2024, 3, 12), Valor = 70, EmpresaId = 1, Situacao = SituacoesNotaPrazo.Cancelada });
            // Receipt 77 is the one the query below filters on.
            inserir("QUITACAO", ("QUITACAO_ID", 1901), ("RECIBO_ID", 77), ("CLIENTE_ID", cliente.Id), ("CAIXA_ID", 1902), ("DATA_HORA_CPU", new DateTime(2024, 3, 20, 9, 0, 0)), ("VALOR_TOTAL", 80.0));

            // Quitacao.ObterDadosRequisicoes: company, the till's date twice, client company, client,
            // three nulls, 'N', three nulls.
            var lista = new List<string> { "1", "'2024-03-20'", "'2024-03-20'", "1", cliente.Id.ToString(), "null", "null", "null", "'N'", "null", "null", "null" };
            DataTable linhas = obterDados(string.Format("SELECT * FROM sp_extrato_nota_prazo_quitada({0}) WHERE RECIBO_PAGAMENTO_ID IN ({1}) " +
                                "AND NOTA_TIPO <> 2;", string.Join(",", lista), 77), false);

            // There is one row for the note paid in the sale and one for the note without a sale;
            // the cancelled note adds none.
            Assert.Equal(2, linhas.Rows.Count);
            // Rows are taken by position, so this depends on the procedure returning the sale's
            // note first.
            DataRow item = linhas.Rows[0], nota = linhas.Rows[1];
            Assert.Equal(comVenda.Id, int.Parse(item["NOTA_ID"].ToString()));
            Assert.Equal(new DateTime(2024, 3, 10), (DateTime)item["DAT_MOVIMENTO"]);
            Assert.Equal("2", item["TURNO_ID"].ToString());
            Assert.Equal("ABC1234", item["PLACA_ID"].ToString());
            // The item details come from the sale: the product, its group, and only the registered
            // item's quantity 2 and value 50, not the cancelled 25.
            Assert.Equal("OLEO 1L", item["DESCRICAO"].ToString());
            Assert.Equal("LUBRIFICANTES", item["NIVEL1_DESCRICAO"].ToString());
            Assert.Equal(2m, Convert.ToDecimal(item["QTDE"]));
            Assert.Equal(50m, (decimal)item["VAL_ITEM"]);
            Assert.Equal(semVenda.Id, int.Parse(nota["NOTA_ID"].ToString()));
            // Without a sale, the row carries the note's own value.
            Assert.Equal(30m, (decimal)nota["VAL_ITEM"]);
        }

        [Fact]
        public void CriarBancoDeNovoNaoMudaOEsquema()
        {
            // As when 030 updates with the programs closed: no connection holds the procedures.
            DBManager.FecharConexao(conexao);
            List<string> antes = lerEsquema();
            // Checking for a known trigger makes sure the schema read is not empty, which would
            // let the comparison pass on nothing.
            Assert.Contains(antes, s => s.StartsWith("TRIGGER REQUISICAO_BI REQUISICAO"));
            // Pooled connections, such as those obterDados disposed, may stay open; clearing every
            // pool closes them before CriarBanco runs.
            FbConnection.ClearAllPools();

            // Runs the schema script again on a database that already has it.
            CriarBanco.Executar(conexao);

            // Both lists are sorted, so any changed, added or dropped object shows up as a
            // difference.
            Assert.Equal(antes, lerEsquema());
        }

        #region Chamadas como as dos chamadores

        /// <summary>
        /// The base date goes into the SQL text as a quoted yyyy-MM-dd literal; a result that is
        /// not a date comes back as null.
        /// </summary>
        private DateTime? calcularDataFechamento(int idPrazo, DateTime dataBaseCalculo)
        {
            // Cartao.CalcularDataDepositoCartao_PorPrazo
            return DBManager.Sessao.CreateSQLQuery(string.Format("SELECT dat_fechamento FROM SP_CALCULA_DAT_FECHAMENTO ({0},'{1:yyyy-MM-dd}')", idPrazo, dataBaseCalculo)).UniqueResult() as DateTime?;
        }

        private DateTime lerDataFechamento<T>(int id) where T : class
        {
            // Projects only the DataFechamento property of the row with this id, which sends a
            // query to the database.
            return DBManager.Sessao.CreateCriteria<T>().Add(Restrictions.IdEq(id)).SetProjection(Data.Extensions.SetAlias("DataFechamento")).UniqueResult<DateTime>();
        }

        /// <summary>
        /// The type, the client and conveniado ids and the date are written into the SQL text; only
        /// the plate is a bound parameter, so an empty plate passes as an empty string.
        /// </summary>
        private double? calcularSaldoCredito(TiposEntidadeCredito tipoEntidade, int idCliente, int idConveniado, string placa, DateTime dataFechamento)
        {
            string strProcedure = string.Format("SELECT saldo_NP FROM SP_CALCULA_SALDO_CREDITO ({0}, {1}, {2}, :placa, '{3:yyyy-MM-dd}')", (short)tipoEntidade, idCliente, idConveniado, dataFechamento);
            return DBManager.Sessao.CreateSQLQuery(strProcedure).SetString("placa", placa).UniqueResult() as double?;
        }

        /// <summary>
        /// The quantity is formatted with three decimals in the invariant culture, 10.5 as
        /// "10.500", so a comma-decimal culture cannot split it into two arguments.
        /// </summary>
        private object[] obterEncerranteManual(int idItemVenda, int idBico, double quantidade)
        {
            // Abastecimento.PreencherEncerrantesAbastecimentoManual
            return (object[])DBManager.Sessao.CreateSQLQuery(string.Format("select encerranteId, encerranteFinal from USP_OBTEM_ENCERR_ABASTEC_MANUAL({0},{1},{2})",
                idItemVenda, idBico, quantidade.ToString("0.000", CultureInfo.InvariantCulture))).UniqueResult();
        }

        /// <summary>
        /// Binds the pending id as a named parameter and returns the procedure's two columns as one
        /// row.
        /// </summary>
        private object[] obterAbastecimentoAutomacao(int idAbastecimentoPendente)
        {
            return (object[])DBManager.Sessao.CreateSQLQuery("SELECT idAbastAutomacao, abastecimentoIncluido FROM USP_OBTEM_ABAST_AUTOMACAO (:idAbastecimentoPendente)")
                .SetParameter("idAbastecimentoPendente", idAbastecimentoPendente).UniqueResult();
        }

        /// <summary>
        /// As ComunicacaoConexaoDireta.ObterDados: one read-committed transaction on its own
        /// connection, rolled back unless commit is asked, rows filled by an FbDataAdapter.
        /// </summary>
        private DataTable obterDados(string comando, bool commit)
        {
            // A connection of its own, apart from the session's, so its transaction does not touch
            // the session's.
            using (var conexaoRetaguarda = new FbConnection(conexao.ObterStringConexaoFirebird()))
            {
                conexaoRetaguarda.Open();
                // The transaction is read-committed and waits on locks; it gets write access only
                // when the call commits.
                var opcoes = new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Shared | FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted |
                                          (commit ? FbTransactionBehavior.Write : FbTransactionBehavior.Read)
                };
                using (FbTransaction transacao = conexaoRetaguarda.BeginTransaction(opcoes))
                using (var adaptador = new FbDataAdapter(new FbCommand(comando.Replace("\r", "").Replace("\n", ""), conexaoRetaguarda, transacao)))
                {
                    var tabela = new DataTable();
                    adaptador.Fill(tabela);
                    // Without commit the transaction is rolled back, so a read leaves no changes
                    // except non-transactional ones such as generator steps.
                    if (commit) transacao.Commit(); else transacao.Rollback();
                    return tabela;
                }
            }
        }

        #endregion

        #region Dados

        /// <summary>
        /// All objects go into one transaction in the order given, so parents must come before the
        /// rows that refer to them.
        /// </summary>
        private void gravar(params object[] objetos)
        {
            using (var transacao = DBManager.Sessao.BeginTransaction())
            {
                foreach (object objeto in objetos)
                    DBManager.Sessao.Save(objeto);
                transacao.Commit();
            }
        }

        /// <summary>
        /// Column names are written into the statement and values are passed as @ parameters;
        /// columns not listed are not set by this statement.
        /// </summary>
        private void inserir(string tabela, params (string Coluna, object Valor)[] campos)
        {
            using (var comando = ((FbConnection)DBManager.Sessao.Connection).CreateCommand())
            {
                comando.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", tabela,
                    string.Join(", ", campos.Select(c => c.Coluna)), string.Join(", ", campos.Select(c => "@" + c.Coluna)));
                foreach (var campo in campos)
                    comando.Parameters.AddWithValue("@" + campo.Coluna, campo.Valor);
                comando.ExecuteNonQuery();
            }
        }

        private ParametroAtributoLogico atributo(int id)
        {
            // Load returns a reference without reading the row, so the row must already exist when
            // the object referring to it is saved.
            return DBManager.Sessao.Load<ParametroAtributoLogico>(id);
        }

        /// <summary>
        /// Credit limits: 8 notes and 20 cheques of a person, 64 notes of a vehicle (Pessoa.LerParametro, Veiculo.LerParametro).
        /// </summary>
        private void garantirAtributos()
        {
            // Writes each missing limit only once, because the class database is shared and a
            // later test finds the rows already there. Id 64 belongs to a vehicle (TipoEntidade
            // 2); ids 8 and 20 belong to a person.
            foreach (var id in new[] { 8, 20, 64 })
                if (DBManager.Sessao.Get<ParametroAtributoLogico>(id) == null)
                    gravar(new ParametroAtributoLogico { Id = id, Descricao = "LIMITE " + id, TipoEntidade = id == 64 ? 2 : 1, TipoClassePessoa = 0, TipoDado = "N", ValorPadrao = "0" });
        }

        /// <summary>
        /// Collects the user-defined schema as text: each column with its type, length, scale and
        /// null flag, each procedure and trigger with its source, and the indexes, constraints and
        /// generators.
        /// </summary>
        private List<string> lerEsquema()
        {
            string[] consultas =
            {
                "SELECT TRIM(rf.RDB$RELATION_NAME) || '.' || TRIM(rf.RDB$FIELD_NAME) || ' ' || f.RDB$FIELD_TYPE || ' ' || COALESCE(f.RDB$FIELD_LENGTH, 0) || ' ' || COALESCE(f.RDB$FIELD_SCALE, 0) || ' ' || COALESCE(rf.RDB$NULL_FLAG, 0) " +
                "FROM RDB$RELATION_FIELDS rf JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE WHERE COALESCE(rf.RDB$SYSTEM_FLAG, 0) = 0",
                "SELECT 'PROCEDURE ' || TRIM(RDB$PROCEDURE_NAME) || ' ' || RDB$PROCEDURE_SOURCE FROM RDB$PROCEDURES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0",
                "SELECT 'TRIGGER ' || TRIM(RDB$TRIGGER_NAME) || ' ' || COALESCE(TRIM(RDB$RELATION_NAME), '') || ' ' || RDB$TRIGGER_TYPE || ' ' || COALESCE(RDB$TRIGGER_INACTIVE, 0) || ' ' || RDB$TRIGGER_SOURCE FROM RDB$TRIGGERS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0",
                "SELECT 'INDEX ' || TRIM(RDB$INDEX_NAME) || ' ' || TRIM(RDB$RELATION_NAME) || ' ' || COALESCE(RDB$UNIQUE_FLAG, 0) FROM RDB$INDICES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0",
                "SELECT 'CONSTRAINT ' || TRIM(RDB$CONSTRAINT_NAME) || ' ' || TRIM(RDB$CONSTRAINT_TYPE) || ' ' || TRIM(RDB$RELATION_NAME) FROM RDB$RELATION_CONSTRAINTS",
                "SELECT 'GENERATOR ' || TRIM(RDB$GENERATOR_NAME) FROM RDB$GENERATORS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0"
            };
            var esquema = new List<string>();
            foreach (string consulta in consultas)
                esquema.AddRange(obterDados(consulta, false).Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            // The ordinal sort makes the list independent of row order and culture, so two reads
            // compare line by line.
            esquema.Sort(StringComparer.Ordinal);
            return esquema;
        }

        #endregion
    }
}
