/*
 * Checks the data layer against throwaway databases made by BancoTeste.CriarBanco, with each
 * database test creating its own by name: rows written through the static DBManager session,
 * NHibernate proxies turned into plain objects, a positional read from a LINQ sequence, and the
 * stored form of a Token. Each database test opens DBManager on its connection, works through
 * DBManager.Sessao, and closes the connection before asserting, so a failed assertion never leaves
 * it open.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.DAO;
using Melnorel.RenlaZa.Data;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Dados
{
    public class BancoDadosTests
    {
        [Fact]
        public void EsquemaDosMapasCriadoEDBManagerGravaELe()
        {
            ConexaoBancoDados conexao = BancoTeste.CriarBanco("esquema");

            DBManager.AbrirConexao(conexao);
            using (var transacao = DBManager.Sessao.BeginTransaction())
            {
                // In a fresh database the two queued rows take the first ids, which is why the
                // last id read back is 2.
                DBManager.Sessao.Save(new TarefaReplicacao { Operacao = "I", Tabela = "PRODUTO", ChavePrimaria = "1", DataHoraInclusao = DateTime.Now });
                DBManager.Sessao.Save(new TarefaReplicacao { Operacao = "U", Tabela = "PRODUTO", ChavePrimaria = "1", DataHoraInclusao = DateTime.Now });
                transacao.Commit();
            }
            int ultimoId = DBManager.ObterUltimoIdFilaReplicacaoComum();
            DBManager.FecharConexao(conexao);

            Assert.Equal(2, ultimoId);
        }

        // A sale with one item, written and then cleared from the session, so the next read of the sale can be a lazy proxy.
        private static int salvarVendaComItem()
        {
            var terminal = new Data.PDV { Id = 1, Descricao = "PDV 1", Ativo = true };
            var caixa = new Data.Caixa { PDV = terminal, DataMovimento = DateTime.Today, Turno = 1, Status = Data.Enum.TiposStatusCaixa.Aberto, DataHoraAberturaCPU = DateTime.Now };
            var venda = new Data.Venda { Caixa = caixa, DataHoraInicioOperacaoCPU = DateTime.Now, ValorTotalLiquido = 30 };
            using (var transacao = DBManager.Sessao.BeginTransaction())
            {
                // Parents are saved first: the till refers to the terminal, the sale to the till,
                // and the item to the sale.
                foreach (object registro in new object[] { terminal, caixa, venda, new ItemVenda { Venda = venda, Quantidade = 1, PrecoUnitario = 30, ValorTotal = 30, Situacao = Data.Enum.SituacoesItemVenda.Ativo } })
                    DBManager.Sessao.Save(registro);
                transacao.Commit();
            }
            DBManager.Sessao.Clear();
            // Save has filled the id, and it stays readable on the object after Clear.
            return venda.Id;
        }

        [Fact]
        public void EntidadeEmProxyConvertidaEmDTOViraOTipoMapeado()
        {
            ConexaoBancoDados conexao = BancoTeste.CriarBanco("dto_proxy");
            DBManager.AbrirConexao(conexao);
            int id = salvarVendaComItem();

            // Load gives an uninitialised proxy of the cleared sale; the type check shows
            // ConvertToDTO returns the mapped Venda, not the proxy's subclass.
            var copia = DBManager.Sessao.Load<Data.Venda>(id).ConvertToDTO(DBManager.Sessao.SessionFactory);
            DBManager.FecharConexao(conexao);

            Assert.Equal(typeof(Data.Venda), copia.GetType());
            Assert.Equal(id, copia.Id);
        }

        [Fact]
        public void ArvoreDeProxyMantemAReferenciaDoItemAVenda()
        {
            ConexaoBancoDados conexao = BancoTeste.CriarBanco("arvore_proxy");
            DBManager.AbrirConexao(conexao);
            var venda = DBManager.Sessao.Load<Data.Venda>(salvarVendaComItem());

            // The tree is unproxied starting from the object Load returned, and the assertion
            // below compares against that same reference.
            venda.UnproxyObjectTree(DBManager.Sessao.SessionFactory, 1);
            // Single fails unless exactly the one saved item is there.
            ItemVenda item = venda.Itens.Single();
            DBManager.FecharConexao(conexao);

            // The item's link back to its sale stays the sale itself, not an id-only copy.
            Assert.Same(venda, item.Venda);
        }

        /// <summary>
        /// Select(s =&gt; s) wraps the array in an iterator, so the helper gets a plain sequence;
        /// position 1 is "b".
        /// </summary>
        [Fact]
        public void PosicaoDeUmaSequenciaDeConsultaDevolveOItem()
        {
            // A query's enumerator cannot be reset; the item must still be found.
            Assert.Equal("b", new[] { "a", "b" }.Select(s => s).GetObjectInSpecifiedPosition(1));
        }

        [Fact]
        public void SenhaNaFormaGravadaVoltaPelaCriptografia()
        {
            // The INI keeps a password as the hex text of its Blowfish form (Token keeps its
            // content the same way).
            var token = new Token { Conteudo = "Sênha#2024" };

            // Uppercase hex with two digits per byte; a length divisible by 16 means whole 8-byte
            // Blowfish blocks.
            Assert.Matches("^[0-9A-F]+$", token.ConteudoCriptografado);
            Assert.Equal(0, token.ConteudoCriptografado.Length % 16);
            // Reading Conteudo decrypts back to the original text, the non-ASCII ê included.
            Assert.Equal("Sênha#2024", token.Conteudo);
        }
    }
}
