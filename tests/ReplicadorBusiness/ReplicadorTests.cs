using System.IO;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;
using ServicoReplicador = Melnorel.RenlaZa.Replicador.Business.Replicador;

namespace Melnorel.RenlaZa.Tests.ReplicadorBusiness
{
    public class ReplicadorTests
    {
        // The replicator reaches the back-office database directly (ConexaoDireta); the SYSDBA login it falls
        // back to comes from cfwin.cfg beside the binaries, as on a till, in the form the code reads.
        private static void prepararAcessoRetaguarda()
        {
            File.WriteAllLines(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), new[] { "NomeUsuarioAdmBD=" + cifrado("SYSDBA"), "SenhaUsuarioAdmBD=" + cifrado("masterkey") });
        }

        private static string cifrado(string valor)
        {
            return Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, valor));
        }

        private static Melnorel.RenlaZa.Business.ConexaoBancoDados conexaoRetaguarda(string porta, string arquivo)
        {
            return new Melnorel.RenlaZa.Business.ConexaoBancoDados { ModoComunicacao = ModoComunicacaoPostoFacil.ConexaoDireta, Servidor = "localhost", Porta = porta, Banco = arquivo };
        }

        [Fact]
        public void ReplicarTabelaPFWinCopiaOsBancosDaRetaguardaParaOCaixa()
        {
            // The back office (PFWin) has its own schema: the test makes its database with the BANCO table as
            // the replicator reads it, and writes the row there. The till database is the project's own.
            var retaguarda = new FbConnectionStringBuilder { DataSource = "localhost", Port = 3050, Database = "/var/lib/renlaza/replicador_retaguarda.fdb", UserID = "SYSDBA", Password = "masterkey" }.ToString();
            FbConnection.ClearAllPools();
            FbConnection.CreateDatabase(retaguarda, 4096, true, true);
            using (var conexao = new FbConnection(retaguarda))
            {
                conexao.Open();
                new FbCommand("CREATE TABLE BANCO (BANCO_ID INTEGER NOT NULL PRIMARY KEY, NOM_BANCO VARCHAR(50) NOT NULL)", conexao).ExecuteNonQuery();
                new FbCommand("INSERT INTO BANCO (BANCO_ID, NOM_BANCO) VALUES (341, 'BANCO DO TESTE')", conexao).ExecuteNonQuery();
            }
            var bdCaixa = BancoTeste.CriarBanco("replicador_caixa");
            prepararAcessoRetaguarda();

            Assert.True(ServicoReplicador.Inicializar(false, conexaoRetaguarda("3050", "/var/lib/renlaza/replicador_retaguarda.fdb")), ServicoReplicador.MensagemReplicador);
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "CAIXA", DadosConexao = bdCaixa.DadosConexao, Senha = "masterkey" });
            ServicoReplicador.Caixa.Sessao = Sistema.Sessao;

            // ReplicarTabelaPFWin never counts its failures in erros: the rows show the load.
            int erros = 0;
            Assert.True(ServicoReplicador.ReplicarTabelaPFWin("Bancos", "BANCO", ref erros, false));

            using (var conexao = new FbConnection(bdCaixa.ObterStringConexaoFirebird()))
            {
                conexao.Open();
                Assert.Equal("BANCO DO TESTE", new FbCommand("SELECT NOM_BANCO FROM BANCO WHERE BANCO_ID = 341", conexao).ExecuteScalar());
            }
        }

        // A back office with the BANCO table and the given banks; the replicator reaches it, and Sistema the till's new database.
        private static Melnorel.RenlaZa.Business.ConexaoBancoDados prepararBancos(string nome, params string[] bancos)
        {
            string arquivo = "/var/lib/renlaza/replicador_retaguarda_" + nome + ".fdb";
            var retaguarda = new FbConnectionStringBuilder { DataSource = "localhost", Port = 3050, Database = arquivo, UserID = "SYSDBA", Password = "masterkey" }.ToString();
            FbConnection.ClearAllPools();
            FbConnection.CreateDatabase(retaguarda, 4096, true, true);
            using (var conexao = new FbConnection(retaguarda))
            {
                conexao.Open();
                new FbCommand("CREATE TABLE BANCO (BANCO_ID INTEGER NOT NULL PRIMARY KEY, NOM_BANCO VARCHAR(50) NOT NULL)", conexao).ExecuteNonQuery();
                foreach (string banco in bancos)
                    new FbCommand("INSERT INTO BANCO (BANCO_ID, NOM_BANCO) VALUES (" + banco + ")", conexao).ExecuteNonQuery();
            }
            var bdCaixa = BancoTeste.CriarBanco("replicador_caixa_" + nome);
            prepararAcessoRetaguarda();
            Assert.True(ServicoReplicador.Inicializar(false, conexaoRetaguarda("3050", arquivo)), ServicoReplicador.MensagemReplicador);
            var caixa = new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "CAIXA", DadosConexao = bdCaixa.DadosConexao, Senha = "masterkey" };
            Sistema.ConfigurarSessao(caixa);
            ServicoReplicador.Caixa.Sessao = Sistema.Sessao;
            return caixa;
        }

        [Fact]
        public void CargaInicialInterrompidaDepoisDaPrimeiraPaginaTrazORestoDaTabelaNaRetomada()
        {
            var caixa = prepararBancos("paginas", "341, 'BANCO DO TESTE'", "237, 'BANCO BRADESCO'");
            string controle = Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys");
            File.Delete(controle);
            // The initial load reads the table in pages of one row, as ReplicarTabelaPFWin reads a paged table, and stops after the first.
            ServicoReplicador.ReplicarDadosPFWin(ServicoReplicador.Retaguarda.ObterInstrucao("BANCO", null), "BANCO", controle, 0, 1, true, null, true);

            // Started again within 24 hours.
            int erros = 0;
            ServicoReplicador.ReplicarTabelaPFWin("Bancos", "BANCO", ref erros);
            File.Delete(controle);

            using (var conexao = new FbConnection(caixa.ObterStringConexaoFirebird()))
            {
                conexao.Open();
                Assert.Equal(2, System.Convert.ToInt32(new FbCommand("SELECT COUNT(*) FROM BANCO WHERE BANCO_ID IN (341, 237)", conexao).ExecuteScalar()));
            }
        }

        [Fact]
        public void TesteDeComunicacaoFalhaComARetaguardaInacessivel()
        {
            prepararAcessoRetaguarda();
            // Nothing listens on this port of this machine.
            Assert.True(ServicoReplicador.Inicializar(false, conexaoRetaguarda("3059", "/var/lib/renlaza/replicador_retaguarda.fdb")));

            string mensagem;
            Assert.False(ServicoReplicador.TestarComunicacaoRetaguarda(true, out mensagem));
            Assert.False(string.IsNullOrWhiteSpace(mensagem));
        }
    }
}
