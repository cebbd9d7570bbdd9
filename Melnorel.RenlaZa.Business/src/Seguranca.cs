/*
 * Keeps the permission codes granted to one user in a static table, answers access checks against
 * it, and keeps the permission catalogue in the database in step with a fixed list. Inicializar
 * must run before TemPermissao gives meaningful answers. It loads the user with their direct
 * permissions, groups, group permissions and restrictions, and stores every granted code that no
 * restriction names. AtualizarPermissoes reads the whole catalogue, active or not, through the
 * retrying ObterPermissoes. It then saves or updates each expected entry through
 * atualizarPermissao and flushes the shared session once if anything changed. All queries go
 * through the session held by Sistema.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// All state is static, so the granted permissions are shared by the whole process and always
    /// reflect the last user passed to Inicializar.
    /// </summary>
    public static class Seguranca
    {
        #region "Construtores"
        static Seguranca()
        {
            // Created once per process; later logins reuse the same table, which is why
            // Inicializar clears it before loading.
            hashPermissoes = new Hashtable();
        }
        #endregion

        #region "Campos privados"
        /// <summary>
        /// Keys are permission codes and values are always null, so the table works only as a set
        /// for fast lookups by TemPermissao.
        /// </summary>
        private static Hashtable hashPermissoes;
        #endregion

        #region "Métodos públicos"
        /// <summary>
        /// Inicializa as permissões.
        /// </summary>
        public static void Inicializar(Int32 idUsuario)
        {
            try
            {
                // Cleared first so that a previous user's grants never remain; if loading fails
                // before the loop below, the table stays empty and every check answers false.
                hashPermissoes.Clear();
                ISession s = Sistema.Sessao;

                List<PermissaoAcesso> permissoes = new List<PermissaoAcesso>();
                // The eager fetch modes load the user's own permissions, restrictions, groups and
                // each group's permissions together with the user, so the loops below work on
                // loaded collections.
                Data.Usuario user = s.CreateCriteria<Data.Usuario>()
                                 .SetFetchMode("Permissoes", FetchMode.Eager)
                                 .SetFetchMode("Restricoes", FetchMode.Eager)
                                 .SetFetchMode("Grupos", FetchMode.Eager)
								 .SetFetchMode("Grupos.Permissoes", FetchMode.Eager)
                                 .Add(Restrictions.IdEq(idUsuario))
                                 .UniqueResult<Data.Usuario>();

                // Direct grants come first, followed by every group's grants, so the same code may
                // appear several times in this list.
                permissoes.AddRange(user.Permissoes);

                if (user.Grupos != null)
                {
                    foreach (Grupo grupo in user.Grupos)
                        permissoes.AddRange(grupo.Permissoes);
                }

                // Walking backwards only changes which duplicate is tested first; only the code is
                // stored, so the result is the same in any order. Example: the user grants 2.1 and
                // 2.1.1, a group grants 2.1 again, and a restriction names 2.1.1; only 2.1 ends up
                // in the table.
                for (Int32 i = permissoes.Count - 1; i >= 0; i--)
                {
                    // Se não encontrar um registro que represente a "proibição" desta permissão,
                    // então ela será concedida ao usuário.
                    if ((user.Restricoes == null || user.Restricoes.Where(p => p.Codigo == permissoes[i].Codigo).Count() == 0) &&
                        !hashPermissoes.ContainsKey(permissoes[i].Codigo))
                    {
                        // The ContainsKey test in the condition is what keeps duplicates out,
                        // because Hashtable.Add throws on a key that is already present.
                        hashPermissoes.Add(permissoes[i].Codigo, null);
                    }
                }
            }
            catch (Exception ex) {Console.WriteLine(Util.GetExceptionDetails(ex)); throw; }
        }

        /// <summary>
        /// Verifica se o usuário logado tem permissão para usar uma operação no sistema.
        /// </summary>
        public static Boolean TemPermissao(String codigo)
        {
            // Exact string match on the code: a parent code such as 2.1 does not imply 2.1.1, so
            // each code must be granted on its own.
            return hashPermissoes.ContainsKey(codigo);
        }

        /// <summary>
        /// Obtém as permissões registradas no sistema.
        /// </summary>
        public static IList<PermissaoAcesso> ObterPermissoes()
        {
            // Defaults to returning only active permissions.
            return ObterPermissoes(true);
        }

        /// <summary>
        /// Obtém as permissões registradas no sistema.
        /// </summary>
        public static IList<PermissaoAcesso> ObterPermissoes(Boolean recuperarApenasAtivas)
        {
            IList<PermissaoAcesso> permissoes = null;

            // Counts attempts: at most five tries, with a 500 ms pause before every try after the
            // first.
            Int32 controleRepeticaoRetorno = 0;
            Exception exception = null;
            do
            {
                // Reset on each pass so that the loop ends as soon as one attempt succeeds.
                exception = null;
                try
                {
                    if (controleRepeticaoRetorno > 0)
                        System.Threading.Thread.Sleep(500);
                    controleRepeticaoRetorno++;

                    ICriteria c = Sistema.Sessao.CreateCriteria<PermissaoAcesso>();

                    if (recuperarApenasAtivas)
                        c.Add(Restrictions.Eq("Ativo", true));

                    // ToList copies the query result into a new list.
                    permissoes = c.List<PermissaoAcesso>().ToList();
                }
                catch(Exception e)
                {
                    exception = e;
                }

            } while(exception != null && controleRepeticaoRetorno < 5);

            // After five failed attempts the last caught exception is passed on to the caller.
            if (exception != null)
                throw exception;

            return permissoes;
        }

        /// <summary>
        /// Obtém os grupos de usuários registrados no sistema.
        /// </summary>
        public static IList<Grupo> ObterGrupos()
        {
            // Returns every group, with no filter on state.
            IList<Grupo> grupos = Sistema.Sessao.CreateCriteria<Grupo>().List<Grupo>();
            return grupos;
        }

        /// <summary>
        /// Obtém a listas de permissões do sistema que estão atualmente inativas, ou seja, fazem parte de funcionalidades incompletas.
        /// A idéia é não deixar que usuários finais deem privilégio para outros usuários, para acesso nestas funcionalidades, evitando
        /// risco de problemas no sistema.
        /// </summary>
        public static IList<PermissaoAcesso> ObterPermissoesFuncoesInativas()
        {
            // Returns only entries stored with Ativo false; the catalogue in AtualizarPermissoes
            // decides which codes those are.
            IList<PermissaoAcesso> permissoes = Sistema.Sessao.CreateCriteria<PermissaoAcesso>()
                                                      .Add(Restrictions.Eq("Ativo", false))
                                                      .List<PermissaoAcesso>();

            return permissoes;
        }

        /// <summary>
        /// Atualiza as permissões registradas no banco de dados.
        /// </summary>
        public static void AtualizarPermissoes()
        {
            // Inactive entries are included so that a code already stored is updated rather than
            // saved a second time, whatever its current state.
            IList<PermissaoAcesso> permissoesBD = ObterPermissoes(false);
            // Set by any atualizarPermissao call that saves or updates, so the flush below runs
            // only when something changed.
            Boolean atualizou = false;

            // Each call carries one code with its description and active flag, and the dotted
            // codes group entries by level (1.1.1 sits under 1.1, which sits under 1). Adding an
            // entry here creates it on the next run; nothing here deletes rows, so removing an
            // entry leaves its stored row as it is.
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "1", Descricao = "Início", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "1.1", Descricao = "Lançamentos", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "1.1.1", Descricao = "Iniciar o PDV", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "1.1.2", Descricao = "Iniciar o PDA", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "1.2", Descricao = "Diversos", Ativo = true }, ref atualizou);
            // Entries with Ativo false stay in the database but are left out of ObterPermissoes()
            // and returned by ObterPermissoesFuncoesInativas.
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "1.2.1", Descricao = "Abastecimentos Pendentes", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "1.2.2", Descricao = "Preço nas Bombas", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "1.2.3", Descricao = "Forçar Replicação", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "1.2.5", Descricao = "Enviar preços App 99", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "1.2.6", Descricao = "Trilha de auditoria APIs", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "2", Descricao = "Cadastros", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "2.1", Descricao = "Segurança", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "2.1.1", Descricao = "Usuários", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "2.1.2", Descricao = "Grupos", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "2.1.3", Descricao = "Condições de Pagamento com Cheque", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "2.1.4", Descricao = "Fichas (Comandas Eletrônicas)", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "2.1.5", Descricao = "Grupo de Fichas (Comandas Eletrônicas)", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "2.1.6", Descricao = "Preço de Combustível", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "3", Descricao = "Relatórios", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "3.1", Descricao = "Geral", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "3.1.1", Descricao = "Fechamento de Caixa", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "3.1.2", Descricao = "Venda de Produtos", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "3.1.3", Descricao = "Saldo de Turno", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "3.1.4", Descricao = "Tráfego de Veículos", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "3.1.5", Descricao = "Abastecimentos da Automação", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "3.1.6", Descricao = "Trilha de Auditoria", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4", Descricao = "Opções", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.1", Descricao = "Configuração", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.1.1", Descricao = "Perfis", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.1.2", Descricao = "Ordem Prateleira", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.1.3", Descricao = "Mini Impressora", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.1.4", Descricao = "Promoções", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.1.5", Descricao = "Fila Produção", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.1.6", Descricao = "Exportar parametrização", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.1.7", Descricao = "Importar parametrização", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.2", Descricao = "Diversos", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.2.1", Descricao = "Fazer Backup", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.2.2", Descricao = "Limpar Arquivos", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.2.3", Descricao = "Acesso Remoto", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.2.4", Descricao = "Registro Manual dos Doc Fiscais Emitidos", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.2.5", Descricao = "Emissão das NFs de Agregação de Insumos", Ativo = false }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.3", Descricao = "Integrações", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.3.1", Descricao = "Export. de Produtos p/ Inforlub/BeltaroCar360", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.3.2", Descricao = "Export. de Clientes p/ Inforlub/BeltaroCar360", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.3.3", Descricao = "Exportação de Fichas p/ Catracas", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.3.4", Descricao = "Reenvio de pontuação p/ Time Card", Ativo = true }, ref atualizou);
            atualizarPermissao(permissoesBD, new PermissaoAcesso { Codigo = "4.3.5", Descricao = "Reenvio de pontuação p/ Dotz", Ativo = true }, ref atualizou);
            
            // Save and Update only queue the changes in the session; Flush is what writes them to
            // the database.
            if (atualizou)
                Sistema.Sessao.Flush();
        }
        #endregion

        #region "Métodos privados"
        /// <summary>
        /// Looks up the stored entry by code. A found entry is changed in place only when Equals
        /// reports a difference, and an unknown code is saved as a new row.
        /// </summary>
        private static void atualizarPermissao(IList<PermissaoAcesso> listaPermissoesBD, PermissaoAcesso permissao, ref Boolean atualizou)
        {
            // If the stored list holds the same code twice, only the first match is compared and
            // updated.
            PermissaoAcesso p = listaPermissoesBD.Where(p2 => p2.Codigo == permissao.Codigo).FirstOrDefault();

            if (p != null)
            {
				// Returns early when the stored entry equals the expected one, so unchanged
				// entries never set atualizou; what counts as equal is decided by
				// PermissaoAcesso.Equals.
				if (permissao.Equals(p)) 
					return;

                // Only the description and state are copied onto the stored entity, which keeps
                // its identity, and the change is then passed to Update.
                p.Descricao = permissao.Descricao;
                p.Ativo = permissao.Ativo;
                Sistema.Sessao.Update(p);
                atualizou = true;
            }
            else
            {
                // The new object becomes persistent in the session but is not added to
                // listaPermissoesBD.
                Sistema.Sessao.Save(permissao);
                atualizou = true;
            }
        }
        #endregion
    }
}
