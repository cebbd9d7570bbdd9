/*
 * The initial load (Replicador.ReplicarTabelaPFWin, as ReplicadorTests calls it, from the point after the till's
 * registration check) of tables whose back-office query is in RetaguardaCaixa.Consultas.cs, against a
 * back office with the PFWin stand-in schema (stubs/RetaguardaPFWin).
 */
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;
using ServicoReplicador = Melnorel.RenlaZa.Replicador.Business.Replicador;
using ConexaoBancoDados = Melnorel.RenlaZa.Business.ConexaoBancoDados;

namespace Melnorel.RenlaZa.Tests.ReplicadorBusiness
{
    /// <summary>
    /// Builds a back office with one fuel type, one operation nature and one CFOP, points the
    /// replicator at it and the session at a new till database, then loads tables and reads the
    /// till back with plain Firebird queries. The order is needed: cfwin.cfg is written before
    /// Inicializar, which reaches the back office; Caixa.Sessao is set only after ConfigurarSessao
    /// has built the session the replicator writes through. The CFOP is loaded twice, with a
    /// back-office UPDATE in between, to check that a reload updates its row rather than adding
    /// one.
    /// </summary>
    public class ConsultasRetaguardaTests
    {
        /// <summary>
        /// Opens a new connection for each call and returns the first column of the first row.
        /// Writes (INSERT, UPDATE) go through it too, and their result is ignored.
        /// </summary>
        private static object consultar(string banco, string sql)
        {
            using (var conexao = new FbConnection(banco))
            {
                conexao.Open();
                return new FbCommand(sql, conexao).ExecuteScalar();
            }
        }

        /// <summary>
        /// Encrypts with the data key and hex-encodes the result, the form cfwin.cfg holds the
        /// back-office login in.
        /// </summary>
        private static string cifrado(string valor)
        {
            return Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, valor));
        }

        [Fact]
        public void CargaInicialTrazAsTabelasQueNaoTinhamConsultaNaRetaguarda()
        {
            string arquivoRetaguarda = "/var/lib/renlaza/r2_consultas_retaguarda.fdb";
            string retaguarda = BancoRetaguardaTeste.CriarBanco(arquivoRetaguarda);
            consultar(retaguarda, "INSERT INTO TIPO_COMBUSTIVEL (TIPO_COMBUSTIVEL_ID, DESCRICAO, CODNOME_COMB, ORDEM_COMB, UND_MEDIDA, SN_LMC, SN_COMBUSTIVEL) VALUES (2, 'DIESEL', 'DSL', 3, 1, 1, 'S')");
            consultar(retaguarda, "INSERT INTO NATUREZA_OPERACAO (NATUREZA_OPERACAO_ID, DESCRICAO, TIPO, PROCESSA_DESC_ACR, SN_ATIVO) VALUES (7, 'VENDA', 'S', 1, 'S')");
            consultar(retaguarda, "INSERT INTO CFOP (NATUREZA_OPERACAO_ID, CFOP, DESCRICAO, SN_ATIVO) VALUES (7, '5656', 'VENDA DE COMBUSTIVEL', 1)");
            var bdCaixa = BancoTeste.CriarBanco("r2_consultas_caixa");
            string caixa = bdCaixa.ObterStringConexaoFirebird();
            // Inicializar needs this login in place, so the file is written first.
            File.WriteAllLines(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), new[] { "NomeUsuarioAdmBD=" + cifrado("SYSDBA"), "SenhaUsuarioAdmBD=" + cifrado("masterkey") });
            Assert.True(ServicoReplicador.Inicializar(false, new ConexaoBancoDados { ModoComunicacao = ModoComunicacaoPostoFacil.ConexaoDireta, Servidor = "localhost", Porta = "3050", Banco = arquivoRetaguarda }), ServicoReplicador.MensagemReplicador);
            Sistema.ConfigurarSessao(new ConexaoBancoDados { Apelido = "CAIXA", DadosConexao = bdCaixa.DadosConexao, Senha = "masterkey" });
            ServicoReplicador.Caixa.Sessao = Sistema.Sessao;

            int erros = 0;
            Assert.True(ServicoReplicador.ReplicarTabelaPFWin("Tipos de Combustível", "TIPO_COMBUSTIVEL", ref erros, false));
            Assert.Equal("DIESEL", consultar(caixa, "SELECT DESCRICAO FROM TIPO_COMBUSTIVEL WHERE TIPO_COMBUSTIVEL_ID = 2"));

            // CFOP has a key of two columns, one of them text ("7|5656"): loaded again after a change in the back
            // office, the CFOP of the till is the one updated, not a second one.
            Assert.True(ServicoReplicador.ReplicarTabelaPFWin("Naturezas de Operação", "NATUREZA_OPERACAO", ref erros, false));
            Assert.True(ServicoReplicador.ReplicarTabelaPFWin("CFOP", "CFOP", ref erros, false));
            consultar(retaguarda, "UPDATE CFOP SET DESCRICAO = 'VENDA DE COMBUSTIVEL A CONSUMIDOR' WHERE CFOP = '5656'");
            Assert.True(ServicoReplicador.ReplicarTabelaPFWin("CFOP", "CFOP", ref erros, false));
            // COUNT(*) comes back as a 64-bit integer, hence 1L. A count of 2 would mean the
            // second load inserted a copy instead of updating the row.
            Assert.Equal(1L, consultar(caixa, "SELECT COUNT(*) FROM CFOP WHERE CFOP = '5656'"));
            Assert.Equal("VENDA DE COMBUSTIVEL A CONSUMIDOR", consultar(caixa, "SELECT DESCRICAO FROM CFOP WHERE CFOP = '5656' AND NATUREZA_OPERACAO_ID = 7"));
        }
    }
}
