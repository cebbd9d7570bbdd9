/*
 * Reads people from the database through the shared NHibernate session in Sistema.Sessao and
 * formats addresses as single lines of text. Single lookups filter by id, code or digits-only tax
 * number, and hand results to DAO helpers that unproxy the loaded object tree. When a tax number
 * matches several people, the user picks one in a selection grid. The list searches share one
 * projected criteria from obterCriteriaPesquisa and add their own filters and ordering. Recuperar
 * tries a barcode first and then a numeric code, and ObterClassePessoa maps a loaded entity's
 * runtime type to a ClassesPessoa value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Melnorel.RenlaZa.Data;
using System.Collections;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.SqlCommand;
using NHibernate.Transform;


namespace Melnorel.RenlaZa.Business
{
	public class Pessoa
	{
		/// <summary>
		/// Returns the person with this primary key only if Restricao is false; IdEq can match at
		/// most one row, so UniqueResult yields that row or null.
		/// </summary>
		public static Data.Pessoa RecuperarPorId(int id)
		{
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Pessoa>()
			.Add(NHibernate.Criterion.Restrictions.IdEq(id))
			.Add(NHibernate.Criterion.Restrictions.Eq("Restricao", false));

			return DAO.UnproxyTree<Data.Pessoa>(criteria.UniqueResult<Data.Pessoa>());
		}

		/// <summary>
		/// Matches any class by Codigo, skipping rows with Restricao set, and SetMaxResults(1)
		/// keeps only the first row when several share a code; the DAO helper receives the value 5
		/// as it stands.
		/// </summary>
		public static Melnorel.RenlaZa.Data.Pessoa RecuperarPorCodigo(int codigo)
		{
			var criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pessoa>();
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("Codigo", codigo));
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("Restricao", false));

			criteria.SetMaxResults(1);
			return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Melnorel.RenlaZa.Data.Pessoa>(Sistema.Sessao, criteria, 5);
		}

		/// <summary>
		/// Same lookup as RecuperarPorCodigo, but only rows whose Classe is "1" are accepted.
		/// </summary>
		public static Data.Pessoa RecuperarClientePorCodigo(int codigo)
		{
			var criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pessoa>();
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("Codigo", codigo));
			criteria.Add(NHibernate.Criterion.Restrictions.In("Classe", new object[] { "1" }));
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("Restricao", false));

			criteria.SetMaxResults(1);
			return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Melnorel.RenlaZa.Data.Pessoa>(Sistema.Sessao, criteria, 5);
		}

		/// <summary>
		/// Accepts Classe "1" or "4" and unproxies the first row itself, returning null when the
		/// list is null or empty.
		/// </summary>
		public static Data.Pessoa RecuperarClienteOuConveniadoPorCodigo(int codigo)
		{
			var criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pessoa>();
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("Codigo", codigo));
			criteria.Add(NHibernate.Criterion.Restrictions.In("Classe", new object[] { "1", "4" }));
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("Restricao", false));
			criteria.SetMaxResults(1);

			var listaPessoas = criteria.List<Melnorel.RenlaZa.Data.Pessoa>();
			if (listaPessoas == null || listaPessoas.Count == 0)
				return null;

			return DAO.UnproxyTree<Data.Pessoa>(listaPessoas[0]);
		}

		/// <summary>
		/// Returns null with clienteCancelou false when nothing matches, and null with
		/// clienteCancelou true only when the user cancels the grid, so callers can tell the two
		/// apart.
		/// </summary>
		public static Data.Pessoa RecuperarPorCPF_CNPJ(string cpf_cnpj, out bool clienteCancelou, IList<ClassesPessoa> classeDesejada, bool consultarApenasClientesComPrazo)
		{
			clienteCancelou = false;

			var criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pessoa>();
			// The stored number is compared as digits only, so "123.456.789-09" is searched as
			// "12345678909".
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("NumeroCPFCNPJ", Util.ObterApenasNumeros(cpf_cnpj)));
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("Restricao", false));

			// The inner join drops anyone without a Prazo, and it is also what makes the
			// Prazo.Descricao grid column below readable.
			if (consultarApenasClientesComPrazo)
				criteria.CreateCriteria("Prazo", "Prazo", JoinType.InnerJoin);

			var listaPessoas = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Melnorel.RenlaZa.Data.Pessoa>(Sistema.Sessao, criteria, 4);
			if (listaPessoas == null || listaPessoas.Count == 0)
				return null;

			IList<Data.Pessoa> listaClientes = new List<Data.Pessoa>();
			// A null or empty classeDesejada keeps every match; otherwise each person's runtime
			// type is compared with the filter list.
			if (Util.IsNullOrEmpty(classeDesejada))
				listaClientes = listaPessoas;
			else
			{
				foreach (var pessoa in listaPessoas)
				{
					var classePessoa = ObterClassePessoa(pessoa);

					// A person is added once per matching filter entry, so a class repeated in
					// classeDesejada adds the same person twice and pushes Count above one.
					foreach (var classeFiltro in classeDesejada)
					{
						if (classePessoa == classeFiltro)
							listaClientes.Add(pessoa);
					}
				}
			}

			if (Util.IsNullOrEmpty(listaClientes))
				return null;

			// Exactly one match is returned directly; the grid opens only for two or more.
			if (listaClientes.Count == 1)
				return DAO.UnproxyTree<Data.Pessoa>(listaClientes[0]);

			var listaColunasGrid = new List<ColunaGridSelecao>();
			listaColunasGrid.Add(new ColunaGridSelecao() { Descricao = "Código", Propriedade = "Codigo", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Numerico });
			listaColunasGrid.Add(new ColunaGridSelecao() { Descricao = "Nome", Propriedade = "Nome", LarguraMinima = 170 });
			if (consultarApenasClientesComPrazo)
				listaColunasGrid.Add(new ColunaGridSelecao() { Descricao = "Prazo", Propriedade = "Prazo.Descricao", LarguraMinima = 100 });

			var retorno = Data.CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(Util.ApplicationName, listaColunasGrid, listaClientes.ToList(), "Selecione o cliente");
			if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
			{
				clienteCancelou = true;
				return null;
			}

			// The grid returns the chosen object in Conteudo, which is cast back to Data.Pessoa
			// and unproxied.
			return DAO.UnproxyTree<Data.Pessoa>(retorno.Conteudo as Data.Pessoa);
		}

		/// <summary>
		/// Builds Pessoa objects from projected columns rather than loading whole entities, ordered
		/// by Nome, and returns null instead of an empty list.
		/// </summary>
		public static List<Data.Pessoa> RecuperarTodosClientesEConveniados(List<int> idsParametrosDesejados)
		{
			var criteria = obterCriteriaPesquisa(false, idsParametrosDesejados).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Pessoa)));
			criteria.AddOrder(new Order("Nome", true));
			criteria.Add(NHibernate.Criterion.Restrictions.In("Classe", new object[] { "1", "4" }));
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("Restricao", false));
			var listaPessoa = criteria.List<Data.Pessoa>();
			if (listaPessoa == null || listaPessoa.Count == 0)
				return null;

			return listaPessoa.ToList();
		}

		/// <summary>
		/// Needs recuperarPJ true so the Juridica alias exists before filtering and ordering on
		/// Juridica.NomeFantasia; only TipoPessoa "J" rows with Classe "1" or "4" are kept.
		/// </summary>
		public static List<Data.Pessoa> RecuperarTodosClientesEConveniadosPJ(bool ignorarClientesSemNomeFantasia, List<int> idsParametrosDesejados)
		{
			var criteria = obterCriteriaPesquisa(true, idsParametrosDesejados).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Pessoa)));
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("TipoPessoa", "J"));
			criteria.Add(NHibernate.Criterion.Restrictions.In("Classe", new object[] { "1", "4" }));
			criteria.AddOrder(new Order("Juridica.NomeFantasia", true));
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("Restricao", false));

			// Excludes null and empty fantasy names; a name made only of spaces still passes.
			if (ignorarClientesSemNomeFantasia)
			{
				criteria.Add(NHibernate.Criterion.Restrictions.IsNotNull("Juridica.NomeFantasia"));
				criteria.Add(NHibernate.Criterion.Restrictions.Not(NHibernate.Criterion.Restrictions.Eq("Juridica.NomeFantasia", string.Empty)));
			}

			var listaPessoa = criteria.List<Data.Pessoa>();
			if (listaPessoa == null || listaPessoa.Count == 0)
				return null;

			return listaPessoa.ToList();
		}

		/// <summary>
		/// Prefix match that ignores case, so "ana" finds "Ana Maria" and "ANABELA"; results are
		/// ordered by Nome and an empty result gives null.
		/// </summary>
		public static List<Data.Pessoa> RecuperarClientesEConveniadosPorNome(string inicioNome, List<int> idsParametrosDesejados)
		{
			var criteria = obterCriteriaPesquisa(false, idsParametrosDesejados).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Pessoa)));
			criteria.Add(NHibernate.Criterion.Restrictions.InsensitiveLike("Nome", inicioNome, MatchMode.Start));
			criteria.Add(NHibernate.Criterion.Restrictions.In("Classe", new object[] { "1", "4" }));
			criteria.AddOrder(new Order("Nome", true));
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("Restricao", false));

			var listaPessoa = criteria.List<Data.Pessoa>();
			if (listaPessoa == null || listaPessoa.Count == 0)
				return null;

			return listaPessoa.ToList();
		}

		private static ICriteria obterCriteriaPesquisa(bool recuperarPJ)
		{
			return obterCriteriaPesquisa(recuperarPJ, null);
		}

		/// <summary>
		/// Starts from the person root and adds each related path as a left outer join, so people
		/// with no address, city, parameter or term still appear with those columns null.
		/// </summary>
		private static ICriteria obterCriteriaPesquisa(bool recuperarPJ, List<int> idsParametrosDesejados)
		{
			List<IProjection> projections = new List<IProjection>();
			projections.Add(Data.Extensions.SetAlias("this.Id"));
			projections.Add(Data.Extensions.SetAlias("this.Codigo"));
			projections.Add(Data.Extensions.SetAlias("this.Nome"));
			projections.Add(Data.Extensions.SetAlias("this.Ativo"));
			projections.Add(Data.Extensions.SetAlias("this.Classe"));

			var criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pessoa>();

			// Enderecos and Parametros are collections, so one person can come back as several
			// rows, one per combination of address and parameter.
			criteria.CreateAlias("this.Enderecos", "Enderecos", JoinType.LeftOuterJoin);
			projections.Add(Data.Extensions.SetAlias("Enderecos.TipoEndereco"));

			criteria.CreateAlias("this.Enderecos.Cidade", "Cidade", JoinType.LeftOuterJoin);
			// City columns are aliased under the Enderecos.Cidade path, not under the Cidade join
			// alias, so they map to the nested address property.
			projections.Add(Data.Extensions.SetAlias("Cidade.Nome", "Enderecos.Cidade.Nome"));
			projections.Add(Data.Extensions.SetAlias("Cidade.UF", "Enderecos.Cidade.UF"));

			if (!Util.IsNullOrEmpty(idsParametrosDesejados))
				criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin, NHibernate.Criterion.Restrictions.In("Parametros.ParametroAtributoLogico.Id", idsParametrosDesejados));
			else
				criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin);
			projections.Add(Data.Extensions.SetAlias("Parametros.Valor"));
			projections.Add(Data.Extensions.SetAlias("Parametros.ParametroAtributoLogico.Id"));

			criteria.CreateAlias("this.Prazo", "Prazo", JoinType.LeftOuterJoin);
			projections.Add(Data.Extensions.SetAlias("Prazo.Descricao"));

			// Juridica is joined and projected only for the PJ search, which is the only caller
			// that filters on it.
			if (recuperarPJ)
			{
				criteria.CreateAlias("this.Juridica", "Juridica", JoinType.LeftOuterJoin);
				projections.Add(Data.Extensions.SetAlias("Juridica.NomeFantasia"));
			}

			// Setting the projection replaces entity loading, so callers must attach a result
			// transformer to get Pessoa objects back.
			criteria.SetProjection
			(
				projections.ToArray()
				);

			return criteria;
		}

		/// <summary>
		/// Returns null when Logradouro is null or empty; otherwise joins the parts without
		/// trimming them, for example "Rua A", "10", "Centro", "Campinas", "SP" gives "Rua A, 10 -
		/// Centro - Campinas/SP".
		/// </summary>
		public static string DefinirDescricaoEnderecoClienteAvulso(Data.ClienteAvulso clienteAvulso, bool incluirCidadeUF)
		{
			if (Util.IsNullOrEmpty(clienteAvulso.Logradouro))
				return null;

			var endereco = string.Empty;

			endereco = clienteAvulso.Logradouro;
			if (!Util.IsNullOrTrimEmpty(clienteAvulso.Numero))
			{
				// A separator is added only when text already exists, so blank parts never leave
				// dangling commas or dashes.
				if (!Util.IsNullOrTrimEmpty(endereco))
					endereco += ", ";

				endereco += clienteAvulso.Numero;
			}

			if (!Util.IsNullOrTrimEmpty(clienteAvulso.Complemento))
			{
				if (!Util.IsNullOrTrimEmpty(endereco))
					endereco += " - ";

				endereco += clienteAvulso.Complemento;
			}

			if (!Util.IsNullOrTrimEmpty(clienteAvulso.Bairro))
			{
				if (!Util.IsNullOrTrimEmpty(endereco))
					endereco += " - ";

				endereco += clienteAvulso.Bairro;
			}

			if (incluirCidadeUF)
			{
				if (clienteAvulso.Cidade != null && !Util.IsNullOrTrimEmpty(clienteAvulso.Cidade.Nome))
				{
					if (!Util.IsNullOrTrimEmpty(endereco))
						endereco += " - ";

					endereco += clienteAvulso.Cidade.Nome;
				}

				// UF "EX" is left out, and the slash is added only if something precedes it.
				if (clienteAvulso.Cidade != null && !Util.IsNullOrTrimEmpty(clienteAvulso.Cidade.UF) && clienteAvulso.Cidade.UF != "EX")
				{
					if (!Util.IsNullOrTrimEmpty(endereco))
						endereco += "/";

					endereco += clienteAvulso.Cidade.UF;
				}
			}

			return endereco;
		}

		/// <summary>
		/// A null endereco gives an empty string, not null; each part is trimmed, and a missing
		/// Logradouro simply starts the text at the next part, for example Numero "10" and Bairro
		/// "Centro" give "10 - Centro".
		/// </summary>
		public static string DefinirDescricaoEndereco(Data.Endereco endereco, bool incluirCidadeUF)
		{
			var descricao = string.Empty;

			if (endereco != null)
			{
				if (!Util.IsNullOrTrimEmpty(endereco.Logradouro))
					descricao = endereco.Logradouro.Trim();

				if (!Util.IsNullOrTrimEmpty(endereco.Numero))
				{
					if (!Util.IsNullOrTrimEmpty(descricao))
						descricao += ", ";

					descricao += endereco.Numero.Trim();
				}

				if (!Util.IsNullOrTrimEmpty(endereco.Complemento))
				{
					if (!Util.IsNullOrTrimEmpty(descricao))
						descricao += " - ";

					descricao += endereco.Complemento.Trim();
				}

				if (!Util.IsNullOrTrimEmpty(endereco.Bairro))
				{
					if (!Util.IsNullOrTrimEmpty(descricao))
						descricao += " - ";

					descricao += endereco.Bairro.Trim();
				}

				if (incluirCidadeUF)
				{
					if (endereco.Cidade != null && !Util.IsNullOrTrimEmpty(endereco.Cidade.Nome))
					{
						if (!Util.IsNullOrTrimEmpty(descricao))
							descricao += " - ";

						descricao += endereco.Cidade.Nome.Trim();
					}

					if (endereco.Cidade != null && !Util.IsNullOrTrimEmpty(endereco.Cidade.UF) && endereco.Cidade.UF != "EX")
					{
						if (!Util.IsNullOrTrimEmpty(descricao))
							descricao += "/";

						descricao += endereco.Cidade.UF.Trim();
					}
				}
			}

			return descricao;
		}

		/// <summary>
		/// valor must not be null because its Length is read. Values longer than six characters are
		/// tried as a barcode first, and any non-Pessoa result is ignored.
		/// </summary>
		public static Data.Pessoa Recuperar(string valor, ClassesPessoa classePessoa)
		{
			Data.Pessoa pessoa = null;

			if (pessoa == null && valor.Length > 6)
			{
				var objeto = CodigoBarras.RecuperarObjetoPorCodigoBarras(valor);
				if (objeto != null && objeto is Data.Pessoa)
					pessoa = objeto as Data.Pessoa;
			}

			int codigo;
			codigo = Util.ToInt32(valor);

			// Only when the barcode gave nothing is the value read as a code from 1 to 999998, for
			// example "123" goes straight here; only Funcionario and Cliente resolve a code, and
			// any other class returns null.
			if (pessoa == null && codigo > 0 && codigo < 999999)
			{
				switch (classePessoa)
				{
					case ClassesPessoa.Funcionario:
						pessoa = Funcionario.RecuperarPorCodigo(codigo);
						break;

					case ClassesPessoa.Cliente:
						pessoa = Cliente.RecuperarPorCodigo(codigo);
						break;
				}
			}

			return pessoa;
		}

		/// <summary>
		/// The first type check that matches wins, so the order matters if one entity type derives
		/// from another; unmatched types give Nenhum.
		/// </summary>
		public static ClassesPessoa ObterClassePessoa(Data.Pessoa pessoa)
		{
			if (pessoa is Data.Cliente)
				return ClassesPessoa.Cliente;
			else if (pessoa is Data.Fornecedor)
				return ClassesPessoa.Fornecedor;
			else if (pessoa is Data.Funcionario)
				return ClassesPessoa.Funcionario;
			else if (pessoa is Data.Conveniado)
				return ClassesPessoa.Conveniado;
			else if (pessoa is Data.Transportador)
				return ClassesPessoa.Transportador;
			else if (pessoa is Data.Fabricante)
				return ClassesPessoa.Fabricante;

			return ClassesPessoa.Nenhum;
		}

		/// <summary>
		/// Values with no case, such as Fabricante, leave the empty string; ToLower follows the
		/// current culture.
		/// </summary>
		public static string ObterNomeClassePessoa(ClassesPessoa classePessoaDesejada, bool minusculas)
		{
			var nome = String.Empty;

			switch (classePessoaDesejada)
			{
				case ClassesPessoa.Nenhum:
					nome = "Nenhum";
					break;

				case ClassesPessoa.Cliente:
					nome = "Cliente";
					break;

				case ClassesPessoa.Fornecedor:
					nome = "Fornecedor";
					break;

				case ClassesPessoa.Funcionario:
					nome = "Funcionário";
					break;

				case ClassesPessoa.Conveniado:
					nome = "Conveniado";
					break;

				case ClassesPessoa.Transportador:
					nome = "Transportador";
					break;
			}

			if (minusculas)
				nome = nome.ToLower();

			return nome;
		}



		/// <summary>
		/// A null or empty id list returns a new empty list without querying; unlike the person
		/// lookups, no Restricao filter is applied.
		/// </summary>
		internal static List<Data.Fornecedor> RecuperarFornecedores(List<int> ids)
		{
			if (Util.IsNullOrEmpty(ids))
				return new List<Data.Fornecedor>();

			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Fornecedor>()
			.Add(NHibernate.Criterion.Restrictions.In("Id", ids));

			return criteria.List<Data.Fornecedor>().ToList();

		}
	}
}
