using System;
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
                DBManager.Sessao.Save(new TarefaReplicacao { Operacao = "I", Tabela = "PRODUTO", ChavePrimaria = "1", DataHoraInclusao = DateTime.Now });
                DBManager.Sessao.Save(new TarefaReplicacao { Operacao = "U", Tabela = "PRODUTO", ChavePrimaria = "1", DataHoraInclusao = DateTime.Now });
                transacao.Commit();
            }
            int ultimoId = DBManager.ObterUltimoIdFilaReplicacaoComum();
            DBManager.FecharConexao(conexao);

            Assert.Equal(2, ultimoId);
        }

        [Fact]
        public void SenhaNaFormaGravadaVoltaPelaCriptografia()
        {
            // The INI keeps a password as the hex text of its Blowfish form (Token keeps its
            // content the same way).
            var token = new Token { Conteudo = "Sênha#2024" };

            Assert.Matches("^[0-9A-F]+$", token.ConteudoCriptografado);
            Assert.Equal(0, token.ConteudoCriptografado.Length % 16);
            Assert.Equal("Sênha#2024", token.Conteudo);
        }
    }
}
