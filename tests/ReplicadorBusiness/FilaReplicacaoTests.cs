/*
 * The queued tasks of the replication service's two passes (Replicador.replicarDeRetaguardaParaCaixa and
 * replicarDeCaixaParaRetaguarda), taken from the point after the till's registration check that each pass
 * makes first: the same members called in the same order. The back office is a database with the PFWin
 * stand-in schema (stubs/RetaguardaPFWin) and the replicator's own scripts, run as the replicator runs them.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;
using ServicoReplicador = Melnorel.RenlaZa.Replicador.Business.Replicador;
using ConexaoBancoDados = Melnorel.RenlaZa.Business.ConexaoBancoDados;
using DAONegocio = Melnorel.RenlaZa.Business.DAO;
using ReplicacaoFalhaNegocio = Melnorel.RenlaZa.Business.ReplicacaoFalha;
using TarefaReplicacaoNegocio = Melnorel.RenlaZa.Business.TarefaReplicacao;
using Banco = Melnorel.RenlaZa.Data.Banco;

namespace Melnorel.RenlaZa.Tests.ReplicadorBusiness
{
    public class FilaReplicacaoTests
    {
        private string retaguarda;
        private string caixa;

        // Each test has databases of its own: the replicator keeps its back-office connection open.
        private ConexaoBancoDados prepararBancos(string nome)
        {
            string arquivoRetaguarda = "/var/lib/renlaza/e1_replic_retaguarda_" + nome + ".fdb";
            retaguarda = BancoRetaguardaTeste.CriarBanco(arquivoRetaguarda);
            var bdCaixa = BancoTeste.CriarBanco("e1_replic_caixa_" + nome);
            caixa = bdCaixa.ObterStringConexaoFirebird();
            // The back-office login from cfwin.cfg beside the binaries, as ReplicadorTests writes it.
            File.WriteAllLines(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), new[] { "NomeUsuarioAdmBD=" + cifrado("SYSDBA"), "SenhaUsuarioAdmBD=" + cifrado("masterkey") });
            Assert.True(ServicoReplicador.Inicializar(false, new ConexaoBancoDados { ModoComunicacao = ModoComunicacaoPostoFacil.ConexaoDireta, Servidor = "localhost", Porta = "3050", Banco = arquivoRetaguarda }), ServicoReplicador.MensagemReplicador);

            // Replicador.verificarNecessidadeExecutarScriptsPFWin: the scripts go to the back office as JSON.
            var scripts = new List<ScriptPFWin> { scriptPFWin(1, "Script 001 - Criação da tabela SCRIPT_CFWIN.sql"), scriptPFWin(2, "Script 002 - Replicação.sql") };
            string erro;
            Assert.True(ServicoReplicador.ComunicacaoRetaguarda.ExecutarComandosComplexos(Util.ToJson(scripts), out erro) && erro == string.Empty, erro);

            var conexao = new ConexaoBancoDados { Apelido = "CAIXA", DadosConexao = bdCaixa.DadosConexao, Senha = "masterkey" };
            Sistema.ConfigurarSessao(conexao);
            ServicoReplicador.Caixa.Sessao = Sistema.Sessao;
            // The status row the initial load leaves in the till.
            DAONegocio.Salvar(new ReplicacaoStatus { Id = 1, Status = "0" });
            return conexao;
        }

        private static ScriptPFWin scriptPFWin(int id, string arquivo)
        {
            using (var leitor = new StreamReader(typeof(ServicoReplicador).Assembly.GetManifestResourceStream("Melnorel.RenlaZa.Replicador.Business.ScriptsPFWin." + arquivo)))
                return new ScriptPFWin { Id = id, Finalidade = arquivo, Script = leitor.ReadToEnd() };
        }

        private static string cifrado(string valor)
        {
            return Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, valor));
        }

        private static object consultar(string banco, string sql)
        {
            using (var conexao = new FbConnection(banco))
            {
                conexao.Open();
                return new FbCommand(sql, conexao).ExecuteScalar();
            }
        }

        private static ReplicacaoStatus status()
        {
            Sistema.Sessao.Clear();
            return Sistema.Sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();
        }

        // replicarDeRetaguardaParaCaixa after the check, for company 1 (without its 2-minute wait between failure retries).
        private static void passarRetaguardaParaCaixa(ConexaoBancoDados conexao)
        {
            ServicoReplicador.TarefasReplicacaoDelecaoPendentes = null;
            ReplicacaoStatus situacao = status();
            List<int> comFalha, deadlock, deadlockAntigas, recuperadasComFalha, naoRetornadas;
            List<Data.ReplicacaoFalha> deadlockParaPreencher;
            ReplicacaoFalhaNegocio.RecuperarIdsTarefasReplicacaoComFalhas(ServicoReplicador.Caixa.Sessao, SentidosReplicacao.Retaguarda_Caixa, 500, out comFalha, out deadlock, out deadlockAntigas);
            DataSet controle = ServicoReplicador.ComunicacaoRetaguarda.ObterItensReplicacao("SELECT replicacao_cfwin_id, tabela, operacao, chave_primaria FROM replicacao_cfwin", "(empresa_id=1)",
                1000, situacao.UltimoIdReplicadoOrigemPF, comFalha, deadlock, deadlockAntigas, out recuperadasComFalha, out naoRetornadas, out deadlockParaPreencher);
            if (Util.IsEmpty(controle.Tables[0]))
                return;
            DataSet dados = ServicoReplicador.ComunicacaoRetaguarda.ObterDados(ServicoReplicador.Retaguarda.ObterInstrucoes(controle.Tables[0]));
            ServicoReplicador.Caixa.Processar(conexao, dados, controle.Tables[0], situacao);
        }

        [Fact]
        public void ExclusaoNaRetaguardaRemoveORegistroDoCaixa()
        {
            var conexao = prepararBancos("exclusao");
            DAONegocio.Salvar(new Banco { Id = 341, NomeBanco = "BANCO DO TESTE" });
            // The back office deleted bank 341; its queue holds the deletion for the company.
            consultar(retaguarda, "INSERT INTO REPLICACAO_CFWIN (REPLICACAO_CFWIN_ID, EMPRESA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA) VALUES (1, 1, 'BANCO', 'D', '341')");

            passarRetaguardaParaCaixa(conexao);

            Assert.Equal(0, ServicoReplicador.Caixa.QuantidadeErros);
            Assert.Null(consultar(caixa, "SELECT NOM_BANCO FROM BANCO WHERE BANCO_ID = 341"));
        }

        [Fact]
        public void TarefaQueFalhouEhRefeitaNaPassagemSeguinte()
        {
            var conexao = prepararBancos("falha");
            // The inclusion of bank 237 is queued before its row can be read in the back office.
            consultar(retaguarda, "INSERT INTO REPLICACAO_CFWIN (REPLICACAO_CFWIN_ID, EMPRESA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA) VALUES (1, 1, 'BANCO', 'I', '237')");
            passarRetaguardaParaCaixa(conexao);
            Assert.Equal(1, ServicoReplicador.Caixa.QuantidadeErros);

            consultar(retaguarda, "INSERT INTO BANCO (BANCO_ID, NOM_BANCO) VALUES (237, 'BANCO BRADESCO')");
            passarRetaguardaParaCaixa(conexao);

            Assert.Equal("BANCO BRADESCO", consultar(caixa, "SELECT NOM_BANCO FROM BANCO WHERE BANCO_ID = 237"));
        }

        [Fact]
        public void MilTarefasQueFalhamNaoEstouramAPilhaDaPassagem()
        {
            var conexao = prepararBancos("milfalhas");
            // A full queue (a pass reads 1000 tasks) of inclusions of banks the back office does not have: each one fails.
            consultar(retaguarda, "EXECUTE BLOCK AS DECLARE I INTEGER = 1; BEGIN WHILE (I <= 1000) DO BEGIN INSERT INTO REPLICACAO_CFWIN (REPLICACAO_CFWIN_ID, EMPRESA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA) VALUES (:I, 1, 'BANCO', 'I', :I); I = I + 1; END END");

            // The pass runs on a thread of its own, as in the service, with the 1 MB stack such a thread has on Windows.
            System.Exception erro = null;
            var passagem = new System.Threading.Thread(() => { try { passarRetaguardaParaCaixa(conexao); } catch (System.Exception e) { erro = e; } }, 1024 * 1024);
            passagem.Start();
            passagem.Join();

            Assert.Null(erro);
            Assert.Equal(1000, ServicoReplicador.Caixa.QuantidadeErros);
        }

        [Fact]
        public void ReplicacaoForcadaComOBancoDeUmCaixaDesligadoVoltaAConexaoDoAplicativo()
        {
            var aplicativo = prepararBancos("forcada");
            // The replicator, initialised, lists one till whose database is off.
            var estaticos = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            typeof(ServicoReplicador).GetField("listaConexoes", estaticos).SetValue(null, new List<ConexaoBancoDados>
                { new ConexaoBancoDados { Apelido = "CAIXA2", DadosConexao = "localhost:3050;/var/lib/renlaza/e1_replic_caixa_desligado.fdb;SYSDBA", Senha = "masterkey" } });
            typeof(ServicoReplicador).GetField("inicializado", estaticos).SetValue(null, true);
            try
            {
                ServicoReplicador.ForcarReplicacao();
            }
            finally
            {
                typeof(ServicoReplicador).GetField("listaConexoes", estaticos).SetValue(null, null);
                typeof(ServicoReplicador).GetField("inicializado", estaticos).SetValue(null, false);
            }

            Assert.Same(aplicativo, Sistema.Conexao);
        }

        [Fact]
        public void CombustivelSemCodigoTicketCarChegaAoCaixa()
        {
            var conexao = prepararBancos("ticketcar");
            // After the registration check: the till's company (its UF goes into the fuel's query).
            typeof(ServicoReplicador).GetField("registroConexaoAtual", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, new Registro { IdEmpresa = 1, UF = "SP", IdEmpresaClientes = 1, IdEmpresaContasCorrentes = 1 });
            consultar(caixa, "INSERT INTO TIPO_COMBUSTIVEL (TIPO_COMBUSTIVEL_ID, DESCRICAO, CODNOME, ORDEM, UND_MEDIDA, SN_LMC, SN_COMBUSTIVEL) VALUES (1, 'GASOLINA', 'GAS', 1, 1, 1, 1)");
            // The back office registers a fuel without a Ticket Car code; its inclusion is queued for the company.
            consultar(retaguarda, "INSERT INTO COMBUSTIVEL (COMBUSTIVEL_ID, DESCRICAO, ABREVIACAO, CODNOME, TIPO_COMBUSTIVEL_ID, ORDEM, SECRETARIA_FAZENDA, CT, CTO) VALUES (3, 'GASOLINA COMUM', 'GC', 'GAS', 1, 1, 0, 1, 1)");
            consultar(retaguarda, "INSERT INTO REPLICACAO_CFWIN (REPLICACAO_CFWIN_ID, EMPRESA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA) VALUES (1, 1, 'COMBUSTIVEL', 'I', '3')");

            passarRetaguardaParaCaixa(conexao);

            Assert.Equal(0, ServicoReplicador.Caixa.QuantidadeErros);
            Assert.Equal("GASOLINA COMUM", consultar(caixa, "SELECT DESCRICAO FROM COMBUSTIVEL WHERE COMBUSTIVEL_ID = 3"));
        }

        [Fact]
        public void PassagemDoCaixaParaARetaguardaAvancaOMarcador()
        {
            prepararBancos("marcador");
            var telefone = new Telefone { TipoTelefone = (int)TipoTelefoneFone.Fixo, NumeroTelefone = "1133334444" };
            DAONegocio.Salvar(telefone);
            // A change of a phone: the back office takes only inclusions, so the task needs no back-office table.
            Replicacao.AdicionarTarefaFilaReplicacao(telefone.Id.ToString(), "TELEFONE");

            // replicarDeCaixaParaRetaguarda after the check.
            ReplicacaoStatus situacao = status();
            List<Data.TarefaReplicacao> tarefas = TarefaReplicacaoNegocio.RecuperarReplicacoesPendentesEComFalha_OrigemCaixa(Sistema.Sessao, situacao.UltimoIdReplicadoOrigemCF);
            Assert.Single(tarefas);
            ServicoReplicador.Retaguarda.Processar(ServicoReplicador.Caixa.ObterDados(ServicoReplicador.Caixa.ObterInstrucoes(tarefas)), tarefas, situacao);

            // The next pass starts after the task.
            Assert.Empty(TarefaReplicacaoNegocio.RecuperarReplicacoesPendentesEComFalha_OrigemCaixa(Sistema.Sessao, status().UltimoIdReplicadoOrigemCF));
        }

        [Fact]
        public void TarefaPresaNaRetaguardaEhAUnicaNovaFalhaComFalhaAntigaARefazer()
        {
            prepararBancos("presa");
            consultar(retaguarda, "INSERT INTO REPLICACAO_CFWIN (REPLICACAO_CFWIN_ID, EMPRESA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA) SELECT 3, 1, 'BANCO', 'I', '1' FROM RDB$DATABASE UNION ALL SELECT 11, 1, 'BANCO', 'I', '2' FROM RDB$DATABASE UNION ALL SELECT 13, 1, 'BANCO', 'I', '4' FROM RDB$DATABASE");
            // Task 12 is being written in the back office: its transaction is still open while the queue is read.
            using (var conexao = new FbConnection(retaguarda))
            {
                conexao.Open();
                var transacao = conexao.BeginTransaction();
                new FbCommand("INSERT INTO REPLICACAO_CFWIN (REPLICACAO_CFWIN_ID, EMPRESA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA) VALUES (12, 1, 'BANCO', 'I', '3')", conexao, transacao).ExecuteNonQuery();

                // Tasks up to 10 replicated, task 3 failed before and is retried.
                List<int> novasFalhas, naoRetornadas;
                List<Data.ReplicacaoFalha> deadlockParaPreencher;
                DataSet controle = ServicoReplicador.ComunicacaoRetaguarda.ObterItensReplicacao("SELECT replicacao_cfwin_id, tabela, operacao, chave_primaria FROM replicacao_cfwin", "(empresa_id=1)",
                    1000, 10, new List<int> { 3 }, null, null, out novasFalhas, out naoRetornadas, out deadlockParaPreencher);
                transacao.Rollback();

                Assert.Equal(3, controle.Tables[0].Rows.Count);
                Assert.Equal(new List<int> { 12 }, novasFalhas);
            }
        }
    }
}
