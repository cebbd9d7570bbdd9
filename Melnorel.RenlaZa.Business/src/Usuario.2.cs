using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Melnorel.RenlaZa.Data.CustomEntities;

namespace Melnorel.RenlaZa.Business
{
    public class Usuario
    {
        /// <summary>
        /// Cache of the logged-in user's payment-method permissions. It is filled only by
        /// CarregarFormasPagamentoPermitidasUsuarioAtual and stays stale until that is called again
        /// after a login or a change.
        /// </summary>
        private static List<PermissaoUsuarioOperacao> formasPagamentoPermitidasUsuarioAtual;

        /// <summary>
        /// Recupera um usuário por id.
        /// </summary>
        /// <param name="id">Id do registro capturado no banco de dados.</param>
        /// <returns>Objeto Usuario recuperado.</returns>
        public static Data.Usuario Recuperar(int id)
        {
            // Permissions, restrictions and groups are loaded eagerly, so ObterPermissoesEfetivas
            // can be called on the result.
            return Sistema.Sessao.CreateCriteria<Data.Usuario>()
                .SetFetchMode("Permissoes", FetchMode.Eager)
                .SetFetchMode("Restricoes", FetchMode.Eager)
                .SetFetchMode("Grupos", FetchMode.Eager)
                .Add(Restrictions.IdEq(id))
                .UniqueResult<Data.Usuario>();
        }

        /// <summary>
        /// Inclusão de Usuário.
        /// </summary>
        /// <param name="usuario"></param>
        /// <param name="formasPgtoPermitidasUsuario"></param>
        public static void Incluir(Data.Usuario usuario, List<FormaPagamentoPadrao> formasPgtoPermitidasUsuario)
        {
            ISession session = Sistema.Sessao;
            // The session is cleared before each write so that objects already loaded there cannot
            // collide with the detached entity being saved, updated or deleted.
            DAO.LimparSessaoAcessoBancoDados(session);
            ITransaction t = session.BeginTransaction();

            try
            {
                usuario.DataInclusao = DateTime.Now;
                // The permission rows reference the user and are saved before
                // session.Save(usuario). Both are written in the same transaction when it commits.
                prepararComandosAtualizacaoFormasPagamentoPermitidasUsuario(session, usuario, formasPgtoPermitidasUsuario, TipoComandoBD.Inserir);

                // Incluindo o usuário
                session.Save(usuario);
                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                // Writing "throw e" rethrows the same exception but resets its stack trace to this
                // point.
                throw e;
            }
        }

        /// <summary>
        /// Atualiza um Usuário.
        /// </summary>
        /// <param name="usuario"></param>
        /// <param name="formasPgtoPermitidasUsuario"></param>
        public static void Alterar(Data.Usuario usuario, List<FormaPagamentoPadrao> formasPgtoPermitidasUsuario)
        {
            ISession session = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(session);
            ITransaction t = session.BeginTransaction();

            try
            {
                prepararComandosAtualizacaoFormasPagamentoPermitidasUsuario(session, usuario, formasPgtoPermitidasUsuario, TipoComandoBD.Atualizar);
                session.Update(usuario);
                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Exclui um usuário.
        /// </summary>
        /// <param name="usuario"></param>
        public static void Excluir(Data.Usuario usuario)
        {
            ISession session = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(session);
            ITransaction t = session.BeginTransaction();

            try
            {
                // The payment-method rows are deleted before the user, inside the same
                // transaction, so no permission row is left pointing at a removed user.
                prepararComandosAtualizacaoFormasPagamentoPermitidasUsuario(session, usuario, null, TipoComandoBD.Excluir);
                session.Delete(usuario);
                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Verifica se um usuário pode ser excluído.
        /// </summary>
        /// <param name="usuario"></param>
        /// <param name="mensagem"></param>
        /// <returns></returns>
        public static bool VerificarPossibilidadeExcluirUsuario(Data.Usuario usuario, out string mensagem)
        {
            mensagem = string.Empty;

            // Take(1) with SingleOrDefault only tests whether at least one row exists. It does not
            // load the full history.
            if (Sistema.Sessao.QueryOver<Afericao>().Where(a => a.Usuario.Id == usuario.Id).Take(1).SingleOrDefault() != null)
            {
                mensagem = "Atenção! Não é possível excluir o usuário, pois há histórico de 'aferições' realizadas por ele.";
                return false;
            }

            if (Sistema.Sessao.QueryOver<ExclusaoDepositoCofre>().Where(e => e.UsuarioAutorizador.Id == usuario.Id).Take(1).SingleOrDefault() != null)
            {
                mensagem = "Atenção! Não é possível excluir o usuário, pois há histórico de 'exclusões de depósitos' realizadas por ele.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prepara os comandos necessários na manutenção de usuário e suas formas de pagamento permitidas.
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="usuario"></param>
        /// <param name="formasPgtoPermitidasUsuario"></param>
        /// <param name="tipoComando"></param>
        private static void prepararComandosAtualizacaoFormasPagamentoPermitidasUsuario(ISession sessao,
            Data.Usuario usuario, List<FormaPagamentoPadrao> formasPgtoPermitidasUsuario, TipoComandoBD tipoComando)
        {
            // Excluindo todas as formas de pagamento permitidas, para depois salva-las novamente
            if (tipoComando == TipoComandoBD.Excluir || tipoComando == TipoComandoBD.Atualizar)
            {
                // This query goes through Sistema.Sessao, not the sessao parameter. Callers always
                // pass Sistema.Sessao, so the two are the same session.
                List<PermissaoUsuarioOperacao> listaPermissoes = RecuperarFormasPagamentoPermitidas(usuario);
                if (!Util.IsNullOrEmpty(listaPermissoes))
                {
                    foreach (PermissaoUsuarioOperacao permissao in listaPermissoes)
                    {
                        sessao.Delete(permissao);
                    }
                }
            }

            if (tipoComando == TipoComandoBD.Inserir || tipoComando == TipoComandoBD.Atualizar)
            {
                // Passing a null or empty list on insert or update leaves the user with no
                // permitted payment methods, and ValidarPermissaoUsuarioAtual_FormaPagamento will
                // then refuse all of them.
                if (!Util.IsNullOrEmpty(formasPgtoPermitidasUsuario))
                {
                    foreach (FormaPagamentoPadrao formaPagtoPermitida in formasPgtoPermitidasUsuario)
                    {
                        PermissaoUsuarioOperacao permissaoUsuarioOperacao = new PermissaoUsuarioOperacao();
                        permissaoUsuarioOperacao.Usuario = usuario;
                        permissaoUsuarioOperacao.TipoOperacao = TiposOperacaoPermissaoUsuario.FormaPagamento;
                        // The payment class enum value is stored as the operation identifier.
                        // ValidarPermissaoUsuarioAtual_FormaPagamento compares against the same
                        // cast, so both sides must keep using the same enum.
                        permissaoUsuarioOperacao.IdentificadorOperacao = (int)formaPagtoPermitida.Classe;
                        sessao.Save(permissaoUsuarioOperacao);
                    }
                }
            }
        }

        /// <summary>
        /// Pesquisa uma lista de usuários.
        /// </summary>
        /// <param name="criteria">Critério de pesquisa.</param>
        /// <returns>Lista de objetos Usuario recuperados.</returns>
        public static IList<Data.Usuario> Pesquisar(ICriteria criteria)
        {
            if (criteria == null)
            {
                // The default projection loads only scalar columns into detached Usuario objects.
                // Collections such as Permissoes and Grupos are not filled, so these results must
                // not be saved back.
                criteria = Sistema.Sessao.CreateCriteria<Data.Usuario>()
                    .SetProjection(
                            Data.Extensions.SetAlias("Id"),
                            Data.Extensions.SetAlias("Login"),
                            Data.Extensions.SetAlias("Senha"),
                            Data.Extensions.SetAlias("Papel"),
                            Data.Extensions.SetAlias("DataInclusao")
                        )
                    .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Usuario)));
            }

            return criteria.List<Data.Usuario>();
        }

        public static IList<Data.Usuario> RecuperarUsuariosPorLogin(string login)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Usuario>()
                .SetProjection(
                    Data.Extensions.SetAlias("Id"),
                    Data.Extensions.SetAlias("Login"),
                    Data.Extensions.SetAlias("Senha"),
                    Data.Extensions.SetAlias("Papel"),
                    Data.Extensions.SetAlias("DataInclusao"));

            if (!Util.IsNullOrEmpty(login))
            {
                // This is a prefix match, so "JO" returns every login that starts with "JO". A
                // null or empty filter returns all users.
                criteria.Add(Restrictions.Like("Login", login, MatchMode.Start));
            }

            criteria.SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Usuario)));

            return criteria.List<Data.Usuario>();
        }

        /// <summary>
        /// Recupera um usuário por login.
        /// </summary>
        /// <param name="login">Login do usuário.</param>
        /// <returns>Objeto Usuario recuperado.</returns>
        public static Data.Usuario RecuperarPorLogin(string login)
        {
            return RecuperarPorLogin(login, Sistema.Sessao);
        }

        /// <summary>
        /// Recupera um usuário por login.
        /// </summary>
        /// <param name="login">Login do usuário.</param>
        /// <param name="sessao"></param>
        /// <returns>Objeto Usuario recuperado.</returns>
        public static Data.Usuario RecuperarPorLogin(string login, ISession sessao)
        {
            // The login is upper-cased before an exact match, so stored logins must be upper case.
            // A null login throws here.
            login = login.ToUpper();
            return sessao.CreateCriteria<Data.Usuario>()
                .SetProjection(
                        Data.Extensions.SetAlias("Id"),
                        Data.Extensions.SetAlias("Login"),
                        Data.Extensions.SetAlias("Senha"),
                        Data.Extensions.SetAlias("Papel"),
                        Data.Extensions.SetAlias("DataInclusao")
                    )
                .Add(Restrictions.Eq("Login", login))
                .SetMaxResults(1)
                .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Usuario)))
                .UniqueResult<Data.Usuario>();
        }

        /// <summary>
        /// Verifica se existem usuários cadastrados.
        /// </summary>
        /// <returns>True caso exista pelo menos um usuário.</returns>
        public static bool ExistemUsuarios()
        {
            return Sistema.Sessao.CreateCriteria<Data.Usuario>()
                .SetProjection(Projections.Count("Id"))
                .UniqueResult<int>() > 0;
        }

        /// <summary>
        /// Creates the initial administrator with every permission, and forces a password change at
        /// first login. Flush writes it at once, because no transaction is opened here.
        /// </summary>
        public static void IncluirUsuarioPadrao()
        {
            Data.Usuario usuario = new Data.Usuario
            {
                Login = "MELNOREL",
                Papel = "A",
                Senha = Sistema.CriptografarSenha("1234"),
                ExigirAlteracaoSenha = true
            };

            IList<PermissaoAcesso> permissoes = Seguranca.ObterPermissoes();
            usuario.Permissoes = new OrderedSet<PermissaoAcesso>();
            usuario.Permissoes.AddAll(permissoes);

            Sistema.Sessao.Save(usuario);
            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Recupera um grupo por id.
        /// </summary>
        /// <param name="id">Id do grupo.</param>
        /// <returns>Objeto Grupo recuperado.</returns>
        public static Data.Grupo RecuperarGrupo(int id)
        {
            return Sistema.Sessao.CreateCriteria<Data.Grupo>()
                .SetFetchMode("Permissoes", FetchMode.Eager)
                .Add(Restrictions.IdEq(id))
                .UniqueResult<Data.Grupo>();
        }
        
        /// <summary>
        /// Recupera uma lista de grupos por nome.
        /// </summary>
        /// <param name="grupo"></param>
        /// <returns></returns>
        public static IList<Data.Grupo> RecuperarGruposPorLogin(string grupo)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Grupo>();

            if (!Util.IsNullOrEmpty(grupo))
            {
                // Prefix match on the group name. Without a filter, every group is returned with
                // all its columns.
                criteria.Add(Restrictions.Like("this.Nome", grupo, MatchMode.Start));
            }

            return criteria.List<Data.Grupo>();
        }

        /// <summary>
        /// Inclui um grupo.
        /// </summary>
        /// <param name="grupo"></param>
        public static void IncluirGrupo(Data.Grupo grupo)
        {
            ISession session = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(session);
            ITransaction t = session.BeginTransaction();

            try
            {
                session.Save(grupo);
                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Atualiza um grupo.
        /// </summary>
        /// <param name="grupo"></param>
        public static void AlterarGrupo(Data.Grupo grupo)
        {
            ISession session = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(session);
            ITransaction t = session.BeginTransaction();

            try
            {
                session.Update(grupo);
                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Exclui um grupo.
        /// </summary>
        /// <param name="grupo"></param>
        public static void ExcluirGrupo(Data.Grupo grupo)
        {
            ISession session = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(session);
            ITransaction t = session.BeginTransaction();

            try
            {
                session.Delete(grupo);
                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Pesquisa uma lista de grupos.
        /// </summary>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public static IList<Data.Grupo> PesquisarGrupo(ICriteria criteria)
        {
            if (criteria == null)
            {
                criteria = Sistema.Sessao.CreateCriteria<Data.Grupo>()
                    .SetProjection(
                            Data.Extensions.SetAlias("Id"),
                            Data.Extensions.SetAlias("Nome")
                        )
                    .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Grupo)));
            }

            return criteria.List<Data.Grupo>();
        }

        /// <summary>
        /// Recupera um grupo por nome.
        /// </summary>
        /// <param name="nome"></param>
        /// <returns></returns>
        public static Data.Grupo PesquisarGrupoPorNome(string nome)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Grupo>()                
                .Add(Restrictions.Eq("Nome", nome))
                .SetProjection(
                        Data.Extensions.SetAlias("Id"),
                        Data.Extensions.SetAlias("Nome")
                    )
                .SetMaxResults(1)            
                .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Grupo)));

            return criteria.UniqueResult<Data.Grupo>();
        }

        /// <summary>
        /// Valida usuário e senha.
        /// </summary>
        /// <param name="nomeUsuario"></param>
        /// <param name="senhaUsuario"></param>
        /// <param name="sessao"></param>
        /// <param name="senhaInvalida"></param>
        /// <returns></returns>
        public static Data.Usuario ValidarUsuarioSenha(string nomeUsuario, string senhaUsuario, ISession sessao, out bool senhaInvalida)
        {
            // The out flag tells a wrong password apart from an unknown login. Both cases return
            // null.
            senhaInvalida = false;

            Data.Usuario usuario = RecuperarPorLogin(nomeUsuario, sessao);
            if (usuario == null)
            {
                // Usuário não encontrado
                return null;
            }

            // The typed password is encrypted the same way as the stored one, and the two results
            // are compared. Nothing is ever decrypted.
            string senhaCriptografada = Sistema.CriptografarSenha(senhaUsuario);
            if (usuario.Senha != senhaCriptografada)
            {
                // Senha inválida
                senhaInvalida = true;
                return null;
            }

            return usuario;
        }

        /// <summary>
        /// Valida se o usuário possui permissão a um determinado papel.
        /// </summary>
        /// <param name="usuario"></param>
        /// <param name="papelMinimoRequerido"></param>
        /// <returns></returns>
        public static bool ValidarPermissaoPapel(Data.Usuario usuario, PapeisUsuario papelMinimoRequerido)
        {
            // Role codes: "O" operator, "S" supervisor, "A" administrator. Each list holds every
            // code at or above the required role, so a higher role always passes a lower check. A
            // Papel outside these three codes, or null, fails every check.
            List<string> listaPermissoesOperador = new List<string>() { "O", "S", "A" };
            List<string> listaPermissoesSupervisor = new List<string>() { "S", "A" };
            List<string> listaPermissoesAdministrador = new List<string>() { "A" };

            if ((papelMinimoRequerido == PapeisUsuario.Operador && listaPermissoesOperador.Contains(usuario.Papel))
                || (papelMinimoRequerido == PapeisUsuario.Supervisor && listaPermissoesSupervisor.Contains(usuario.Papel))
                || (papelMinimoRequerido == PapeisUsuario.Administrador && listaPermissoesAdministrador.Contains(usuario.Papel)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Valida se o usuário possui permissão a um determinado papel e se o usuário é o usuário operador.
        /// </summary>
        /// <param name="usuario"></param>
        /// <param name="privilegioMinimoUsuarioAutorizador"></param>
        /// <returns></returns>
        public static ResultadoMetodo ValidarPermissaoPapel_E_UsuarioLogado(Data.Usuario usuario, PerfisLogicos privilegioMinimoUsuarioAutorizador)
        {
            int privilegioNecessario = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(privilegioMinimoUsuarioAutorizador));
            // The profile value is checked for PROIBIDO and NAO_NECESSITA before any role lookup,
            // because ObterPapelUsuario would turn both into Supervisor.
            if (privilegioNecessario == (int)PrivilegioUsuario.PROIBIDO)
            {
                return new ResultadoMetodo(false, "Operação não permitida.");
            }
            else if (privilegioNecessario == (int)PrivilegioUsuario.NAO_NECESSITA)
            {
                return new ResultadoMetodo(true);
            }


            PapeisUsuario papelMinimoRequerido = ObterPapelUsuario(privilegioMinimoUsuarioAutorizador);

            if (!ValidarPermissaoPapel(usuario, papelMinimoRequerido))
            {
                return new ResultadoMetodo(false, "Usuário não autorizado");
            }
            else if (Sistema.UsuarioAtual != null && usuario.Id == Sistema.UsuarioAtual.Id)
            {
                return new ResultadoMetodo(false, "O usuário autorizador não pode ser o mesmo que está operando o sistema.");
            }

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Verifica se já existe um usuário com o mesmo login.
        /// </summary>
        /// <param name="login"></param>
        /// <returns></returns>
        public static bool VerificarSeUsuarioExiste(string login)
        {
            // The session is cleared so the count comes from the database, not from entities still
            // cached in the session. Matching is exact and case-sensitive as the database
            // compares.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            return Sistema.Sessao.CreateCriteria<Data.Usuario>()
                .Add(Restrictions.Eq("Login", login))
                .SetProjection(Projections.Count("Id"))
                .UniqueResult<int>() > 0;
        }

        /// <summary>
        /// Verifica se já existe um grupo com o mesmo nome.
        /// </summary>
        /// <param name="nome"></param>
        /// <returns></returns>
        public static bool VerificarSeGrupoExiste(string nome)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            return Sistema.Sessao.CreateCriteria<Data.Grupo>()
                .Add(Restrictions.Eq("Nome", nome))
                .SetProjection(Projections.Count("Id"))
                .UniqueResult<int>() > 0;
        }

        /// <summary>
        /// Retorna todas as permissões efetivas de um usuário, considerando-se as permissões atribuídas diretamente ao usuário,
        /// pelos grupos a qual o usuário pertence, subtraindo-se as restrições.
        /// </summary>
        /// <param name="usuario"></param>
        /// <returns></returns>
        public static List<PermissaoAcesso> ObterPermissoesEfetivas(Data.Usuario usuario)
        {
            List<PermissaoAcesso> permissoes = new List<PermissaoAcesso>();
            // Restrictions always win. A permission listed here is removed whether it comes from a
            // group or from the user directly.
            List<PermissaoAcesso> restricoes = new List<PermissaoAcesso>();
            
            if (!Util.IsNullOrEmpty(usuario.Restricoes))
            {
                restricoes.AddRange(usuario.Restricoes);
            }

            // Permissões dos grupos do usuário
            if (!Util.IsNullOrEmpty(usuario.Grupos))
            {
                foreach (Grupo grupo in usuario.Grupos)
                {
                    // When there are no restrictions, the group's permissions are added in bulk
                    // without a duplicate check. Two groups sharing a permission will therefore
                    // leave it in the result twice.
                    if (Util.IsNullOrEmpty(restricoes))
                    {
                        // Adiciona todas as permissões do grupo caso não existam restrições
                        permissoes.AddRange(grupo.Permissoes);
                    }
                    else
                    {
                        // Adiciona somente as permissões do grupo que o grupo possua e que o usuário não possua em restrições
                        foreach (PermissaoAcesso permissao in grupo.Permissoes)
                        {
                            // Contains uses PermissaoAcesso equality, so whether two loaded
                            // instances count as the same permission depends on how that type
                            // defines Equals.
                            if (!restricoes.Contains(permissao))
                            {
                                permissoes.Add(permissao);
                            }
                        }
                    }
                }
            }

            // Permissões individuais do usuário
            if (!Util.IsNullOrEmpty(usuario.Permissoes))
            {
                // If both lists are empty, the user's own permissions are copied as they are.
                // Otherwise each one is skipped when a group already granted it or a restriction
                // forbids it.
                if (Util.IsNullOrEmpty(permissoes) && Util.IsNullOrEmpty(restricoes))
                {
                    // Adiciona todas as permissões do usuário caso não existam restrições e permissões de grupo
                    permissoes.AddRange(usuario.Permissoes);
                }
                else
                {
                    // Adiciona somente as permissões do usuário que não existam em restrições e em permissões de grupos
                    foreach (PermissaoAcesso permissao in usuario.Permissoes)
                    {
                        if (!permissoes.Contains(permissao) && !restricoes.Contains(permissao))
                        {
                            permissoes.Add(permissao);
                        }
                    }
                }
            }

            return permissoes;
        }

        /// <summary>
        /// Retorna o papel do usuário para determinado perfil.
        /// </summary>
        /// <param name="perfilPrivilegioMinimo">Perfil do usuário, no caso é o campo que se deseja identificar o privilégio mínimo necessário.</param>
        /// <returns></returns>
        public static PapeisUsuario ObterPapelUsuario(PerfisLogicos perfilPrivilegioMinimo)
        {
            int privilegioNecessario = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(perfilPrivilegioMinimo));

            PapeisUsuario papelMinimoRequerido;
            switch (privilegioNecessario)
            {
                case (int)PrivilegioUsuario.OPERADOR:
                    papelMinimoRequerido = PapeisUsuario.Operador;
                    break;
                // SUPERVISOR_ADMINISTRADOR maps to Administrador, so it is stricter than
                // SUPERVISOR: only "A" passes.
                case (int)PrivilegioUsuario.SUPERVISOR_ADMINISTRADOR:
                    papelMinimoRequerido = PapeisUsuario.Administrador;
                    break;
                case (int)PrivilegioUsuario.SUPERVISOR:
                // Any stored value that matches no known privilege, including one that fails to
                // convert, falls back to requiring Supervisor. PROIBIDO and NAO_NECESSITA also
                // land here, so callers that care about them must test for them first, as
                // ValidarPermissaoPapel_E_UsuarioLogado does.
                default:
                    papelMinimoRequerido = PapeisUsuario.Supervisor;
                    break;
            }

            return papelMinimoRequerido;
        }

        /// <summary>
        /// Recupera as formas de pagamento permitidas para o usuário passado como argumento. Usar essa função somente caso a 
        /// gestão de controle de formas de pagamento por usuário esteja ativa.
        /// </summary>
        /// <param name="usuario"></param>
        /// <returns></returns>
        public static List<PermissaoUsuarioOperacao> RecuperarFormasPagamentoPermitidas(Data.Usuario usuario)
        {
            return DAO.Query<PermissaoUsuarioOperacao>(Sistema.Sessao)
                .Where(x => x.Usuario.Id == usuario.Id && x.TipoOperacaoNumerico == (int)TiposOperacaoPermissaoUsuario.FormaPagamento)
                .ToList();
        }

        /// <summary>
        /// Caso a migração ainda não tenha sido realizada, faz a carga dos dados de formas de pagamento dos usuários.
        /// </summary>
        internal static void TratarMigracaoFormasPgtoPermitidasUsuarios()
        {
            // A flag in the general system information makes this migration run only once. The
            // flag is written only after every user has been processed. If it fails partway, the
            // users already handled stay committed and will be given duplicate rows on the next
            // run.
            if (Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.MigracaoFormasPagtoPermitidas) == "1")
            {
                // Flag de migração indicando que a migração já foi realizada
                return;
            }
            
            // Por padrão, todas as formas de pagamento estarão liberadas para os usuários.
            List<Data.Usuario> listaUsuarios = DAO.Query<Data.Usuario>(Sistema.Sessao).ToList();
            if (!Util.IsNullOrEmpty(listaUsuarios))
            {
                foreach (Data.Usuario usuario in listaUsuarios)
                {
                    List<ComandoBD> listaComandos = new List<ComandoBD>();
                    foreach (FormaPagamentoPadrao formaPagtoPermitida in CacheDados.FormasPagamentoPadrao)
                    {
                        PermissaoUsuarioOperacao permissaoUsuarioOperacao = new PermissaoUsuarioOperacao();
                        permissaoUsuarioOperacao.Usuario = usuario;
                        permissaoUsuarioOperacao.TipoOperacao = TiposOperacaoPermissaoUsuario.FormaPagamento;
                        permissaoUsuarioOperacao.IdentificadorOperacao = (int)formaPagtoPermitida.Classe;
                        listaComandos.Add(new ComandoBD(permissaoUsuarioOperacao, TipoComandoBD.Inserir));
                    }
                    // Each user's rows are committed in a transaction of their own, not one
                    // transaction for all users.
                    DAO.ExecutarComandosTransacionados(listaComandos);      
                }
            }

            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.MigracaoFormasPagtoPermitidas, "1");
        }

        /// <summary>
        /// Recupera as formas de pagamento permitidas para o usuário logado no sistema.
        /// </summary>
        internal static void CarregarFormasPagamentoPermitidasUsuarioAtual()
        {
            formasPagamentoPermitidasUsuarioAtual = RecuperarFormasPagamentoPermitidas(Sistema.UsuarioAtual);
        }

        public static bool ValidarPermissaoUsuarioAtual_FormaPagamento(ClassesFormaPagamento classeFormaPagamento)
        {
            // If the cache was never loaded, or the user has no rows, every payment method is
            // refused. Access is denied by default.
            if (Util.IsNullOrEmpty(formasPagamentoPermitidasUsuarioAtual))
            {
                return false;
            }

            return formasPagamentoPermitidasUsuarioAtual.Any(x => x.IdentificadorOperacao == (int)classeFormaPagamento
                && x.TipoOperacao == TiposOperacaoPermissaoUsuario.FormaPagamento);
        }

        public static IList<PermissaoUsuarioOperacao> RecuperarPermissoesUsuarioOperacao()
        {
            ICriteria criteriaPermissoesUsuarioOperacao = Sistema.Sessao.CreateCriteria<PermissaoUsuarioOperacao>()
                .CreateAlias("Usuario", "Usuario");

            // The last argument is passed to DAO as a depth of 1, together with the Usuario alias
            // joined above.
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<PermissaoUsuarioOperacao>(Sistema.Sessao, criteriaPermissoesUsuarioOperacao, 1);
        }
    }
}
