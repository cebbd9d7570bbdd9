/*
 * Queries people through the NHibernate session in Sistema.Sessao and builds display text from
 * their addresses. The lookups by id, code and CPF/CNPJ filter on Restricao being false and return
 * entities passed through the DAO unproxy helpers. The CPF/CNPJ lookup filters the results by
 * runtime subtype via ObterClassePessoa and, when more than one person remains, asks the user to
 * pick one in a selection grid. The three list searches share obterCriteriaPesquisa, which
 * projects columns over left joins and maps each row back onto Pessoa with
 * FullAliasToBeanResultTransformer. Recuperar tries a typed value first as a barcode and then as a
 * numeric code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public class Pessoa
    {
        #region Métodos Públicos
        /// <summary>
        /// UniqueResult returns null when no row matches and throws when more than one does; the
        /// result, possibly null, is handed to DAO.UnproxyTree.
        /// </summary>
        public static Melnorel.RenlaZa.Data.Pessoa RecuperarPorId(Int32 id)
        {
            var retorno = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pessoa>()
                .Add(Restrictions.IdEq(id))
                .Add(Restrictions.Eq("Restricao", false))
                .UniqueResult<Melnorel.RenlaZa.Data.Pessoa>();

            return DAO.UnproxyTree<Melnorel.RenlaZa.Data.Pessoa>(retorno);
        }

        /// <summary>
        /// SetMaxResults(1) limits the query to a single row even if several people share the code,
        /// and the DAO helper then returns that one object unproxied.
        /// </summary>
        public static Melnorel.RenlaZa.Data.Pessoa RecuperarPorCodigo(Int32 codigo)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pessoa>();
            criteria.Add(Restrictions.Eq("Codigo", codigo));
            criteria.Add(Restrictions.Eq("Restricao", false));
            criteria.SetMaxResults(1);

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Melnorel.RenlaZa.Data.Pessoa>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Same code and Restricao filters as RecuperarPorCodigo plus a Classe restricted to "1" or
        /// "4"; an empty list yields null, otherwise only the first row is unproxied and returned.
        /// </summary>
        public static Melnorel.RenlaZa.Data.Pessoa RecuperarClienteOuConveniadoPorCodigo(Int32 codigo)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pessoa>();
            criteria.Add(Restrictions.Eq("Codigo", codigo));
            criteria.Add(Restrictions.In("Classe", new object[] { "1", "4" }));
            criteria.Add(Restrictions.Eq("Restricao", false));
            criteria.SetMaxResults(1);
            IList<Melnorel.RenlaZa.Data.Pessoa> pessoas = criteria.List<Melnorel.RenlaZa.Data.Pessoa>();
            if (pessoas == null || pessoas.Count == 0)
            {
                return null;
            }

            return DAO.UnproxyTree<Melnorel.RenlaZa.Data.Pessoa>(pessoas[0]);
        }

        public static Melnorel.RenlaZa.Data.Pessoa RecuperarPorCPF_CNPJ(String cpf_cnpj, out Boolean clienteCancelou, IList<ClassesPessoa> classeDesejada, Boolean consultarApenasClientesComPrazo)
        {
            // Set before any query so that every return path leaves the out flag defined; only the
            // grid's cancel branch sets it to true.
            clienteCancelou = false;

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pessoa>();
            // The document is passed through ObterApenasNumeros before comparison, so the stored
            // NumeroCPFCNPJ must be in that same normalized form to match.
            criteria.Add(Restrictions.Eq("NumeroCPFCNPJ", cpf_cnpj.ObterApenasNumeros()));
            criteria.Add(Restrictions.Eq("Restricao", false));

            if (consultarApenasClientesComPrazo == true)
            {
                // An inner join, unlike the left joins in obterCriteriaPesquisa, drops every
                // person who has no Prazo when this flag is set.
                criteria.CreateCriteria("Prazo", "Prazo", JoinType.InnerJoin);
            }

            IList<Melnorel.RenlaZa.Data.Pessoa> pessoas = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Melnorel.RenlaZa.Data.Pessoa>(Sistema.Sessao, criteria, 4);
            if (pessoas == null || pessoas.Count == 0)
            {
                return null;
            }
            IList<Melnorel.RenlaZa.Data.Pessoa> pessoasDesejadas = new List<Melnorel.RenlaZa.Data.Pessoa>();
            // A null or empty classeDesejada means no subtype filtering, and every person found is
            // a candidate.
            if (classeDesejada.IsNullOrEmpty())
            {
                pessoasDesejadas = pessoas;
            }
            else
            {
                // A person is added once per matching entry in classeDesejada, so a class listed
                // twice adds the same person twice and the count below reaches the grid path.
                foreach (var pessoa in pessoas)
                {
                    ClassesPessoa classe = ObterClassePessoa(pessoa);
                    foreach (var classePessoa in classeDesejada)
                    {
                        if (classe == classePessoa)
                        {
                            pessoasDesejadas.Add(pessoa);
                        }
                    }
                }
            }
            if (pessoasDesejadas.IsNullOrEmpty())
            {
                return null;
            }
            // Exactly one candidate is returned without prompting; two or more go to the selection
            // grid.
            if (pessoasDesejadas.Count == 1)
            {
                return DAO.UnproxyTree<Melnorel.RenlaZa.Data.Pessoa>(pessoasDesejadas[0]);
            }
            else
            {
                // Grid columns for the choice; the Prazo column reads the nested Prazo.Descricao
                // path and is shown only when the Prazo join above was applied.
                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                colunas.Add(new ColunaGridSelecao { Descricao = "Código", Propriedade = "Codigo", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Numerico });
                colunas.Add(new ColunaGridSelecao { Descricao = "Nome", Propriedade = "Nome", LarguraMinima = 170 });
                if (consultarApenasClientesComPrazo == true)
                {
                    colunas.Add(new ColunaGridSelecao { Descricao = "Prazo", Propriedade = "Prazo.Descricao", LarguraMinima = 100 });
                }

                RetornoComunicacaoUsuario retorno = Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(Util.ApplicationName, colunas, pessoasDesejadas.ToList(), "Selecione o cliente");
                // Cancel returns null with clienteCancelou true, which lets callers tell a
                // dismissed choice apart from "no one found", where the flag stays false.
                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                {
                    clienteCancelou = true;
                    return null;
                }

                // The selected content is cast with as, so anything that is not a Pessoa becomes
                // null before unproxying.
                return DAO.UnproxyTree<Melnorel.RenlaZa.Data.Pessoa>(retorno.Conteudo as Melnorel.RenlaZa.Data.Pessoa);
            }
        }

        /// <summary>
        /// Uses the projection without legal-entity columns, keeps Classe "1" or "4" with Restricao
        /// false, and orders by Nome ascending; returns null, not an empty list, when nothing
        /// matches.
        /// </summary>
        public static List<Melnorel.RenlaZa.Data.Pessoa> RecuperarTodosClientesEConveniados(List<int> idsParametrosDesejados)
        {
            ICriteria criteria = obterCriteriaPesquisa(false, idsParametrosDesejados).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Melnorel.RenlaZa.Data.Pessoa)));
            criteria.AddOrder(new Order("Nome", true));

            criteria.Add(Restrictions.In("Classe", new object[] { "1", "4" }));
            criteria.Add(Restrictions.Eq("Restricao", false));

            IList<Melnorel.RenlaZa.Data.Pessoa> pessoas = criteria.List<Melnorel.RenlaZa.Data.Pessoa>();
            if (pessoas == null || pessoas.Count == 0)
            {
                return null;
            }

            return pessoas.ToList();
        }

        public static List<Melnorel.RenlaZa.Data.Pessoa> RecuperarTodosClientesEConveniadosPJ(Boolean ignorarClientesSemNomeFantasia, List<int> idsParametrosDesejados)
        {
            // Passing true is required here because the ordering and the name filters use the
            // Juridica alias, which obterCriteriaPesquisa creates only when recuperarPJ is true.
            ICriteria criteria = obterCriteriaPesquisa(true, idsParametrosDesejados).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Melnorel.RenlaZa.Data.Pessoa)));

            criteria.Add(Restrictions.Eq("TipoPessoa", "J"));
            criteria.Add(Restrictions.In("Classe", new object[] { "1", "4" }));
            criteria.AddOrder(new Order("Juridica.NomeFantasia", true));
            criteria.Add(Restrictions.Eq("Restricao", false));

            // Both checks are needed: IsNotNull drops null fantasy names and the Not(Eq) drops
            // empty ones, so a person must have a non-empty NomeFantasia to appear.
            if (ignorarClientesSemNomeFantasia)
            {
                criteria.Add(Restrictions.IsNotNull("Juridica.NomeFantasia"));
                criteria.Add(Restrictions.Not(Restrictions.Eq("Juridica.NomeFantasia", string.Empty)));
            }

            IList<Melnorel.RenlaZa.Data.Pessoa> pessoas = criteria.List<Melnorel.RenlaZa.Data.Pessoa>();
            if (pessoas == null || pessoas.Count == 0)
            {
                return null;
            }

            return pessoas.ToList();
        }

        public static List<Melnorel.RenlaZa.Data.Pessoa> RecuperarClientesEConveniadosPorNome(String inicioNome, List<int> idsParametrosDesejados)
        {
            ICriteria criteria = obterCriteriaPesquisa(false, idsParametrosDesejados).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Melnorel.RenlaZa.Data.Pessoa)));
            // Case-insensitive prefix match: a search for "ana" matches "Ana Paula" and "ANAbela"
            // but not "Mariana".
            criteria.Add(Restrictions.InsensitiveLike("Nome", inicioNome, MatchMode.Start));
            criteria.Add(Restrictions.In("Classe", new object[] { "1", "4" }));
            criteria.AddOrder(new Order("Nome", true));
            criteria.Add(Restrictions.Eq("Restricao", false));

            IList<Melnorel.RenlaZa.Data.Pessoa> pessoas = criteria.List<Melnorel.RenlaZa.Data.Pessoa>();
            if (pessoas == null || pessoas.Count == 0)
            {
                return null;
            }

            return pessoas.ToList();
        }
        #endregion

        #region Protected/Private
        /// <summary>
        /// Overload with no parameter ids, so the Parametros join is left unfiltered.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa(Boolean recuperarPJ)
        {
            return obterCriteriaPesquisa(recuperarPJ, null);
        }

        /// <summary>
        /// Builds a projection query whose aliases are created before the projections that refer to
        /// them; callers add their restrictions and ordering on the same aliases after this
        /// returns. Because addresses and parameters are joined, one person can produce several
        /// result rows.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa(Boolean recuperarPJ, List<int> idsParametrosDesejados)
        {
            List<IProjection> projections = new List<IProjection>();
            projections.Add(Extensions.SetAlias("this.Id"));
            projections.Add(Extensions.SetAlias("this.Codigo"));
            projections.Add(Extensions.SetAlias("this.Nome"));
            projections.Add(Extensions.SetAlias("this.Ativo"));
            projections.Add(Extensions.SetAlias("this.Classe"));

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pessoa>();
            // Left outer joins keep people who have no address, city, parameter or Prazo, with
            // null values in those columns.
            criteria.CreateAlias("this.Enderecos", "Enderecos", JoinType.LeftOuterJoin);
            projections.Add(Extensions.SetAlias("Enderecos.TipoEndereco"));
            criteria.CreateAlias("this.Enderecos.Cidade", "Cidade", JoinType.LeftOuterJoin);
            // City columns get a second name spelling the nested Enderecos.Cidade path, while the
            // join itself goes through the shorter Cidade alias.
            projections.Add(Extensions.SetAlias("Cidade.Nome", "Enderecos.Cidade.Nome"));
            projections.Add(Extensions.SetAlias("Cidade.UF", "Enderecos.Cidade.UF"));

            // When idsParametrosDesejados has ids, only those parameters are joined.
            if (idsParametrosDesejados.IsNullOrEmpty())
            {
                criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin);
            }
            else
            {
                // In this CreateAlias overload the restriction goes into the join's ON clause, so
                // a person with none of the requested parameters is still returned, with null
                // parameter columns, rather than being filtered out.
                criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin, Restrictions.In("Parametros.ParametroAtributoLogico.Id", idsParametrosDesejados));
            }
            projections.Add(Extensions.SetAlias("Parametros.Valor"));
            projections.Add(Extensions.SetAlias("Parametros.ParametroAtributoLogico.Id"));

            criteria.CreateAlias("this.Prazo", "Prazo", JoinType.LeftOuterJoin);
            projections.Add(Extensions.SetAlias("Prazo.Descricao"));

            if (recuperarPJ == true)
            {
                criteria.CreateAlias("this.Juridica", "Juridica", JoinType.LeftOuterJoin);
                projections.Add(Extensions.SetAlias("Juridica.NomeFantasia"));
            }

            // Setting the projection replaces the default entity selection, so only the listed
            // columns are read from each row.
            criteria.SetProjection(projections.ToArray());

            return criteria;
        }

        /// <summary>
        /// Returns null when Logradouro is null or empty, whereas DefinirDescricaoEndereco returns
        /// an empty string for a missing address. Parts here are appended without trimming.
        /// Example: Logradouro "Rua A", Numero "10", Bairro "Centro", city "X" with UF "SP" gives
        /// "Rua A, 10 - Centro - X/SP".
        /// </summary>
        public static String DefinirDescricaoEnderecoClienteAvulso(ClienteAvulso clienteAvulso, Boolean incluirCidadeUF)
        {
            if (clienteAvulso.Logradouro.IsNullOrEmpty())
            {
                return null;
            }

            String descricao = String.Empty;
            descricao = clienteAvulso.Logradouro;

            // Each part is appended only when it is not blank, and its separator only when some
            // text is already present, so blank parts never leave doubled or dangling separators.
            if (clienteAvulso.Numero.IsNullOrTrimEmpty() == false)
            {
                if (descricao.IsNullOrTrimEmpty() == false)
                {
                    descricao += ", ";
                }
                descricao += clienteAvulso.Numero;
            }

            if (clienteAvulso.Complemento.IsNullOrTrimEmpty() == false)
            {
                if (descricao.IsNullOrTrimEmpty() == false)
                {
                    descricao += " - ";
                }
                descricao += clienteAvulso.Complemento;
            }

            if (clienteAvulso.Bairro.IsNullOrTrimEmpty() == false)
            {
                if (descricao.IsNullOrTrimEmpty() == false)
                {
                    descricao += " - ";
                }
                descricao += clienteAvulso.Bairro;
            }

            if (incluirCidadeUF)
            {
                if (clienteAvulso.Cidade != null
                            && clienteAvulso.Cidade.Nome.IsNullOrTrimEmpty() == false)
                {
                    if (descricao.IsNullOrTrimEmpty() == false)
                    {
                        descricao += " - ";
                    }
                    descricao += clienteAvulso.Cidade.Nome;
                }

                // A blank UF or the value "EX" is never appended; the city name can still appear
                // without a "/UF" suffix.
                if (clienteAvulso.Cidade != null
                    && clienteAvulso.Cidade.UF.IsNullOrTrimEmpty() == false
                    && clienteAvulso.Cidade.UF != "EX")
                {
                    if (descricao.IsNullOrTrimEmpty() == false)
                    {
                        descricao += "/";
                    }
                    descricao += clienteAvulso.Cidade.UF;
                }
            }

            return descricao;
        }

        /// <summary>
        /// A null endereco yields an empty string, and each part is trimmed before it is appended.
        /// With only Numero "12" and Bairro "Centro" filled, the result is "12 - Centro" with no
        /// leading comma.
        /// </summary>
        public static String DefinirDescricaoEndereco(Endereco endereco, Boolean incluirCidadeUF)
        {
            String descricao = String.Empty;

            if (endereco != null)
            {
                if (endereco.Logradouro.IsNullOrTrimEmpty() == false)
                {
                    descricao = endereco.Logradouro.Trim();
                }

                if (endereco.Numero.IsNullOrTrimEmpty() == false)
                {
                    if (descricao.IsNullOrTrimEmpty() == false)
                    {
                        descricao += ", ";
                    }
                    descricao += endereco.Numero.Trim();
                }

                if (endereco.Complemento.IsNullOrTrimEmpty() == false)
                {
                    if (descricao.IsNullOrTrimEmpty() == false)
                    {
                        descricao += " - ";
                    }
                    descricao += endereco.Complemento.Trim();
                }

                if (endereco.Bairro.IsNullOrTrimEmpty() == false)
                {
                    if (descricao.IsNullOrTrimEmpty() == false)
                    {
                        descricao += " - ";
                    }
                    descricao += endereco.Bairro.Trim();
                }

                if (incluirCidadeUF)
                {
                    if (endereco.Cidade != null
                            && endereco.Cidade.Nome.IsNullOrTrimEmpty() == false)
                    {
                        if (descricao.IsNullOrTrimEmpty() == false)
                        {
                            descricao += " - ";
                        }
                        descricao += endereco.Cidade.Nome.Trim();
                    }

                    if (endereco.Cidade != null
                        && endereco.Cidade.UF.IsNullOrTrimEmpty() == false
                        && endereco.Cidade.UF != "EX")
                    {
                        if (descricao.IsNullOrTrimEmpty() == false)
                        {
                            descricao += "/";
                        }
                        descricao += endereco.Cidade.UF.Trim();
                    }
                }
            }

            return descricao;
        }

        /// <summary>
        /// Values longer than 6 characters are tried first as a barcode, and a barcode object of
        /// any type other than Pessoa is ignored. The code fallback runs only when that fails and
        /// the parsed code lies between 1 and 999998. Only the Cliente and Funcionario classes are
        /// looked up; any other class returns null.
        /// </summary>
        public static Melnorel.RenlaZa.Data.Pessoa Recuperar(string valor, ClassesPessoa classePessoa)
        {
            Melnorel.RenlaZa.Data.Pessoa pessoa = null;

            if (pessoa == null && valor.Length > 6)
            {
                Object objeto = CodigoBarras.RecuperarObjetoPorCodigoBarras(valor);
                if (objeto != null
                    && objeto is Melnorel.RenlaZa.Data.Pessoa)
                {
                    pessoa = objeto as Melnorel.RenlaZa.Data.Pessoa;
                }
            }

            // Parsed even after a barcode hit, but the pessoa null check below skips the code
            // lookup in that case.
            Int32 codigo = valor.ToInt32();

            if (pessoa == null
                    && codigo > 0
                    && codigo < 999999)
            {
                switch (classePessoa)
                {
                    case ClassesPessoa.Cliente:
                        pessoa = Cliente.RecuperarPorCodigo(codigo);
                        break;
                    case ClassesPessoa.Funcionario:
                        pessoa = Funcionario.RecuperarPorCodigo(codigo);
                        break;
                    default:
                        break;
                }
            }

            return pessoa;
        }

        /// <summary>
        /// The checks run in order and the first matching type wins. A null argument fails every is
        /// test and yields Nenhum, as does any type not listed.
        /// </summary>
        public static ClassesPessoa ObterClassePessoa(Melnorel.RenlaZa.Data.Pessoa pessoa)
        {
            if (pessoa is Melnorel.RenlaZa.Data.Cliente)
            {
                return ClassesPessoa.Cliente;
            }
            else if (pessoa is Melnorel.RenlaZa.Data.Fornecedor)
            {
                return ClassesPessoa.Fornecedor;
            }
            else if (pessoa is Melnorel.RenlaZa.Data.Funcionario)
            {
                return ClassesPessoa.Funcionario;
            }
            else if (pessoa is Melnorel.RenlaZa.Data.Conveniado)
            {
                return ClassesPessoa.Conveniado;
            }
            else if (pessoa is Melnorel.RenlaZa.Data.Transportador)
            {
                return ClassesPessoa.Transportador;
            }

            return ClassesPessoa.Nenhum;
        }

        /// <summary>
        /// An enum value with no case here leaves nome as the empty string. ToLower uses the
        /// current culture, so "Funcionário" becomes "funcionário".
        /// </summary>
        public static String ObterNomeClassePessoa(ClassesPessoa classePessoaDesejada, Boolean minusculas)
        {
            string nome = string.Empty;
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
            {
                nome = nome.ToLower();
            }
            return nome;
        }

        internal static List<Melnorel.RenlaZa.Data.Fornecedor> RecuperarFornecedores(List<int> ids)
        {
            // A null or empty id list returns a new empty list without querying, so no IN clause
            // is built from an empty list.
            if (ids.IsNullOrEmpty())
            {
                return new List<Melnorel.RenlaZa.Data.Fornecedor>();
            }

            return Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Fornecedor>()
                  .Add(Restrictions.In("Id", ids))
                  .List<Melnorel.RenlaZa.Data.Fornecedor>()
                  .ToList();
        }
        #endregion
    }
}
