using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    public class UsuarioPapeisTests
    {
        [Fact]
        public void LiberacaoPorSenhaDeGerenteAprovaAdministradorERecusaSupervisor()
        {
            // Users as the back office registers them: the role is the letter of USUARIO.PAPEL.
            var banco = BancoTeste.CriarBanco("e6_papeis");
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "E6_PAPEIS", DadosConexao = banco.DadosConexao, Senha = "masterkey" });
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                Sistema.Sessao.Save(new Data.Usuario { Login = "GERENTE", Senha = Sistema.CriptografarSenha("1234"), Papel = "A" });
                Sistema.Sessao.Save(new Data.Usuario { Login = "SUPERVISOR", Senha = Sistema.CriptografarSenha("4321"), Papel = "S" });
                transacao.Commit();
            }

            // What the password window (014 LiberacaoSenha) does when a job asks for a manager,
            // e.g. "Fechamento de Caixa" with PapeisUsuario.Gerente: check the password, then the role.
            bool senhaInvalida;
            Data.Usuario gerente = Usuario.ValidarUsuarioSenha("gerente", "1234", Sistema.Sessao, out senhaInvalida);
            Data.Usuario supervisor = Usuario.ValidarUsuarioSenha("supervisor", "4321", Sistema.Sessao, out senhaInvalida);

            Assert.True(Usuario.ValidarPermissaoPapel(gerente, PapeisUsuario.Gerente));
            Assert.False(Usuario.ValidarPermissaoPapel(supervisor, PapeisUsuario.Gerente));
        }
    }
}
