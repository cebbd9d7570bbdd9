/*
 * Loads the logged-in user's access permissions into a static set and answers permission checks
 * from that set. It also keeps the PermissaoAcesso table in line with a fixed catalogue of codes.
 * Inicializar must run before TemPermissao, because TemPermissao only looks in hashPermissoes,
 * which starts empty. Inicializar gathers the user's direct permissions plus those of each group,
 * drops any whose code is among the user's restrictions, and stores the remaining codes.
 * AtualizarPermissoes compares each hard-coded entry with the rows from ObterPermissoes(false),
 * saves new codes, updates changed ones and flushes once. All queries go through the shared
 * Sistema.Sessao.
 */
using System.Collections;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Linq;
using System.Threading;

namespace Melnorel.RenlaZa.Business {
	/// <summary>
	/// Negócios relacionados à segurança
	/// </summary>
	public static class Seguranca {
		/// <summary>
		/// Hashtable com todas as permissões do usuário logado no sistema
		/// </summary>
		private static Hashtable hashPermissoes;

		/// <summary>
		/// Construtor.
		/// </summary>
		static Seguranca() {
			// Only the keys matter here: permission codes are stored with null values and checked
			// with ContainsKey. The set is shared by every caller of this static class.
			hashPermissoes = new Hashtable();
		}

		/// <summary>
		/// Inicializar o serviço de segurança, recuperando todas as permissões que o usuário informado tem acesso baseado no relacionamento N x N com outras entidades
		/// </summary>
		/// <param name="idUsuario">ID do usuário que terá as permissões recuperadas</param>
		public static void Inicializar(int idUsuario) {
			try {
				// Clearing first means a call for another user replaces the previous user's
				// permissions instead of merging with them. If the query below throws, the set is
				// left empty.
				hashPermissoes.Clear();

				var sessao = Sistema.Sessao;
				var permissoes = new List<PermissaoAcesso>();
				// A single query loads the user with join fetches for Permissoes, Restricoes,
				// Grupos and the groups' Permissoes, so the collections read below are already
				// populated. UniqueResult returns null for an unknown id, and the dereference on
				// the next line then raises an exception that the catch block rethrows.
				var u = sessao.CreateCriteria<Usuario>().SetFetchMode("Permissoes", FetchMode.Join).SetFetchMode("Restricoes", FetchMode.Join).SetFetchMode("Grupos", FetchMode.Join).SetFetchMode("Grupos.Permissoes", FetchMode.Join).Add(Restrictions.IdEq(idUsuario)).UniqueResult<Usuario>();

				permissoes.AddRange(u.Permissoes);

				if (u.Grupos != null) {
					foreach (Grupo g in u.Grupos) {
						permissoes.AddRange(g.Permissoes);
					}
				}

				// The list can hold the same code more than once, from direct and group grants,
				// and ContainsKey keeps each code only once. For example, a direct grant of 2.1, a
				// group granting 2.1 and 2.1.1, and a restriction on 2.1.1 leave only 2.1 in the
				// set.
				for (int i = permissoes.Count - 1; i >= 0; i--) {
					//Remover as permissões que não serão utilizadas para o usuário logado por meio das restrições informadas
					if (u.Restricoes == null || u.Restricoes.Where(p => p.Codigo == permissoes[i].Codigo).Count() == 0) {
						if (!hashPermissoes.ContainsKey(permissoes[i].Codigo)) {
							hashPermissoes.Add(permissoes[i].Codigo, null);
						}
					}
				}
			} catch (Exception e) {
				// The error details are written to the console and the same exception is rethrown
				// to the caller.
				System.Console.WriteLine(Util.GetExceptionDetails(e));
				throw;
			}
		}

		/// <summary>
		/// Informa se existe uma permissão de acesso para o código informado
		/// </summary>
		/// <param name="codigo">Código da permissão que será verificada</param>
		public static bool TemPermissao(string codigo) {
			// The code must match exactly, with case-sensitive string equality. Holding a parent
			// code such as 2 does not grant a child code such as 2.1.
			return hashPermissoes.ContainsKey(codigo);
		}

		/// <summary>
		/// Método responsável por ObterPermissoes
		/// </summary>
		public static IList<PermissaoAcesso> ObterPermissoes() {
			// Defaults to returning active permissions only.
			return ObterPermissoes(true);
		}

		/// <summary>
		/// Método responsável por ObterPermissoes
		/// </summary>
		/// <param name="recuperarApenasAtivas">Recupera apenas as permissões com a flag "ativo" marcada como verdadeiro</param>
		public static IList<PermissaoAcesso> ObterPermissoes(bool recuperarApenasAtivas) {
			// The query runs up to 5 times, with a 500 ms pause before each retry. That gives 4
			// pauses, about 2 seconds of waiting, when every attempt fails.
			IList<PermissaoAcesso> listaRetorno = null;
			var numeroTentativas = 0;
			Exception erroObtido;
			// The loop stops at the first successful attempt or after the fifth attempt, whichever
			// comes first. Exceptions from earlier attempts are discarded.
			do {
				erroObtido = null;
				try {
					if (numeroTentativas > 0) {
						Thread.Sleep(500);
					}
					numeroTentativas++;

					ICriteria criteriaPermissoes = Sistema.Sessao.CreateCriteria<PermissaoAcesso>();
					// With false, rows are returned whether Ativo is true or false.
					if (recuperarApenasAtivas) {
						criteriaPermissoes.Add(Restrictions.Eq("Ativo", true));
					}

					listaRetorno = criteriaPermissoes.List<PermissaoAcesso>().ToList();
				} catch (Exception e) {
					erroObtido = e;
				}
			} while (erroObtido != null && numeroTentativas < 5);

			// Caso tenha estourado o numero de tentativas lança o erro que ocorreu
			if (erroObtido != null) {
				// Only the last attempt's exception reaches the caller. throw with a variable
				// resets its stack trace to this line.
				throw erroObtido;
			}
			return listaRetorno;
		}

		/// <summary>
		/// Método responsável por ObterGrupos
		/// </summary>
		public static IList<Grupo> ObterGrupos() {
			// Returns every group, with no filter or ordering.
			return Sistema.Sessao.CreateCriteria<Grupo>().List<Grupo>();
		}

		/// <summary>
		/// Método responsável por ObterPermissoesFuncoesInativas
		/// </summary>
		public static IList<PermissaoAcesso> ObterPermissoesFuncoesInativas() {
			// The counterpart of ObterPermissoes(true): it returns only rows whose Ativo is false.
			return Sistema.Sessao.CreateCriteria<PermissaoAcesso>().Add(Restrictions.Eq("Ativo", false)).List<PermissaoAcesso>();
		}

		/// <summary>
		/// Atualiza todas as permissões
		/// </summary>
		public static void AtualizarPermissoes() {
			// All rows are read, active or not, so inactive rows are matched by code too and are
			// never inserted a second time.
			IList<PermissaoAcesso> permissoesDB = ObterPermissoes(false);
			// Starts false and is set to true by any save or update, which decides whether the
			// flush at the end runs.
			bool atualizou = false;

			// Each call either inserts this code, updates its description and flag, or leaves it
			// alone. Codes that exist in the database but are not listed here are left untouched.
			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "1",
				Descricao = "Início",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "1.1",
				Descricao = "Lançamentos",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "1.1.1",
				Descricao = "Iniciar o PDV",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "1.1.2",
				Descricao = "Iniciar o PDA",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "1.2",
				Descricao = "Diversos",
				Ativo = true
			}, ref atualizou);

			// An entry with Ativo false is still stored in the table. ObterPermissoes() leaves it
			// out, and ObterPermissoesFuncoesInativas returns it.
			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "1.2.1",
				Descricao = "Abastecimentos Pendentes",
				Ativo = false
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "1.2.2",
				Descricao = "Preço nas Bombas",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "1.2.3",
				Descricao = "Forçar Replicação",
				Ativo = false
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "2",
				Descricao = "Cadastros",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "2.1",
				Descricao = "Segurança",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "2.1.1",
				Descricao = "Usuários",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "2.1.2",
				Descricao = "Grupos",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "2.1.3",
				Descricao = "Condições de Pagamento com Cheque",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "2.1.4",
				Descricao = "Fichas (Comandas Eletrônicas)",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "2.1.5",
				Descricao = "Grupo de Fichas (Comandas Eletrônicas)",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "2.1.6",
				Descricao = "Preço de Combustível",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "3",
				Descricao = "Relatórios",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "3.1",
				Descricao = "Geral",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "3.1.1",
				Descricao = "Fechamento de Caixa",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "3.1.2",
				Descricao = "Venda de Produtos",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "3.1.3",
				Descricao = "Saldo de Turno",
				Ativo = false
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "3.1.4",
				Descricao = "Tráfego de Veículos",
				Ativo = false
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "3.1.5",
				Descricao = "Abastecimentos da Automação",
				Ativo = false
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "3.1.6",
				Descricao = "Trilha de Auditoria",
				Ativo = false
			}, ref atualizou);

			// To add a permission, append another call with an unused code. Each code must appear
			// only once in this list, because atualizarPermissao does not add new codes to
			// permissoesDB.
			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4",
				Descricao = "Opções",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.1",
				Descricao = "Configuração",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.1.1",
				Descricao = "Perfis",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.1.2",
				Descricao = "Ordem Prateleira",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.1.3",
				Descricao = "Mini Impressora",
				Ativo = false
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.1.4",
				Descricao = "Promoções",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.1.5",
				Descricao = "Fila Produção",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.1.6",
				Descricao = "Exportar parametrização",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.1.7",
				Descricao = "Importar parametrização",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.2",
				Descricao = "Diversos",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.2.1",
				Descricao = "Fazer Backup",
				Ativo = false
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.2.2",
				Descricao = "Limpar Arquivos",
				Ativo = false
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.2.3",
				Descricao = "Acesso Remoto",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.2.4",
				Descricao = "Registro Manual dos Doc Fiscais Emitidos",
				Ativo = false
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.2.5",
				Descricao = "Emissão das NFs de Agregação de Insumos",
				Ativo = false
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.3",
				Descricao = "Integrações",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.3.1",
				Descricao = "Export. de Produtos p/ Inforlub/CheckApp",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.3.2",
				Descricao = "Export. de Clientes p/ Inforlub/CheckApp",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.3.3",
				Descricao = "Exportação de Fichas p/ Catracas",
				Ativo = true
			}, ref atualizou);

			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.3.4",
				Descricao = "Reenvio de pontuação p/ Time Card",
				Ativo = true
			}, ref atualizou);

			// The last catalogue entry; the calls follow a dotted order from 1 to 4.3.5.
			atualizarPermissao(permissoesDB, new PermissaoAcesso {
				Codigo = "4.3.5",
				Descricao = "Reenvio de pontuação p/ Dotz",
				Ativo = true
			}, ref atualizou);

			// Flushes only when something was saved or updated, sending all pending inserts and
			// updates together. When nothing changed, the only database access is the initial
			// read.
			if (atualizou) {
				Sistema.Sessao.Flush();
			}
		}

		/// <summary>
		/// Atualiza uma permissão individual
		/// </summary>
		/// <param name="listaPermissoesBD">Lista com as permissões já cadastradas</param>
		/// <param name="permissao">Permissão que será atualizada</param>
		/// <param name="atualizou">Define se uma permissão foi atualizada na base de dados</param>
		private static void atualizarPermissao(IList<PermissaoAcesso> listaPermissoesBD, PermissaoAcesso permissao, ref bool atualizou) {
			// Rows are matched by Codigo alone. If the database holds several rows with the same
			// code, FirstOrDefault picks the first one.
			PermissaoAcesso permissaoBD = listaPermissoesBD.Where(p => p.Codigo == permissao.Codigo).FirstOrDefault();
			if (permissaoBD != null) {
				// If PermissaoAcesso.Equals reports the catalogue entry and the row as equal,
				// nothing is written and atualizou keeps its value.
				if (permissao.Equals(permissaoBD)) {
					return;
				}

				// Only Descricao and Ativo are copied, so the row keeps its own Id.
				permissaoBD.Descricao = permissao.Descricao;
				permissaoBD.Ativo = permissao.Ativo;

				//Faz update, pois, a entidade esta em estado detached
				Sistema.Sessao.Update(permissaoBD);
				// atualizou is only ever set to true in this method, never back to false, so a
				// single change makes AtualizarPermissoes flush.
				atualizou = true;
			} else {
				// A code not yet in the database is saved using the catalogue object itself.
				Sistema.Sessao.Save(permissao);
				atualizou = true;
			}
		}
	}
}
