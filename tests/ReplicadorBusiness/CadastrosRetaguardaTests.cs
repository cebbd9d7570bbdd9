/*
 * Registrations changed in the back office reach the till through the back office's side of the queue:
 * the back office is a database with the PFWin stand-in schema (stubs/RetaguardaPFWin) and every script
 * the replicator embeds, run as Replicador.verificarNecessidadeExecutarScriptsPFWin runs them, so its
 * triggers record the REPLICACAO_CFWIN tasks. The pass is Replicador.replicarDeRetaguardaParaCaixa from
 * the point after the till's registration check; the company data that check loads from the certificate
 * (company 1 in SP) is given to the replicator as that check would leave it.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;
using ServicoReplicador = Melnorel.RenlaZa.Replicador.Business.Replicador;
using ConexaoBancoDados = Melnorel.RenlaZa.Business.ConexaoBancoDados;
using ReplicacaoFalhaNegocio = Melnorel.RenlaZa.Business.ReplicacaoFalha;

namespace Melnorel.RenlaZa.Tests.ReplicadorBusiness
{
    public class CadastrosRetaguardaTests
    {
        private const string PrefixoScripts = "Melnorel.RenlaZa.Replicador.Business.ScriptsPFWin.";

        private static string cifrado(string valor)
        {
            return Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, valor));
        }

        private static object executar(string banco, string sql)
        {
            using (var conexao = new FbConnection(banco))
            {
                conexao.Open();
                return new FbCommand(sql, conexao).ExecuteScalar();
            }
        }

        [Fact]
        public void ProdutoCombustivelEPessoaAlteradosNaRetaguardaChegamAoCaixaPelaFila()
        {
            string arquivoRetaguarda = "/var/lib/renlaza/r1_replic_retaguarda_cadastros.fdb";
            string retaguarda = BancoRetaguardaTeste.CriarBanco(arquivoRetaguarda);
            var bdCaixa = BancoTeste.CriarBanco("r1_replic_caixa_cadastros");
            File.WriteAllLines(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), new[] { "NomeUsuarioAdmBD=" + cifrado("SYSDBA"), "SenhaUsuarioAdmBD=" + cifrado("masterkey") });
            Assert.True(ServicoReplicador.Inicializar(false, new ConexaoBancoDados { ModoComunicacao = ModoComunicacaoPostoFacil.ConexaoDireta, Servidor = "localhost", Porta = "3050", Banco = arquivoRetaguarda }), ServicoReplicador.MensagemReplicador);

            // The replicator's scripts, each with the id its file name gives, sent to the back office as JSON.
            var assembly = typeof(ServicoReplicador).Assembly;
            var scripts = assembly.GetManifestResourceNames().Where(n => n.StartsWith(PrefixoScripts)).OrderBy(n => n).Select(n =>
            {
                using (var leitor = new StreamReader(assembly.GetManifestResourceStream(n)))
                    return new ScriptPFWin { Id = int.Parse(Regex.Match(n.Substring(PrefixoScripts.Length), @"\d+").Value), Finalidade = n.Substring(PrefixoScripts.Length), Script = leitor.ReadToEnd() };
            }).ToList();
            string erro;
            Assert.True(ServicoReplicador.ComunicacaoRetaguarda.ExecutarComandosComplexos(Util.ToJson(scripts), out erro) && erro == string.Empty, erro);
            Assert.Equal(scripts.Count, System.Convert.ToInt32(executar(retaguarda, "SELECT COUNT(*) FROM SCRIPT_CFWIN WHERE STATUS = 1")));

            // After the registration check: the till's company, and the back office marked as feeding it (the initial load's CF_WINDOWS).
            typeof(ServicoReplicador).GetField("registroConexaoAtual", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new Registro { IdEmpresa = 1, UF = "SP", IdEmpresaClientes = 1, IdEmpresaContasCorrentes = 1 });
            executar(retaguarda, "INSERT INTO EMPRESA (EMPRESA_ID, NOM_EMPRESA, UF, CF_WINDOWS) VALUES (1, 'POSTO', 'SP', 1)");
            var conexao = new ConexaoBancoDados { Apelido = "CAIXA", DadosConexao = bdCaixa.DadosConexao, Senha = "masterkey" };
            Sistema.ConfigurarSessao(conexao);
            ServicoReplicador.Caixa.Sessao = Sistema.Sessao;
            Melnorel.RenlaZa.Business.DAO.Salvar(new ReplicacaoStatus { Id = 1, Status = "0" });

            // The fuel type is on the till already (TIPO_COMBUSTIVEL has no back-office query yet to bring it).
            executar(bdCaixa.ObterStringConexaoFirebird(), "INSERT INTO TIPO_COMBUSTIVEL (TIPO_COMBUSTIVEL_ID, DESCRICAO, CODNOME, ORDEM, UND_MEDIDA, SN_LMC, SN_COMBUSTIVEL) VALUES (1, 'GASOLINA', 'GAS', 1, 1, 1, 1)");
            // The back office registers a fuel, a product sold by the company (with its group) and a client.
            executar(retaguarda, "INSERT INTO COMBUSTIVEL (COMBUSTIVEL_ID, DESCRICAO, ABREVIACAO, CODNOME, TIPO_COMBUSTIVEL_ID, ORDEM, SECRETARIA_FAZENDA, COD_TICKETCAR, CT, CTO) VALUES (3, 'GASOLINA COMUM', 'GC', 'GAS', 1, 1, 0, 0, 1, 1)");
            executar(retaguarda, "INSERT INTO PRODUTO_NIVEL1 (PRODUTO_NIVEL1_ID, DESCRICAO, TIPO) VALUES (1, 'LUBRIFICANTES', 'P')");
            executar(retaguarda, "INSERT INTO PRODUTO_NIVEL2 (PRODUTO_NIVEL2_ID, PRODUTO_NIVEL1_ID, DESCRICAO) VALUES (1, 1, 'OLEOS')");
            executar(retaguarda, "INSERT INTO PRODUTO (PRODUTO_ID, PRODUTO_NIVEL2_ID, DESCRICAO, DESC_ABREVIADO, CT, CTO) VALUES (10, 1, 'OLEO 20W50', 'OLEO', 1, 1)");
            executar(retaguarda, "INSERT INTO PRODUTO_EMPRESA (PRODUTO_ID, EMPRESA_ID, PRC_VEN_VISTA, SN_ATIVO) VALUES (10, 1, 35.9, 1)");
            executar(retaguarda, "INSERT INTO PESSOA (PESSOA_ID, EMPRESA_PESSOA_ID, CLASSE, CODIGO, NOME, TIPO_PESSOA, SN_ATIVO) VALUES (5, 1, '1', 5, 'TRANSPORTES SILVA', 'J', 1)");
            passarRetaguardaParaCaixa(conexao);
            // ... and then changes them.
            executar(retaguarda, "UPDATE COMBUSTIVEL SET DESCRICAO = 'GASOLINA ADITIVADA' WHERE COMBUSTIVEL_ID = 3");
            executar(retaguarda, "UPDATE PRODUTO_EMPRESA SET PRC_VEN_VISTA = 39.9 WHERE PRODUTO_ID = 10 AND EMPRESA_ID = 1");
            executar(retaguarda, "UPDATE PESSOA SET NOME = 'TRANSPORTES SILVA LTDA' WHERE PESSOA_ID = 5");
            passarRetaguardaParaCaixa(conexao);

            string caixa = bdCaixa.ObterStringConexaoFirebird();
            Assert.Equal(0, ServicoReplicador.Caixa.QuantidadeErros);
            Assert.Equal("GASOLINA ADITIVADA", executar(caixa, "SELECT DESCRICAO FROM COMBUSTIVEL WHERE COMBUSTIVEL_ID = 3"));
            Assert.Equal(39.9, System.Convert.ToDouble(executar(caixa, "SELECT PRC_VEN_VISTA FROM PRODUTO WHERE PRODUTO_ID = 10")), 3);
            Assert.Equal("TRANSPORTES SILVA LTDA", executar(caixa, "SELECT NOME FROM PESSOA WHERE PESSOA_ID = 5"));
        }

        // replicarDeRetaguardaParaCaixa after the check, for company 1 (its query of the queue and of the tasks' rows).
        private static void passarRetaguardaParaCaixa(ConexaoBancoDados conexao)
        {
            ServicoReplicador.TarefasReplicacaoDelecaoPendentes = null;
            Sistema.Sessao.Clear();
            ReplicacaoStatus situacao = Sistema.Sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();
            List<int> comFalha, deadlock, deadlockAntigas, recuperadasComFalha, naoRetornadas;
            List<Data.ReplicacaoFalha> deadlockParaPreencher;
            ReplicacaoFalhaNegocio.RecuperarIdsTarefasReplicacaoComFalhas(ServicoReplicador.Caixa.Sessao, SentidosReplicacao.Retaguarda_Caixa, 500, out comFalha, out deadlock, out deadlockAntigas);
            DataSet controle = ServicoReplicador.ComunicacaoRetaguarda.ObterItensReplicacao("SELECT replicacao_cfwin_id, tabela, operacao, chave_primaria FROM replicacao_cfwin", "(empresa_id=1)",
                1000, situacao.UltimoIdReplicadoOrigemPF, comFalha, deadlock, deadlockAntigas, out recuperadasComFalha, out naoRetornadas, out deadlockParaPreencher);
            Assert.NotEmpty(controle.Tables[0].Rows.Cast<DataRow>());
            DataSet dados = ServicoReplicador.ComunicacaoRetaguarda.ObterDados(ServicoReplicador.Retaguarda.ObterInstrucoes(controle.Tables[0]));
            ServicoReplicador.Caixa.Processar(conexao, dados, controle.Tables[0], situacao);
        }
    }
}
