/*
 * Opens the session on the database the CI run creates and checks it three ways: the session is
 * open, the Firebird server's clock is within five minutes of the local one, and a PDV query
 * returns a list.
 */
using System;
using Melnorel.RenlaZa.Business;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    public class SistemaTests
    {
        [Fact]
        public void ConfigurarSessaoAbreSessaoNoBancoCriadoPeloCI()
        {
            // The database .ci/run creates with db/CriarBanco, as Config/cfwin.ini names it.
            var conexao = new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "RENLAZA", DadosConexao = "localhost:3050;/var/lib/renlaza/renlaza.fdb;SYSDBA", Senha = "masterkey" };

            Sistema.ConfigurarSessao(conexao);

            Assert.True(Sistema.Sessao.IsOpen);
            Assert.InRange(Sistema.ObterDataHoraAtualServidorFirebird(), DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
            Assert.NotNull(Sistema.Sessao.QueryOver<Data.PDV>().List());
        }
    }
}
