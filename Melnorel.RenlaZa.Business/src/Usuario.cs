/*
 * Persists users and groups through the shared NHibernate session in Sistema.Sessao and answers
 * login, role and permission questions about them. The write methods follow one pattern: clear the
 * session with DAO.LimparSessaoAcessoBancoDados, open a transaction, save, update or delete, and
 * on any exception roll back and rethrow. User writes also rewrite the user's payment-operation
 * rows through a private helper inside that same transaction, so the user and those rows are
 * stored or discarded together. Most lookups project a few scalar columns into new Usuario or
 * Grupo objects, so their collections are never filled from the database. Payment checks for the
 * current user read a static list that CarregarFormasPagamentoPermitidasUsuarioAtual must fill
 * first.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Stateless apart from the static payment-form cache near the end; every method reaches the
    /// database through Sistema.Sessao or a session passed in.
    /// </summary>
    public class Usuario
    {

        #region Métodos Públicos
        /// <summary>
        /// Recupera um usuario informado seu identificador único.
        /// </summary>
        public static Data.Usuario Recuperar(int id)
        {
            // Join fetching loads the user and its Permissoes, Restricoes and Grupos collections,
            // so ObterPermissoesEfetivas can work on the result without further lazy loads.
            ISession sessao = Sistema.Sessao;

            Data.Usuario usuario = sessao.CreateCriteria<Data.Usuario>()
                        .SetFetchMode("Permissoes", NHibernate.FetchMode.Join)
                        .SetFetchMode("Restricoes", NHibernate.FetchMode.Join)
                        .SetFetchMode("Grupos", NHibernate.FetchMode.Join)
                        .Add(Restrictions.IdEq(id))
                        .UniqueResult<Data.Usuario>();

            // Null when no user has this id, because UniqueResult returns null on zero rows.
            return usuario;
        }

        /// <summary>
        /// Grava novo usuario no banco de dados.
        /// </summary>
        /// <param name="usuario">Usuario para ser gravado.</param>
        public static void Incluir(Data.Usuario usuario, List<FormaPagamentoPadrao> formasPgtoPermitidasUsuario)
        {
            ISession sessao = Sistema.Sessao;
            // Clearing the session first drops objects cached by earlier reads, so the save below
            // starts from an empty session.
            DAO.LimparSessaoAcessoBancoDados(sessao);

            ITransaction t = sessao.BeginTransaction();

            try
            {
                // The inclusion date comes from the local machine clock at save time; any value
                // set by the caller is overwritten.
                usuario.DataInclusao = DateTime.Now;

                // Insert mode only adds one PermissaoUsuarioOperacao per listed payment form and
                // deletes nothing, since a new user has no stored rows yet.
                prepararComandosAtualizacaoFormasPagamentoPermitidasUsuario(sessao, usuario, formasPgtoPermitidasUsuario, TipoComandoBD.Insert);
                

                sessao.Save(usuario);
                

                // Rows queued by the helper and the user itself are written on commit, so either
                // all of them reach the database or none do.
                t.Commit();
            }
            catch (Exception e)
            {
                // Rolling back before rethrowing keeps partial inserts out of the database; the
                // caller still receives the failure.
                t.Rollback();
                throw e;
            }

        }

        /// <summary>
        /// Grava usuario no banco de dados.
        /// </summary>
        /// <param name="usuario">Usuario para ser gravado.</param>
        public static void Alterar(Data.Usuario usuario, List<FormaPagamentoPadrao> formasPgtoPermitidasUsuario)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);

            ITransaction t = sessao.BeginTransaction();

            try
            {
                // Update mode first deletes every stored payment row of the user and then inserts
                // the new list. For example, stored forms A and B with screen list A give two
                // deletes and one insert, leaving only A.
                prepararComandosAtualizacaoFormasPagamentoPermitidasUsuario(sessao, usuario, formasPgtoPermitidasUsuario, TipoComandoBD.Update);

                // Update expects the object to carry an existing Id; the session was just cleared,
                // so the detached object is reattached here.
                sessao.Update(usuario);                

                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Exclui o usuario informado.
        /// </summary>
        /// <param name="usuario">Usuario que deseja excluir.</param>
        public static void Excluir(Data.Usuario usuario)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);

            ITransaction t = sessao.BeginTransaction();

            try
            {
                // The list is null because Delete mode only removes the stored payment rows; they
                // go before the user row within the same transaction.
                prepararComandosAtualizacaoFormasPagamentoPermitidasUsuario(sessao, usuario, null, TipoComandoBD.Delete);

                sessao.Delete(usuario);
                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Verifica se é possível excluir o usuário recebido por parâmetro. Caso exista algum registro, como 'aferições'
        /// de caixa, 'exclusões de depósitos' etc. o método retorna false e a mensagem será exibida na propriedade
        /// 'mensagem' recebida por parâmetro.
        /// </summary>
        /// <param name="usuario">Usuário para verificar se pode ser excluído.</param>
        /// <param name="mensagem">Caso o usuário não possa ser excluído, será preenchida essa variável com a mensagem
        /// de aviso de exclusão.</param>
        /// <returns>Verdadeiro se for possível excluir o usuário, e falso caso haja algum registro relacionado ao
        /// usuário.</returns>
        public static bool VerificarPossibilidadeExcluirUsuario(Data.Usuario usuario, out string mensagem)
        {
            // Stays empty when the method returns true.
            mensagem = String.Empty;
            ISession sessao = Sistema.Sessao;

            // Verificar se há alguma aferição que o usuário tenha participado.
            Data.Afericao afericao = sessao.QueryOver<Data.Afericao>()
                                            .Where(a => a.Usuario.Id == usuario.Id)
                                            .Take(1)
                                            .SingleOrDefault();
            // Take(1) with SingleOrDefault fetches at most one row, which is enough to prove a
            // linked record exists without loading the whole history.
            if (afericao != null)
            {
                mensagem = "Atenção! Não é possível excluir o usuário, pois há histórico de 'aferições' realizadas por" +
                            " ele.";
                return false;
            }

            // Verificar se há exclusão de depósito que o usuário tenha participado.
            Data.ExclusaoDepositoCofre exclusaoDeposito =
                sessao.QueryOver<Data.ExclusaoDepositoCofre>().Where(e => e.UsuarioAutorizador.Id == usuario.Id).Take(1).SingleOrDefault();
            // Reached only when no aferição exists; the first check that finds a record decides
            // the message, so a user with both kinds of history gets the aferição message.
            if (exclusaoDeposito != null)
            {
                mensagem = "Atenção! Não é possível excluir o usuário, pois há histórico de 'exclusões de depósitos'" +
                            " realizadas por ele.";
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Rewrites the user's payment permissions according to tipoComando: Delete only removes
        /// stored rows, Insert only adds rows from the list, Update does both, deletes first.
        /// Nothing is committed here; the caller's transaction does that.
        /// </summary>
        private static void prepararComandosAtualizacaoFormasPagamentoPermitidasUsuario(ISession sessao, Data.Usuario usuario,
            List<FormaPagamentoPadrao> formasPgtoPermitidasUsuario, TipoComandoBD tipoComando)
        {
            if (tipoComando == TipoComandoBD.Delete || tipoComando == TipoComandoBD.Update)
            {
                // The stored rows are read through RecuperarFormasPagamentoPermitidas, which
                // queries Sistema.Sessao; the callers pass that same session, so the deletes below
                // act on objects the session already holds.
                List<PermissaoUsuarioOperacao> formasPagamentoPermitidasGravadas = RecuperarFormasPagamentoPermitidas(usuario);
                if (!Util.IsNullOrEmpty(formasPagamentoPermitidasGravadas))
                {
                    foreach (PermissaoUsuarioOperacao permissaoUsuario in formasPagamentoPermitidasGravadas)
                        sessao.Delete(permissaoUsuario);
                }
            }

            if (tipoComando == TipoComandoBD.Insert || tipoComando == TipoComandoBD.Update)
            {
                // Inserir todas as formas de pagamento que foram listadas pela tela do cadastro do usuário
                if (!Util.IsNullOrEmpty(formasPgtoPermitidasUsuario))
                {
                    foreach (FormaPagamentoPadrao fpp in formasPgtoPermitidasUsuario)
                    {
                        PermissaoUsuarioOperacao pq = new PermissaoUsuarioOperacao();
                        pq.Usuario = usuario;
                        pq.TipoOperacao = TiposOperacaoPermissaoUsuario.Pagamento;
                        // Stores the payment class as an int;
                        // ValidarPermissaoUsuarioAtual_FormaPagamento casts the class the same way
                        // when matching, so both sides must keep this cast.
                        pq.IdentificadorOperacao = (int)fpp.Classe;

                        sessao.Save(pq);
                    }
                }
            }
        }

        /// <summary>
        /// Pesquisa usuarios de acordo com os criterios informados.
        /// </summary>
        /// <param name="criteria">Filtros para a pesquisa.</param>
        /// <returns>Retorna a lista de usuários para a pesquisa informada.</returns>
        public static IList<Data.Usuario> Pesquisar(ICriteria criteria)
        {
            IList<Data.Usuario> usuarios = null;

            // With no criteria given, builds a projection of Id, Login, Senha, Papel and
            // DataInclusao only; "this" is the alias of the root Usuario.
            if (criteria == null)
            {
                criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Usuario))
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.Property("this.Id").SetAlias("Id"))
                        .Add(Projections.Property("this.Login").SetAlias("Login"))
                        .Add(Projections.Property("this.Senha").SetAlias("Senha"))
                        .Add(Projections.Property("this.Papel").SetAlias("Papel"))
                        .Add(Projections.Property("this.DataInclusao").SetAlias("DataInclusao")))
                    .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Usuario)));
            }

            // AliasToBeanResultTransformer builds new Usuario objects from the aliases, so
            // Permissoes, Restricoes and Grupos are not loaded from the database on these results.
            usuarios = criteria.List<Data.Usuario>();
            return usuarios;
        }

        /// <summary>
        /// Recupera todos os usuarios de acordo com o login informado. Se o login não for informado, recupera todos os usuarios cadastrados.
        /// </summary>
        /// <param name="login">Login do usuario.</param>
        /// <returns>Lista de usuarios com as informações pesquisadas.</returns>
        public static IList<Data.Usuario> RecuperarUsuariosPorLogin(string login)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Usuario))
                .SetProjection(Projections.ProjectionList()
                    .Add(Projections.Property("Id").SetAlias("Id"))
                    .Add(Projections.Property("Login").SetAlias("Login"))
                    .Add(Projections.Property("Senha").SetAlias("Senha"))
                    .Add(Projections.Property("Papel").SetAlias("Papel"))
                    .Add(Projections.Property("DataInclusao").SetAlias("DataInclusao")));

            // Prefix match: "JO" finds "JOAO" and "JOSE". The login is used as given, not
            // converted to upper case as in RecuperarPorLogin.
            if (!Util.IsNullOrEmpty(login))
                criteria.Add(Restrictions.Like("Login", login, MatchMode.Start));

            criteria.SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Usuario)));

            IList<Data.Usuario> list = criteria.List<Data.Usuario>();
            return list;
        }

        /// <summary>
        /// Recupera o usuário informado pelo login.
        /// </summary>
        public static Data.Usuario RecuperarPorLogin(string login)
        {
            // Uses the application's current session; the overload below lets a caller query
            // through another session.
            return RecuperarPorLogin(login, Sistema.Sessao);
        }

        /// <summary>
        /// Recupera o usuário informado pelo login.
        /// </summary>
        public static Data.Usuario RecuperarPorLogin(string login, ISession sessao)
        {
            // Convertendo para maiusculo para não precisar utilizar o eq/like insensitive (mais lento)            
            login = login.ToUpper();

            // The login is upper-cased before this, so a null login throws on ToUpper, and "joao"
            // is looked up as "JOAO"; stored logins must be upper case to be found.
            Data.Usuario usuario = null;
            ICriteria crit = sessao.CreateCriteria(typeof(Data.Usuario))
                .SetProjection(Projections.ProjectionList()
                    .Add(Projections.Property("Id").SetAlias("Id"))
                    .Add(Projections.Property("Login").SetAlias("Login"))
                    .Add(Projections.Property("Senha").SetAlias("Senha"))
                    .Add(Projections.Property("Papel").SetAlias("Papel"))
                    .Add(Projections.Property("DataInclusao").SetAlias("DataInclusao")))
                .Add(Restrictions.Eq("Login", login))
                .SetMaxResults(1)
                .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Usuario)));

            // SetMaxResults(1) keeps UniqueResult from ever seeing two rows; it returns null when
            // nothing matches. The result is a projected object with only five scalar properties,
            // Senha among them for password checks.
            usuario = crit.UniqueResult<Data.Usuario>();

            return usuario;
        }

        /// <summary>
        /// Verifica se existe pelo menos um usuário.
        /// </summary>
        /// <returns>Retorna true caso exista usuário.</returns>
        public static bool ExistemUsuarios()
        {
            ISession sessao = Sistema.Sessao;

            ICriteria criteria = sessao.CreateCriteria(typeof(Data.Usuario));
            criteria.SetProjection(NHibernate.Criterion.Projections.Count("Id"));
            // Count("Id") returns an int; any value above zero means at least one user exists.
            int quantUsuarios = (int)criteria.UniqueResult<int>();

            return quantUsuarios > 0;
        }

        /// <summary>
        /// Cria um usuario com nome MELNOREL e com todas as permissões.
        /// Utilizado somente no primeiro acesso do sistema.
        /// </summary>
        public static void IncluirUsuarioPadrao()
        {
            // The default user gets role "A", which passes every role check below, and must change
            // its password at first login.
            Data.Usuario usuario = new Data.Usuario
            {
                Login = "MELNOREL",
                Papel = "A",
                Senha = Sistema.CriptografarSenha("1234"),
                ExigirAlteracaoSenha = true
            };

            // Every permission known to Seguranca is granted directly to this user, so
            // ObterPermissoesEfetivas returns all of them even without groups.
            IList<PermissaoAcesso> permissoes = Seguranca.ObterPermissoes();

            usuario.Permissoes = new Iesi.Collections.Generic.OrderedSet<PermissaoAcesso>();
            usuario.Permissoes.AddAll(permissoes);

            // Saved without a transaction; the Flush right after sends the insert to the database
            // immediately instead of waiting for a later flush.
            Sistema.Sessao.Save(usuario);
            Sistema.Sessao.Flush();
        }
        #region Grupo


        /// <summary>
        /// Recupera um Grupo informado seu identificador único.
        /// </summary>
        public static Data.Grupo RecuperarGrupo(int id)
        {
            ISession sessao = Sistema.Sessao;

            // Join fetch loads the group's Permissoes in the same query, so they can be read after
            // the session is cleared.
            Data.Grupo usuario = sessao.CreateCriteria<Data.Grupo>()
                .SetFetchMode("Permissoes", FetchMode.Join)
                .Add(Restrictions.IdEq(id)).UniqueResult<Data.Grupo>();

            return usuario;
        }

        /// <summary>
        /// Recupera todos os grupos de acordo com o login informado. Se o login não for informado, recupera todos os grupos cadastrados.
        /// </summary>
        /// <param name="grupo">Login do usuario.</param>
        /// <returns>Lista de grupos com as informações pesquisadas.</returns>
        public static IList<Data.Grupo> RecuperarGruposPorLogin(string grupo)
        {
            // Returns full Grupo entities, not a projection; a null or empty name returns every
            // group, otherwise Nome is matched by prefix.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Grupo));
            if (!Util.IsNullOrEmpty(grupo))
                criteria.Add(Restrictions.Like("this.Nome", grupo, MatchMode.Start));

            IList<Data.Grupo> list = criteria.List<Data.Grupo>();
            return list;
        }

        /// <summary>
        /// Grava novo grupo no banco de dados.
        /// </summary>
        /// <param name="grupo">Grupo para ser gravado.</param>
        public static void IncluirGrupo(Data.Grupo grupo)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);

            ITransaction t = sessao.BeginTransaction();

            try
            {
                // Groups have no payment rows, so only the group itself is written in the
                // transaction.
                sessao.Save(grupo);
                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                throw e;
            }

        }

        /// <summary>
        /// Grava grupo no banco de dados.
        /// </summary>
        /// <param name="grupo">Grupo para ser gravado.</param>
        public static void AlterarGrupo(Data.Grupo grupo)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);

            ITransaction t = sessao.BeginTransaction();

            try
            {
                // Update reattaches the detached group after the session was cleared; it must
                // already have an Id.
                sessao.Update(grupo);
                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Exclui o usuario informado.
        /// </summary>
        /// <param name="grupo">Grupo que deseja excluir.</param>
        public static void ExcluirGrupo(Data.Grupo grupo)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);

            ITransaction t = sessao.BeginTransaction();

            try
            {
                // Only the group row is deleted here; how its associations with users and
                // permissions are handled depends on the mappings.
                sessao.Delete(grupo);
                t.Commit();
            }
            catch (Exception e)
            {
                t.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Pesquisa grupos de acordo com os criterios informados.
        /// </summary>
        /// <param name="criteria">Filtros para a pesquisa.</param>
        /// <returns>Retorna a lista de grupos para a pesquisa informada.</returns>
        public static IList<Data.Grupo> PesquisarGrupo(ICriteria criteria)
        {
            IList<Data.Grupo> grupos = null;

            if (criteria == null)
            {
                // The default search projects only Id and Nome, so the returned Grupo objects
                // carry no permissions.
                criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Grupo))
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.Property("this.Id").SetAlias("Id"))
                        .Add(Projections.Property("this.Nome").SetAlias("Nome")))
                    .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Grupo)));
            }

            grupos = criteria.List<Data.Grupo>();
            return grupos;
        }

        /// <summary>
        /// Pesquisa grupo de acordo com o nome informado.
        /// </summary>
        /// <param name="nome">Nome do grupo.</param>
        /// <returns>Grupo.</returns>
        public static Data.Grupo PesquisarGrupoPorNome(string nome)
        {
            Data.Grupo grupo = null;
            // Exact match on Nome as given, without upper-casing; SetMaxResults(1) keeps
            // UniqueResult from failing on duplicate names, and null is returned when no group
            // matches.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Grupo))
                                .Add(Restrictions.Eq("Nome", nome))
                                .SetProjection(Projections.ProjectionList()
                                .Add(Projections.Property("Id").SetAlias("Id"))
                                .Add(Projections.Property("Nome").SetAlias("Nome")))
                                .SetMaxResults(1)
                                .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Grupo)));
            grupo = criteria.UniqueResult<Data.Grupo>();

            return grupo;
        }

        #endregion Grupo

        #region Métodos de Segurança
        /// <summary>
        /// Busca usuario no banco de dados pelos dados localmente (mais rápido).
        /// </summary>
        public static Data.Usuario ValidarUsuarioSenha(string nomeUsuario, string senhaUsuario, ISession sessao, out bool senhaInvalida)
        {
            // Two failure modes: an unknown login returns null with senhaInvalida false, a known
            // login with a wrong password returns null with senhaInvalida true, so callers can
            // tell them apart.
            senhaInvalida = false;            
            // The login is upper-cased inside RecuperarPorLogin, so login matching ignores the
            // case typed by the user, while the password comparison below is exact.
            Data.Usuario usuario = RecuperarPorLogin(nomeUsuario, sessao);
            if (usuario == null)
                return null;

            string senha = Sistema.CriptografarSenha(senhaUsuario);

            // Compares the transformed input with the stored Senha; a user whose stored value was
            // written any other way never matches.
            if (usuario.Senha != senha)
            {
                senhaInvalida = true;
                return null;
            }

            return usuario;
        }

        /// <summary>
        /// Verifica se o usuario tem papel suficiente para executar o método
        /// </summary>
        /// <param name="papelMinimoRequerido">papel mínimo exigido para executar o método</param>
        /// <param name="usuario">Usuário logado</param>
        public static bool ValidarPermissaoPapel(Data.Usuario usuario, Data.Enum.PapeisUsuario papelMinimoRequerido)
        {
            // Roles form a ladder O < S < A: a required Atendente accepts O, S or A, Supervisor
            // accepts S or A, Administrador only A. For example, Papel "S" passes PapelSupervisor
            // but fails PapelAdministrador. Any other Papel value or enum member gives false, and
            // the match on Papel is case-sensitive.
            bool possuiPermissao =
                (papelMinimoRequerido == Data.Enum.PapeisUsuario.PapelAtendente && new List<string> { "O", "S", "A" }.Contains(usuario.Papel)) ||
                (papelMinimoRequerido == Data.Enum.PapeisUsuario.PapelSupervisor && new List<string> { "S", "A" }.Contains(usuario.Papel)) ||
                (papelMinimoRequerido == Data.Enum.PapeisUsuario.PapelAdministrador && new List<string> { "A" }.Contains(usuario.Papel));

            if (possuiPermissao)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Valida a permissão do usuário ('Sem Permissão', 'Atendente', 'Supervisor', 'Administrador') de acordo com
        /// o papelMinimoRequerido.
        /// </summary>
        /// <param name="papelMinimoRequerido">Se for empty ou "N" retorna true (qualquer usuário (atendente, supervisor, admin) pode realizar a operação).
        /// Se for "O" (atendente) retorna true se usuario para qualquer um.
        /// Se for "S" (supervisor) retorna true se usuario for supervisor ou administrador. 
        /// Se for "A" (administrador) retorna true somente se usuario for administrador.</param>
        public static bool ValidarPermissaoPapel(Data.Usuario usuario, string papelMinimoRequerido)
        {
            // Null, empty or "N" requirements pass for any user, even one without a role. The
            // requirement is compared ignoring case but usuario.Papel exactly, so "s" with Papel
            // "A" passes while "S" with Papel "a" fails; unknown requirement codes always fail.
            bool possuiPermissao = Util.IsNullOrEmpty(papelMinimoRequerido)
                                    || papelMinimoRequerido.Equals("N", StringComparison.OrdinalIgnoreCase)
                                    || (papelMinimoRequerido.Equals("O", StringComparison.OrdinalIgnoreCase) && new List<string> { "O", "S", "A" }.Contains(usuario.Papel))
                                    || (papelMinimoRequerido.Equals("S", StringComparison.OrdinalIgnoreCase) && new List<string> { "S", "A" }.Contains(usuario.Papel))
                                    || (papelMinimoRequerido.Equals("A", StringComparison.OrdinalIgnoreCase) && new List<string> { "A" }.Contains(usuario.Papel));

            return possuiPermissao;
        }

        /// <summary>
        /// Realiza as validações de permissão do usuário ('Sem Permissão', 'Atendente', 'Supervisor', 'Administrador') e se o usuário
        /// que está operando o sistema é o mesmo que está sendo utilizado para realizar a autorização.
        /// </summary>
        /// <param name="usuario">Usuário que está sendo utilizado para realizar a autorização da operação.</param>
        /// <param name="privilegioMinimoUsuarioAutorizador">Define o privilégio mínimo para autorização da operação.</param>
        /// <returns>Caso o usário não tenha permissão suficiente, é usuado o usuário atual ou o privilégio mínimo
        /// for 'Sem permissão', o método retorna false, e do contário, retorna true.</returns>
        public static ResultadoMetodo ValidarPermissaoPapel_E_UsuarioLogado(Data.Usuario usuario, PerfisLogicos privilegioMinimoUsuarioAutorizador)
        {
            // Reads the configured value of the logical profile; 0 refuses the operation outright
            // and 4 accepts it at once, skipping both the role check and the same-user check
            // below.
            int valorPrivilegioMinimoUsuarioAutorizador = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(privilegioMinimoUsuarioAutorizador));

            if (valorPrivilegioMinimoUsuarioAutorizador == 0)
                return new ResultadoMetodo(false, "Operação não permitida.");
            else if (valorPrivilegioMinimoUsuarioAutorizador == 4)
                return new ResultadoMetodo(true);

            // Validar se o usuário ("autorizador" da operação) possui papel suficiente.
            Data.Enum.PapeisUsuario papelMinimoExigidoUsuarioAutorizador = ObterPapelUsuario(privilegioMinimoUsuarioAutorizador);
            if (!ValidarPermissaoPapel(usuario, papelMinimoExigidoUsuarioAutorizador))
                return new ResultadoMetodo(false, "Usuário não autorizado");

            // O usuário ("autorizador" da operação) não pode ser o mesmo que está operando o sistema.
            if (Sistema.UsuarioAtual != null && usuario.Id == Sistema.UsuarioAtual.Id)
                return new ResultadoMetodo(false, "O usuário autorizador não pode ser o mesmo que está operando o sistema.");

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Verifica se já existe ou não o usuario pesquisado pelo login informado.
        /// </summary>
        /// <param name="login">Login do usuario.</param>
        /// <returns>Responde se já existe ou não usuario no banco de dados com esse login.</returns>
        public static bool VerificarSeUsuarioExiste(string login)
        {
            // Clears the session so the count reads the database rather than cached objects.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // The login is compared as given, not upper-cased as in RecuperarPorLogin, so callers
            // must pass it in the same form it is stored.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Usuario))
                .Add(Restrictions.Eq("Login", login))
                .SetProjection(
                NHibernate.Criterion.Projections.Count("Id"));            

            int quantRegistros = (int)(criteria.UniqueResult<int>());

            return quantRegistros > 0;
        }

        /// <summary>
        /// Verifica se já existe ou não o grupo pesquisado pelo login informado.
        /// </summary>
        /// <param name="nome">Login do usuario.</param>
        /// <returns>Responde se já existe ou não grupo no banco de dados com esse nome.</returns>
        public static bool VerificarSeGrupoExiste(string nome)
        {
            // Same check as VerificarSeUsuarioExiste, applied to Grupo.Nome.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Grupo))
                .Add(Restrictions.Eq("Nome", nome))
                .SetProjection(
                NHibernate.Criterion.Projections.Count("Id"));

            int quantRegistros = (int)(criteria.UniqueResult<int>());

            return quantRegistros > 0;
        }

        /// <summary>
        /// Se no usuário tiver restrição ela retorna todas as permissões acesso.exceto as selecionadas.
        /// No grupo adiciona todas permissões acesso que ele possui as exceções e no usuario adiciona aquelas
        /// que não estão presentes na lista adicionada pelo grupo.
        /// </summary>
        /// <param name="usuario">Usuário atual.</param>
        /// <returns>Permissões acesso.</returns>
        public static List<PermissaoAcesso> ObterPermissoesEfetivas(Data.Usuario usuario)
        {
            // Builds the user's rights in three steps: collect restrictions, add group permissions
            // not restricted, then add the user's own permissions that are neither present nor
            // restricted. For example, group {P1,P2,P3}, restrictions {P2} and user {P3,P4} give
            // [P1,P3,P4].
            List<PermissaoAcesso> permissoes = new List<PermissaoAcesso>();
            List<PermissaoAcesso> restricoes = new List<PermissaoAcesso>();

            // The user must come with loaded collections, as from Recuperar; users built by the
            // projecting lookups have no collections filled from the database and so get an empty
            // result.
            if (!Util.IsNullOrEmpty(usuario.Restricoes))
                restricoes.AddRange(usuario.Restricoes);

            if (!Util.IsNullOrEmpty(usuario.Grupos))
                foreach (Data.Grupo grupo in usuario.Grupos)//item é do tipo grupo
                {
                    // Without restrictions a group's permissions are added whole; group
                    // permissions are not checked against earlier groups, so a permission held by
                    // two groups appears twice in the list.
                    if (Util.IsNullOrEmpty(restricoes))
                        permissoes.AddRange(grupo.Permissoes);
                    else
                    {
                        foreach (PermissaoAcesso p in grupo.Permissoes)
                        {
                            // Contains relies on PermissaoAcesso equality to match a group
                            // permission against a restriction.
                            if (!restricoes.Contains(p))
                                permissoes.Add(p);
                        }
                    }
                }

            if (!Util.IsNullOrEmpty(usuario.Permissoes))
            {
                // Shortcut for a user with no groups and no restrictions: the direct permissions
                // are copied without checks.
                if (Util.IsNullOrEmpty(permissoes) && Util.IsNullOrEmpty(restricoes))
                    permissoes.AddRange(usuario.Permissoes);
                else
                {
                    foreach (PermissaoAcesso p in usuario.Permissoes)
                    {
                        // Direct permissions never override restrictions: a permission both
                        // granted and restricted on the user stays out.
                        if (!permissoes.Contains(p) && !restricoes.Contains(p))
                            permissoes.Add(p);
                    }
                }
            }
            return permissoes;
        }

        /// <summary>
        /// Retorna o papel correspondente do usuário de acordo com o privilégio mínimo informado.
        /// </summary>
        /// <param name="perfilPrivilegioMinimo">Privilégio mínimo de acesso para remover a peça informada.</param>
        /// <returns>Papel do usuário.</returns>
        public static Data.Enum.PapeisUsuario ObterPapelUsuario(Data.Enum.PerfisLogicos perfilPrivilegioMinimo)
        {
            // Reads the profile's configured value and maps 1 to Atendente, 3 to Administrador,
            // and 2 or any other value, including 0 and 4, to Supervisor.
            int privilegioMinimoConvertido = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(perfilPrivilegioMinimo));

            Data.Enum.PapeisUsuario papelUsuario;
            switch (privilegioMinimoConvertido)
            {
                case 1: // Atendente
                    papelUsuario = Data.Enum.PapeisUsuario.PapelAtendente;
                    break;
                case 3: // Administrador
                    papelUsuario = Data.Enum.PapeisUsuario.PapelAdministrador;
                    break;
                case 2: // Supervisor
                default:
                    papelUsuario = Data.Enum.PapeisUsuario.PapelSupervisor;
                    break;
            }

            return papelUsuario;
        }

        /// <summary>
        /// Recupera as formas de pagamento permitidas para o usuário, a partir da tabela
        /// de associação PermissaoUsuarioOperacao.
        /// </summary>
        public static List<PermissaoUsuarioOperacao> RecuperarFormasPagamentoPermitidas(Data.Usuario usuario)
        {
            // ToList runs the query at once through Sistema.Sessao; it keeps rows of this user
            // whose numeric operation type is 1, and the result is empty when none exist.
            return DAO.Query<PermissaoUsuarioOperacao>(Sistema.Sessao)
                .Where(x => x.Usuario.Id == usuario.Id && x.TipoOperacaoNumerico == 1)
                .ToList();
        }

        /// <summary>
        /// Migra as associações de permissões de formas de pagamentos para todos os usuários cadastrados, para que
        /// passem a ter as mesmas formas de pagamento que antes da arquitetura atual.
        /// </summary>
        internal static void TratarMigracaoFormasPgtoPermitidasUsuarios()
        {
            // The stored flag makes the migration run once: "1" means it already ran, any other
            // value or none starts it.
            string formasPgtoMigrouParaNovaArq = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.FormPgtoMigradoNovaArq);

            if(formasPgtoMigrouParaNovaArq == "1") // Já migrou - simplesmente retorna e mantém o funcionamento de acordo com a nova arquitetura.
                return;

            // Every user gets one payment row for each form in CacheDados.FormasPagamentoPadrao;
            // stored rows are not read first, so rows already present stay alongside the new ones.
            List<Data.Usuario> usuarios = DAO.Query<Data.Usuario>(Sistema.Sessao).ToList();
            if (!Util.IsNullOrEmpty(usuarios))
            {
                foreach (Data.Usuario usuario in usuarios)
                {
                        // Para todos os usuários cadastrados, cadastrar todas as formas de pagamento permitidas.
                        List<ComandoBD> comandos = new List<ComandoBD>();
                        foreach (var fpp in CacheDados.FormasPagamentoPadrao)
                        {
                            PermissaoUsuarioOperacao pq = new PermissaoUsuarioOperacao();
                            pq.Usuario = usuario;
                            pq.TipoOperacao = TiposOperacaoPermissaoUsuario.Pagamento;
                            pq.IdentificadorOperacao = (int)fpp.Classe;

                            comandos.Add(new ComandoBD(pq, TipoComandoBD.Insert));
                        }

                        // Each user's rows are written in their own transaction, so a failure for
                        // one user leaves earlier users already migrated.
                        DAO.ExecutarComandosTransacionados(comandos);
                }
            }

            // Registrar que migrou com sucesso todas as formas de pagamento e na próxima vez não será feito novamente
            // (virou código de migração das formas de pagamento).
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.FormPgtoMigradoNovaArq, "1");
        }

        /// <summary>
        /// Static cache of the current user's payment rows, shared by every caller; null until
        /// CarregarFormasPagamentoPermitidasUsuarioAtual runs and not refreshed when Alterar
        /// changes the rows.
        /// </summary>
        private static List<PermissaoUsuarioOperacao> formasPagamentoPermitidasUsuarioAtual = null;
        /// <summary>
        /// Carrega todas as formas de pagamento permitidas para o usuário para poder utilizar o método 'ValidarPermissaoUsuarioAtual_FormaPagamento'.
        /// </summary>
        internal static void CarregarFormasPagamentoPermitidasUsuarioAtual()
        {
            // Needs Sistema.UsuarioAtual to be set, since the query reads its Id; call again after
            // login or after changing the current user's payment forms.
            formasPagamentoPermitidasUsuarioAtual = RecuperarFormasPagamentoPermitidas(Sistema.UsuarioAtual);
        }

        /// <summary>
        /// Verifica se a forma de pagamento informada é permitido para o usuário atual.
        /// </summary>
        /// <param name="classeFormaPagamento">Classe da forma de pagameto que será validada,
        /// se o usuário atual possui permissão para utiliza-la</param>
        /// <returns>True se o usuário atual possui permissão de utilizar a forma de pagamento informada.</returns>
        public static bool ValidarPermissaoUsuarioAtual_FormaPagamento(Data.Enum.ClassesFormaPagamento classeFormaPagamento)
        {
            // Perfil (POS WiFi) sempre tem todas as formas de pagamento liberadas.
            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                return true;

            // An unloaded or empty cache refuses every payment form, so
            // CarregarFormasPagamentoPermitidasUsuarioAtual must run before this check.
            if (Util.IsNullOrEmpty(formasPagamentoPermitidasUsuarioAtual))
                return false;

            // A row matches only when both its stored class and its operation type are payment;
            // the class is cast to int exactly as the helper stores it.
            return formasPagamentoPermitidasUsuarioAtual.Any(x =>
                                x.IdentificadorOperacao == (int)classeFormaPagamento /* identificadorFormaPagamento deve ser a classe da forma de pagamento */
                                && x.TipoOperacao == TiposOperacaoPermissaoUsuario.Pagamento);
        }

        /// <summary>
        /// Recupera as permissões do usuário operação (formas de pagamento etc.).
        /// </summary>
        public static IList<PermissaoUsuarioOperacao> RecuperarPermissoesUsuarioOperacao()
        {
            // Loads rows for all users, not just the current one; the alias creates an inner join
            // to Usuario, so rows without a user are left out.
            ICriteria crit = Sistema.Sessao.CreateCriteria<PermissaoUsuarioOperacao>()
                                            .CreateAlias("Usuario", "Usuario");         

            IList<PermissaoUsuarioOperacao> permissoes = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<PermissaoUsuarioOperacao>(Sistema.Sessao, crit, 1);
            
            return permissoes;
        }
        #endregion
    }

    /// <summary>
    /// Classe responsável pelos métodos de manipulação dos valores de parâmetros de integração do sistema.
    /// </summary>
    public class ValorParametroIntegracaoSistema
    {
        /// <summary>
        /// Recupera os parâmetros e seus respectivos valores informados, com base nos tipos de parâmetros recebidos por parâmetro.
        /// </summary>
        /// <param name="tiposParametros">Lista de tipos de parâmetros que são usados na filtragem da busca.</param>
        /// <returns>Lista de parâmetros e seus respectivos valores preenchidos.</returns>
        public static IList<Data.ValorParametroIntegracaoSistema> ObterParametros(params Data.Enum.TipoParametroIntegracao[] tiposParametros)
        {
            // Returns null, not an empty list, when there is no session, so callers must check
            // before iterating.
            if (Sistema.Sessao == null)
                return null;
            // Limpar cache de sessão para atualizar a lista de parâmetros e seus respectivos valores na sessão.
            DAO.LimparSessaoAcessoBancoDados();

            // One equality per requested type is OR-ed together, so two types a and b give
            // Parametro.Id = a OR Parametro.Id = b.
            var disjunction = new Disjunction();
            foreach (Data.Enum.TipoParametroIntegracao tipo in tiposParametros)
            {
                disjunction.Add(Restrictions.Eq("Parametro.Id", Util.GetId(tipo)));
            }

            // List runs the query now on a freshly cleared session, so the values reflect the
            // database at call time.
            return Sistema.Sessao.QueryOver<Data.ValorParametroIntegracaoSistema>().Where(disjunction).List();
        }

        /// <summary>
        /// Verifica, com base nos tipos de parâmetros informados, se há algum parâmetros cadastrados.
        /// </summary>
        /// <param name="tiposParametros">Lista de tipos de parâmetros que são usados na filtragem da busca.</param>
        /// <returns>Retorna verdadeiro se houver algum parâmetro informado pelo usuário.</returns>
        public static bool ExisteParametros(params Data.Enum.TipoParametroIntegracao[] tiposParametros)
        {
            // Without a session the answer is false, the same as when no parameter value exists.
            if (Sistema.Sessao == null)
                return false;

            // Limpar cache de sessão para atualizar a lista de parâmetros e seus respectivos valores na sessão.
            DAO.LimparSessaoAcessoBancoDados();

            var disjunction = new Disjunction();
            foreach (Data.Enum.TipoParametroIntegracao tipo in tiposParametros)
            {
                disjunction.Add(Restrictions.Eq("Parametro.Id", Util.GetId(tipo)));
            }

            // RowCount counts matching rows in the database without loading the values themselves.
            var rowCount = Sistema.Sessao.QueryOver<Data.ValorParametroIntegracaoSistema>().Where(disjunction).RowCount();
            return rowCount > 0;
        }
    }
}
