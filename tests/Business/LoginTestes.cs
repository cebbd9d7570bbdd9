using System;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    using Replicador = Melnorel.RenlaZa.Replicador.Business.Replicador;

    /// <summary>
    /// The till's start and login (013 App, 014 Login) and the permission checks the screens make, on a
    /// database filled as the back office fills it.
    /// </summary>
    public class LoginTestes
    {
        [Fact]
        public void LoginAceitaSenhaCertaComPDVCadastradoERecusaSenhaErradaEUsuarioVazio() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("t1_login");

            Assert.True(posto.Iniciar());
            Assert.Equal(1, Sistema.NumeroTerminal);

            Assert.Equal("Digite um nome de usuário", posto.Entrar(" ", "4321"));
            Assert.Equal("Usuário e/ou senha inválido(s).", posto.Entrar("CAIXA", "1234"));
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            Assert.Equal("CAIXA", Sistema.UsuarioAtual.Login);
            Assert.Equal(1, Sistema.PDV.Id);
            Assert.Equal(1, Sistema.NumeroCobertura);

            // After the login the program starts the replication service (not installed on this machine).
            string pastaServicos = Path.Combine(Path.GetTempPath(), "t1_login_servicos");
            Directory.CreateDirectory(pastaServicos);
            Environment.SetEnvironmentVariable("RENLAZA_SERVICOS", pastaServicos);
            Assert.True(Replicador.IniciarServico(true, out string erro), erro);
        });

        [Fact]
        public void UsuarioSemAPermissaoDaFuncaoERecusado() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("t1_permissoes");
            posto.Iniciar();

            // The operator: the menu (MenuPrincipal.aplicarPermissoes) opens the till (1.1.1) but not the user
            // register (2.1.1); own consumption (PDV.registrarPerdaOuConsumoProprio) wants the profile's minimum
            // role, a supervisor.
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            Assert.True(Seguranca.TemPermissao("1.1.1"));
            Assert.False(Seguranca.TemPermissao("2.1.1"));
            Assert.False(Sistema.VerificarPermissaoAcessoFuncionalidadeUsandoPadraoParametroPrivilegioMinimo(PerfisLogicos.PERMITIR_LANC_CONSUMO_PROPRIO, "Consumo Próprio", "O lançamento de Consumo Próprio não é permitido"));
            Assert.Equal("Consumo Próprio: O lançamento de Consumo Próprio não é permitido", posto.Operador.Mensagens.Last());

            // The manager, with both.
            Assert.Null(posto.Entrar("GERENTE", "1234"));
            Assert.True(Seguranca.TemPermissao("2.1.1"));
            Assert.True(Sistema.VerificarPermissaoAcessoFuncionalidadeUsandoPadraoParametroPrivilegioMinimo(PerfisLogicos.PERMITIR_LANC_CONSUMO_PROPRIO, "Consumo Próprio", "O lançamento de Consumo Próprio não é permitido"));
        });

        /// <summary>
        /// The staff member identified by code and sales password (004 ControleIdentificacaoPessoa) with the
        /// parameters asked for: each of them comes with him, not only the first.
        /// </summary>
        [Fact]
        public void FuncionarioPelaSenhaTrazTodosOsParametrosPedidos() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("t1_senhafuncionario");
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                var frentista = Sistema.Sessao.Get<Data.Funcionario>(1);
                frentista.SenhaVenda = "345";
                foreach (int id in new[] { 30, 31 })
                {
                    var atributo = new Data.ParametroAtributoLogico { Id = id, Descricao = "PARAMETRO " + id, TipoEntidade = 1, TipoClassePessoa = 0, TipoDado = "T" };
                    Sistema.Sessao.Save(atributo);
                    Sistema.Sessao.Save(new Data.ValorParametroPessoa { Pessoa = frentista, ParametroAtributoLogico = atributo, Valor = "V" + id });
                }
                transacao.Commit();
            }
            Sistema.Sessao.Clear();

            Data.Funcionario pessoa = Melnorel.RenlaZa.Business.Funcionario.RecuperarPorSenha("1345", new System.Collections.Generic.List<int> { 30, 31 });

            Assert.Equal("JOAO FRENTISTA", pessoa.Nome);
            Assert.Equal(new[] { "V30", "V31" }, pessoa.Parametros.Select(p => p.Valor).OrderBy(v => v));
        });
    }
}
