/*
 * Finds and screens customers for the till, always through the shared session `Sistema.Sessao`,
 * and shows cashier messages through `CacheDados.ComunicacaoUsuario`. Single lookups by id, code,
 * trade-card code or CPF/CNPJ take the first unrestricted match, and all but the id lookup pass it
 * to `DAO.UnproxyTree` with a depth of 5. Every list lookup funnels into
 * `RecuperarTodosSelectDireto`, which may first ask the cashier for a name fragment, then runs one
 * raw SQL join and folds its repeated rows into one `Data.Cliente` per `pessoa_id`. The till
 * lookup by document strips punctuation, searches `Pessoa` and filters the hit through
 * `ValidarClienteConveniado`, reporting its outcome through the `ref` event arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Iesi.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe para acoplar as funções sobre clientes
    /// </summary>
    public partial class Cliente
    {
        /// <summary>
        /// Verifica se existe algum parâmetro de formas de pagamento permitidas por cliente no sistema
        /// </summary>
        /// <returns></returns>
        internal static System.Boolean VerificarExistenciaParametroFormasPagamentoPermitidasPorCliente()
        {
            // Only the existence of parameter 101 is checked, not its value: with no row,
            // `SingleOrDefault<Int32?>` yields null, `GetValueOrDefault(-1)` turns that into -1,
            // and the result is false.
            return (Sistema.Sessao.QueryOver<ParametroAtributoLogico>().Where(p => p.Id == 101).Select(p => p.Id).SingleOrDefault<Int32?>().GetValueOrDefault(-1) > 0);
        }

        /// <summary>
        /// Obtém o título da coluna de pessoa na pesquisa de veículos conforme as classes das pessoas dos veículos
        /// </summary>
        /// <param name="listaVeiculos">Lista com objetos do tipo veículo</param>
        /// <returns></returns>
        private static String obterNomeTituloColunaPessoaPesquisaVeiculos(List<Veiculo> listaVeiculos)
        {
            // Both scans dereference `v.Pessoa`, so every vehicle in the list must have an owner.
            // An empty list leaves both flags false and falls through to "Cliente".
            Boolean possuiConveniado = listaVeiculos.Any(v => v.Pessoa.Classe == (Int32)ClassesPessoa.Conveniado),
                   naoPossuiConveniado = listaVeiculos.Any(v => v.Pessoa.Classe != (Int32)ClassesPessoa.Conveniado);

            // A mixed list gets a neutral title. For example, one vehicle owned by a conveniado
            // plus one owned by a customer sets both flags and returns "Nome".
            if ((naoPossuiConveniado) && (possuiConveniado))
                return "Nome";

            if (possuiConveniado)
                return "Conveniado";
            
            return "Cliente";
        }

        #region Métodos relacionados com cliente no caixa

        /// <summary>
        /// Localiza entidade
        /// </summary>
        /// <param name="e"></param>
        /// <param name="cpfValidoInformado"></param>
        /// <param name="modoIdentificacao"></param>
        /// <param name="cpf_Cnpj"></param>
        /// <param name="permitirConsultaConveniado"></param>
        /// <param name="consultarApenasClientesComPrazo"></param>
        /// <returns></returns>
        private static Boolean localizarEntidadeBuscarClientePorCPF_CNPJ(
            ref LocalizarEntidadeEventArgs e,
            ref Boolean cpfValidoInformado,
            ref ModosIdentificacaoPessoa modoIdentificacao,
            String cpf_Cnpj,
            Boolean permitirConsultaConveniado,
            Boolean consultarApenasClientesComPrazo)
        {
            // Drops the dots, dash and slash of a formatted number, so "111.222.333-44" becomes
            // "11122233344" before validation and lookup.
            cpf_Cnpj = cpf_Cnpj.Replace(".", "").Replace("-", "").Replace("/", "");

            // If any other character survives, such as a letter or a space, the digits-only copy
            // differs and the method returns false without touching `e`.
            if (cpf_Cnpj == Util.ObterApenasNumeros(cpf_Cnpj))
            {
                // The `ref` flag reports whether the digits form a valid CPF. A valid CNPJ still
                // passes the check below but leaves this flag false.
                cpfValidoInformado = Util.CPFValido(cpf_Cnpj);
                if ((cpfValidoInformado) || (Util.CNPJValido(cpf_Cnpj)))
                {
                    // The event keeps the digits-only form, and that form is what the person
                    // lookup receives.
                    e.CPF_CNPJ_Informado = cpf_Cnpj;

                    Boolean pessoaDuplicada = false;
                    // Customers are always searched; conveniados are searched only when the caller
                    // allows it.
                    IList<ClassesPessoa> classesProcurar = new List<ClassesPessoa>();
                    classesProcurar.Add(ClassesPessoa.Cliente);
                    if (permitirConsultaConveniado) classesProcurar.Add(ClassesPessoa.Conveniado);

                    e.Pessoa = Pessoa.RecuperarPorCPF_CNPJ(e.CPF_CNPJ_Informado, out pessoaDuplicada, classesProcurar, consultarApenasClientesComPrazo);
                    // A null person together with the duplicate flag means the number matched more
                    // than one record. `CpfDuplicado` lets the caller tell that apart from "not
                    // found". When a person is returned, the flag is ignored.
                    if ((e.Pessoa == null) && (pessoaDuplicada))
                    {
                        e.TipoRetorno = TiposRetornoLocalizarEntidade.CpfDuplicado;
                        return false;
                    }

                    // A person found by number can still be dropped here if it does not fit
                    // `e.TipoEntidade`, which makes the method return false.
                    e.Pessoa = ValidarClienteConveniado(e.Pessoa, e.TipoEntidade);

                    // Set before the final check, so the identification mode is CPF_CNPJ even when
                    // the filter above nulled the person.
                    modoIdentificacao = ModosIdentificacaoPessoa.CPF_CNPJ;

                    return e.Pessoa != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Valida o tipo de entidade utilizado no sistema recebido no parâmetro
        /// </summary>
        /// <param name="pessoa">Retorno da pessoa</param>
        /// <param name="tipoEntidade">Tipo de entidade a ser validada</param>
        /// <returns>Pessoa validada</returns>
        public static Data.Pessoa ValidarClienteConveniado(Object pessoa, TiposEntidadePesquisada tipoEntidade)
        {
            // A customer search accepts either a `Data.Cliente` or a `Conveniado`; a conveniado
            // search accepts only a `Conveniado`. Any other entity type skips both checks, so the
            // object is cast straight to `Data.Pessoa`, and null stays null.
            if (tipoEntidade == TiposEntidadePesquisada.Cliente)
            {
                if (pessoa == null || (!(pessoa is Data.Cliente) && !(pessoa is Conveniado))) return null;
            }
            else if (tipoEntidade == TiposEntidadePesquisada.Conveniado)
            {
                if (pessoa == null || !(pessoa is Conveniado)) return null;
            }

            return (Data.Pessoa)pessoa;
        }		
		/// <summary>
        /// Valida se uma placa percente a um cliente ou conveniado
        /// </summary>
        /// <param name="veiculo">Veículo a ser verificado</param>
        /// <param name="pesquisandoConveniado">Define se a pesquisa que se está realizando é de um conveniado</param>
        /// <returns>True - Passa na validação; False - Não passa na validação</returns>
        public static Boolean ValidarPessoaVeiculo(Veiculo veiculo, Boolean pesquisandoConveniado)
        {
            // A vehicle with no owner always passes, so the sale can go on without identifying
            // anyone.
            if (veiculo.Pessoa == null)
            {
                return true;
            }
            else
            {
				// A customer-owned vehicle is refused only while a conveniado is being searched.
				// The message puts the plate in {0}, " - brand" or nothing in {1}, a line break in
				// each {2}, and the owner's code and name in {3} and {4}.
				if ((pesquisandoConveniado) && (veiculo.Pessoa is Data.Cliente))
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("{0}{1}{2}{2}" + "Esse veículo pertence a um cliente ({3} - {4}).{2}" + "Por favor, identifique o conveniado." ,
                    veiculo.Placa,
                    Util.IsNullOrTrimEmpty(veiculo.Marca) ? String.Empty : " - " + veiculo.Marca,
                    Environment.NewLine, veiculo.Pessoa.Codigo, veiculo.Pessoa.Nome),
                    TiposMensagem.Information);
                    return false;
				}
				else 
				{
					// Only suppliers, employees and transporters are blocked. Any other owner,
					// such as a customer in a normal search or a conveniado, leaves
					// `classeDePessoa` empty and passes at the check below.
					String classeDePessoa = String.Empty, plural = String.Empty;

					if (veiculo.Pessoa is Fornecedor)
					{
						classeDePessoa = "fornecedor";
						plural = "fornecedores";
					}
					else if (veiculo.Pessoa is Funcionario)
					{
						classeDePessoa = "funcionário";
						plural = "funcionários";
					}
					else if (veiculo.Pessoa is Transportador)
					{
						classeDePessoa = "transportador";
						plural = "transportadores";
					}

					if (Util.IsNullOrTrimEmpty(classeDePessoa))
						return true;

					// Here {3} and {4} take the singular and plural class names, and {5} and {6}
					// the owner's code and name. The method returns false after the cashier
					// acknowledges the message.
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
						String.Format("{0}{1}{2}{2}Esse veículo pertence a um {3} ({5} - {6}).{2}Não é permitido fazer vendas para {4} no caixa.", veiculo.Placa,
						Util.IsNullOrTrimEmpty(veiculo.Marca) ? String.Empty : " - " + veiculo.Marca,
						Environment.NewLine, classeDePessoa, plural,  veiculo.Pessoa.Codigo, veiculo.Pessoa.Nome),
                        TiposMensagem.Information);

					return false;
				}
            }
        }


        #endregion

        #region DAO

        /// <summary>
        /// Recupera o cliente pelo id
        /// </summary>
        /// <param name="id">id do cliente</param>
        /// <returns>Cliente</returns>
        public static Data.Cliente RecuperarPorId(Int32 id)
        {
            // The short overload takes the light query path, without the joined collections.
            return RecuperarPorId(id, false);
        }

        /// <summary>
        /// Recupera o cliente pelo id
        /// </summary>
        /// <param name="id">id do cliente</param>
        /// <param name="recuperarTodosDados">Caso true, irá retornar todos os alias</param>
        /// <returns>Cliente</returns>
        public static Data.Cliente RecuperarPorId(Int32 id, Boolean recuperarTodosDados)
        {
            ICriteria criteria = null;
            // The full path loads the mapped entity with left joins for addresses with city and
            // country, phones, e-mails, payment term and parameters, so a missing related row
            // never hides the customer.
            if (recuperarTodosDados)
            {
                criteria = Sistema.Sessao.CreateCriteria<Data.Cliente>()
                    .CreateAlias("Enderecos", "Enderecos", JoinType.LeftOuterJoin)
                    .CreateAlias("Enderecos.Cidade", "Cidade", JoinType.LeftOuterJoin)
                    .CreateAlias("Enderecos.Cidade.Pais", "Pais", JoinType.LeftOuterJoin)
                    .CreateAlias("Telefones", "Telefones", JoinType.LeftOuterJoin)
                    .CreateAlias("Emails", "Emails", JoinType.LeftOuterJoin)
                    .CreateAlias("Prazo", "Prazo", JoinType.LeftOuterJoin)
                    .CreateAlias("Parametros", "Paramentros", JoinType.LeftOuterJoin)
                    ;
            }
            else
            {
                // The light path starts from the shared search criteria without PJ data and
                // reshapes each result into a `Data.Cliente` through the result transformer.
                criteria = obterCriteriaPesquisa(false)
                    .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Cliente)))
                    ;
            }
            
            // The id restriction is added after the branch, so both paths filter the same way.
            criteria.Add(Restrictions.IdEq(id));

            // Returns null when no row has that id.
            Data.Cliente cliente = criteria.UniqueResult<Data.Cliente>();

            return cliente;
        }

        /// <summary>
        /// Recupera o cliente pelo código
        /// </summary>
        /// <param name="codigo">Código do cliente</param>
        /// <returns>Cliente</returns>
        public static Data.Cliente RecuperarPorCodigo(Int32 codigo)
        {
            // Only unrestricted customers are found. `SetMaxResults(1)` takes the first row if a
            // code repeats.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cliente>();
            criteria.Add(Restrictions.Eq("Codigo", codigo));
            criteria.Add(Restrictions.Eq("Restricao", false));
            criteria.SetMaxResults(1);

            IList<Data.Cliente> ret = criteria.List<Data.Cliente>();

            if (ret == null || ret.Count == 0)
                return null;

            // The single match is passed through `DAO.UnproxyTree` with the session and a depth of
            // 5 before it is returned.
            return DAO.UnproxyTree<Data.Cliente>(Sistema.Sessao, ret[0], 5);
        }

        /// <summary>
        /// Recupera o cliente pelo código da Carta Frete
        /// </summary>
        /// <param name="codigo">Código do cliente (Carta Frete)</param>
        /// <returns>Cliente</returns>
        public static Data.Cliente RecuperarPorCodigoCartaFrete(Int32 codigo)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cliente>();
            criteria.Add(Restrictions.Eq("Codigo", codigo));
            criteria.Add(Restrictions.Eq("Restricao", false));
            // Parameter 12 sits in the join condition, so at most that one parameter row is joined
            // per customer.
            criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin, Restrictions.Eq("Parametros.ParametroAtributoLogico.Id", 12));
            // Filtering the joined value for "S" in the where clause turns the left join into a
            // requirement. A customer with no parameter-12 row gets a null `Valor` and is
            // excluded.
            criteria.Add(Restrictions.Eq("Parametros.Valor", "S"));
            criteria.SetMaxResults(1);

            IList<Data.Cliente> ret = criteria.List<Data.Cliente>();

            if (ret == null || ret.Count == 0)
                return null;

            return DAO.UnproxyTree<Data.Cliente>(Sistema.Sessao, ret[0], 5);
        }

        /// <summary>
        /// Recupera o cliente pelo CPF/CNPJ
        /// </summary>
        /// <param name="cpf_cnpj">CPF/CNPJ do cliente</param>
        /// <returns>Cliente</returns>
        public static Data.Cliente RecuperarPorCPF_CNPJ(String cpf_cnpj)
        {
            // The short overload excludes restricted customers.
            return RecuperarPorCPF_CNPJ(cpf_cnpj, false);
        }

        /// <summary>
        /// Recupera o cliente pelo CPF/CNPJ
        /// </summary>
        /// <param name="cpf_cnpj">CPF/CNPJ do cliente</param>
        /// <param name="recuperarInclusiveClientesRestritos">Define se o cliente deve ser recuperado inclusive com cadastro restrito</param>
        /// <returns>Cliente</returns>
        public static Data.Cliente RecuperarPorCPF_CNPJ(String cpf_cnpj, Boolean recuperarInclusiveClientesRestritos)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cliente>();
            // The input is reduced to digits before it is compared, so a formatted number and a
            // bare one give the same lookup.
            criteria.Add(Restrictions.Eq("NumeroCPFCNPJ", Util.ObterApenasNumeros(cpf_cnpj)));
            if (!recuperarInclusiveClientesRestritos)
                criteria.Add(Restrictions.Eq("Restricao", false));
            // Restricted customers are skipped unless the caller asks for them. When several rows
            // match, the first is taken.
            criteria.SetMaxResults(1);

            IList<Data.Cliente> ret = criteria.List<Data.Cliente>();

            if (ret == null || ret.Count == 0)
                return null;

            return DAO.UnproxyTree<Data.Cliente>(Sistema.Sessao, ret[0], 5);
        }

        /// <summary>
        /// Recupera todos os clientes
        /// </summary>
        /// <param name="idsParametrosDesejados">Ids dos parâmetros cujo valor será retornado</param>
        /// <param name="prazoAssociado">Caso true, irá retornar somente clientes com prazo associado</param>
        /// <param name="recuperarPJ">Define se o PJ também será retornado</param>
        /// <param name="nomeParaFiltrar">String para filtrar os nomes dos clientes</param>
        /// <param name="ordenacaoPorNomeFantasia">Caso true, irá ordenar por Nome Fantasia, senão ordenará por Nome</param>
        /// <param name="solicitarInformacaoParteNomeClienteCasoNecessario">Define se deve solicitar a informação da parte do nome a ser pesquisada caso não tenha sido informada</param>
        /// <param name="consultaCancelada">Retorna se a consulta foi cancelada</param>
        /// <param name="nomeFiltrado">Retorna o nome informado no parâmetro de filtro</param>
        /// <returns>Lista de clientes com parâmetros, endereco e cidade populados</returns>
        public static List<Data.Cliente> RecuperarTodosSelectDireto(List<Int32> idsParametrosDesejados, Boolean prazoAssociado, Boolean recuperarPJ, String nomeParaFiltrar, Boolean ordenacaoPorNomeFantasia, Boolean solicitarInformacaoParteNomeClienteCasoNecessario, out Boolean consultaCancelada, out String nomeFiltrado)
        {
            // Both outputs are set first, so every return path, including the cancel path, leaves
            // them defined.
            consultaCancelada = false;
            nomeFiltrado = String.Empty;

            // Every list starts from class value 1, active and unrestricted. Because this clause
            // is never empty, the SQL text, which ends in "where", always gets a valid condition.
            String wherePrincipal = " cli.classe=1"
                + " and cli.sn_ativo=1"
                + " and cli.restricao=0";
            // The payment term is left-joined, so a customer without one has a null `p.prazo_id`
            // and fails this test.
            if (prazoAssociado) wherePrincipal += " and p.prazo_id > 0";
            // These PJ conditions use alias `pj`, which exists only because the same flag adds the
            // inner join to `pessoa_pj` in the SQL text below. The two must change together.
            if (recuperarPJ)
            {
                wherePrincipal += " and cli.tipo_pessoa = 'J'";
                wherePrincipal += " and TRIM(COALESCE(pj.nome_fantasia, '')) <> ''";
            }
            ISQLQuery query;
            // The prompt appears only when the caller asks for it, no name was given and the
            // large-client setting is on. Otherwise an empty filter lists every matching customer.
            if ((solicitarInformacaoParteNomeClienteCasoNecessario) && (Util.IsNullOrTrimEmpty(nomeParaFiltrar)) && (Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes))
            {
                RetornoComunicacaoUsuario retorno =
                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario
                        .SolicitarEntradaDadoAlfanumerico("Consulta de Clientes",
                                                          "Digite parte do nome do cliente desejado",
                                                          3,
                                                          20,
                                                          true,
                                                          false,
                                                          String.Empty,
                                                          1);

                // Any answer other than Ok cancels the search. The method returns null with
                // `consultaCancelada` true, and the wrappers also return null for it.
                if (retorno.Resultado != RetornoPadraoTelaConsulta.Ok)
                {
                    consultaCancelada = true;
                    return null;
                }

                CacheDados
                    .ComunicacaoUsuario
                    .ExibirStatusProcessamento("Pesquisando clientes");
                // The typed fragment becomes the filter and is handed back through `nomeFiltrado`,
                // so the caller can show what was searched.
                nomeParaFiltrar = retorno.Conteudo.ToString();
                nomeFiltrado = nomeParaFiltrar;
            }
            Boolean filtrarPorNome = false;
            // The fragment is matched anywhere in the upper-cased name or trade name. For example,
            // "sil" is bound as "%SIL%" and matches both "SILVA" and "DASILVA".
            if (!Util.IsNullOrEmpty(nomeParaFiltrar))
            {
                filtrarPorNome = true;
                if (recuperarPJ)
                    wherePrincipal += " and UPPER(pj.nome_fantasia) like :nomeFiltro";
                else
                    wherePrincipal += " and UPPER(cli.nome) like :nomeFiltro";
            }

            Util.GerarLog(TiposLog.Debug, "Pesquisa de clientes - CP1");

            String wherePrincipalParametros = String.Empty;
            if (idsParametrosDesejados != null)
            {
                if (idsParametrosDesejados.Count > 0)
                {
                    if (idsParametrosDesejados.Count > 1)
                    {
                        // The ids are integers joined into the text, so only digits and commas
                        // enter the SQL; [3, 7] gives "in (3,7)". The filter lands in the join
                        // condition through {2}, so it limits which parameter rows join, not which
                        // customers appear. A null or empty list joins all of them.
                        wherePrincipalParametros = "and prm.prm_atr_logico_id in (" + String.Join<Int32>(",", idsParametrosDesejados) + ")";
                    }
                    else if (idsParametrosDesejados.Count == 1)
                    {
                        wherePrincipalParametros = "and prm.prm_atr_logico_id=" + idsParametrosDesejados[0].ToString();
                    }
                }
            }
            // Later code reads columns by position: 0 id, 1 code, 2 name, 3 address type, 4–5 city
            // and state, 6–7 payment term, 8–9 parameter value and id, 10–13 credit position, 14
            // CPF/CNPJ, and 15 the trade name, present only in PJ queries. Each customer returns
            // one row per address and parameter pair, which the loop below folds together.
            String sql = String.Format(
                @"
                select cli.pessoa_id, cli.codigo, cli.nome,
                e.tipo_endereco, c.nome as cidade, c.uf,
                p.prazo_id, p.descricao,
                prm.VALOR as valorPrm, prm.PRM_ATR_LOGICO_ID as idPrm,
                pos.posicao_credito_id,
                pos.saldo_credito_nota_prazo,
                pos.dat_venc_nota_mais_antiga,
                pos.saldo_credito_cheques,
                cli.NUM_CPF_CNPJ{0}
                from pessoa cli
                left outer join POSICAO_CREDITO pos on cli.pessoa_id = pos.posicao_credito_id
                left outer join prazo p on p.prazo_id = cli.prazo_id{1}
                left outer join endereco e on e.pessoa_id = cli.pessoa_id
                left outer join cidade c on c.cidade_id = e.cidade_id
                left outer join PRM_ATR_LOGICO_PESSOA prm on prm.pessoa_id = cli.pessoa_id {2}
                where
                ", recuperarPJ ? ",\r\npj.nome_fantasia" : String.Empty, recuperarPJ ? "\r\ninner join pessoa_pj pj on pj.pessoa_id = cli.pessoa_id" : String.Empty, wherePrincipalParametros);

            String orderBy = String.Empty;

            // When "OrdenacaoPosterior.cfg" sits beside the executable, sorting moves from the SQL
            // to memory after the rows are folded. Only its presence matters.
            Boolean arquivoMarcaPosicaoOrdenacaoExiste = File.Exists(Path.Combine(Util.PastaExecutavel, "OrdenacaoPosterior.cfg"));
            if (!arquivoMarcaPosicaoOrdenacaoExiste)
            {
                if (ordenacaoPorNomeFantasia) orderBy = " order by pj.nome_fantasia";
                else orderBy = " order by cli.nome";
            }

            sql = sql + wherePrincipal + orderBy;

            Util.GerarLog(TiposLog.Debug, "Pesquisa de clientes - CP2");

            query = Sistema.Sessao.CreateSQLQuery(sql);
            // The parameter is bound only when the `like` clause was appended, which keeps query
            // text and parameters in step.
            if (filtrarPorNome)
                query.SetString("nomeFiltro", "%" + nomeParaFiltrar.ToUpper() + "%");

            Util.GerarLog(TiposLog.Debug, "Pesquisa de clientes - CP3");

            IList lista = query.List();
            query = null;

            Util.GerarLog(TiposLog.Debug, "Pesquisa de clientes - CP4");

            Dictionary<Int32, Data.Cliente> dic = new Dictionary<Int32, Data.Cliente>();

            // A null list returns null; an empty list returns an empty list, which the wrappers
            // turn into null.
            if (lista == null) return null;
            foreach (Object[] l in lista)
            {
                // Values not boxed as `Int32` or `Double` read as 0 through the `as` casts, and a
                // text column that is null reads as null.
                Int32 id = ((l[0] as Int32?) ?? 0);
                Data.Cliente cliente = null;
                // The dictionary keyed by `pessoa_id` merges all rows of one customer. The first
                // row builds it with its scalar fields, address, term, parameter and credit
                // position; later rows add only new addresses and parameters.
                if (dic.ContainsKey(id))
                    cliente = dic[id];

                if (cliente == null)
                {
                    cliente = new Data.Cliente();
                    cliente.Id = id;
                    cliente.Codigo = ((l[1] as Int32?) ?? 0);
                    cliente.Nome = l[2] as String;
                    cliente.NumeroCPFCNPJ = l[14] as String;

                    Endereco endereco = new Endereco();
                    endereco.TipoEndereco = l[3] as String;
                    endereco.Cidade = new Cidade { Nome = l[4] as String, UF = l[5] as String };
                    cliente.Enderecos.Add(endereco);

                    Int32 idPrazo = ((l[6] as Int32?) ?? 0);
                    // An id of 0 or a null term id means no payment term, so `Prazo` stays unset.
                    if (idPrazo > 0)
                        cliente.Prazo = new Prazo { Id = idPrazo, Descricao = l[7] as String };

                    Int32 idParametro = ((l[9] as Int32?) ?? 0);
                    if (idParametro > 0)
                        cliente.Parametros.Add(new ValorParametroPessoa { Valor = l[8] as String, ParametroAtributoLogico = new ParametroAtributoLogico { Id = idParametro } });

                    // The credit position is joined on the customer id, so when present it carries
                    // that same id. Missing balances become 0.0, and a missing due date becomes
                    // `DateTime.MinValue`.
                    Int32 idPosicaoCredito = ((l[10] as Int32?) ?? 0);
                    if (idPosicaoCredito > 0)
                    {
                        cliente.PosicaoCredito = new PosicaoCredito
                        {
                            Id = idPosicaoCredito,
                            SaldoCreditoNotasPrazo = ((l[11] as Double?) ?? 0.0),
                            DataVencimentoNotaMaisAntiga = ((l[12] as DateTime?) ?? new DateTime()),
                            SaldoCreditoCheques = ((l[13] as Double?) ?? 0.0)
                        };
                    }

                    if (recuperarPJ)
                    {
                        // Column 15 exists only in PJ queries, which is why it is read only under
                        // the same flag.
                        String nomeFantasia = l[15] as String;
                        if (!Util.IsNullOrEmpty(nomeFantasia))
                            cliente.Juridica = new PessoaJuridica { NomeFantasia = nomeFantasia };
                    }

                    dic.Add(id, cliente);
                }
                else
                {
                    String tipoEndereco = l[3] as String;
                    // Addresses are kept one per type. Rows (COM, city A) and (COM, city B) leave
                    // only the city A address.
                    if ((cliente.Enderecos.Count == 0) || (cliente.Enderecos.FirstOrDefault(e => e.TipoEndereco == tipoEndereco) == null))
                    {
                        Endereco endereco = new Endereco();
                        endereco.TipoEndereco = tipoEndereco;
                        endereco.Cidade = new Cidade { Nome = l[4] as String, UF = l[5] as String };
                        cliente.Enderecos.Add(endereco);
                    }

                    Int32 idParametro = ((l[9] as Int32?) ?? 0);
                    // Parameters are kept one per id, so the repeats caused by several addresses
                    // are ignored.
                    if ((idParametro > 0) && ((cliente.Parametros.Count == 0) || (cliente.Parametros.FirstOrDefault(v => v.ParametroAtributoLogico.Id == idParametro) == null)))
                        cliente.Parametros.Add(new ValorParametroPessoa { Valor = l[8] as String, ParametroAtributoLogico = new ParametroAtributoLogico { Id = idParametro } });
                }
            }

            lista.Clear();
            lista = null;

            Util.GerarLog(TiposLog.Debug, "Pesquisa de clientes - CP5");

            List<Data.Cliente> ret;
            // With the marker file, the SQL had no `order by`, so the merged customers are sorted
            // here by trade name or name. Without it, the list is taken straight from the
            // dictionary values.
            if (arquivoMarcaPosicaoOrdenacaoExiste)
            {
                Util.GerarLog(TiposLog.Debug, "Pesquisa de clientes - Ordenação por código");
                if (ordenacaoPorNomeFantasia)
                    ret = dic.Values.OrderBy(c => c.NomeFantasia).ToList();
                else
                    ret = dic.Values.OrderBy(c => c.Nome).ToList();
            }
            else
                ret = dic.Values.ToList();

            Util.GerarLog(TiposLog.Debug, "Pesquisa de clientes - CP6");
            dic.Clear();
            dic = null;

            Util.GerarLog(TiposLog.Debug, "Pesquisa de clientes - CP7");

            return ret;
        }

        /// <summary>
        /// Loads every active, unrestricted customer through the shared search criteria, with an
        /// empty parameter-id list and no PJ data.
        /// </summary>
        public static List<Data.Cliente> RecuperarTodosParaServicoPreContas()
        {
            ICriteria criteriaPrincipal = obterCriteriaPesquisa(false, new List<Int32>(0)).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Cliente)));
            criteriaPrincipal.Add(Restrictions.Eq("Ativo", true));
            criteriaPrincipal.Add(Restrictions.Eq("Restricao", false));
            
            IList<Data.Cliente> ret = criteriaPrincipal.List<Data.Cliente>();
            return ret.ToList();
        }

        /// <summary>
        /// Recupera todos os clientes
        /// </summary>
        /// <param name="idsParametrosDesejados">Ids dos parâmetros cujo valor será retornado</param>
        /// <param name="solicitarInformacaoParteNomeClienteCasoNecessario">Define se deve solicitar a informação da parte do nome a ser pesquisada caso não tenha sido informada</param>
        /// <param name="consultaCancelada">Retorna se a consulta foi cancelada</param>
        /// <param name="nomeFiltrado">Retorna o nome informado no parâmetro de filtro</param>
        /// <returns>Lista de clientes com parâmetros, endereco e cidade populados</returns>
        public static List<Data.Cliente> RecuperarTodos(List<Int32> idsParametrosDesejados, Boolean solicitarInformacaoParteNomeClienteCasoNecessario, out Boolean consultaCancelada, out String nomeFiltrado)
        {
            // All wrappers turn an empty result into null, so a null can mean cancelled or nothing
            // found. Callers tell the two apart with `consultaCancelada`.
            List<Data.Cliente> ret = RecuperarTodosSelectDireto(idsParametrosDesejados, false, false, null, false, solicitarInformacaoParteNomeClienteCasoNecessario, out consultaCancelada, out nomeFiltrado);
            if (ret == null || ret.Count == 0)
                return null;

            return ret;
        }

        /// <summary>
        /// Recupera todos os clientes que possuam prazo associado
        /// </summary>
        /// <param name="idsParametrosDesejados">Ids dos parâmetros cujo valor será retornado</param>
        /// <param name="solicitarInformacaoParteNomeClienteCasoNecessario">Define se deve solicitar a informação da parte do nome a ser pesquisada caso não tenha sido informada</param>
        /// <param name="consultaCancelada">Retorna se a consulta foi cancelada</param>
        /// <param name="nomeFiltrado">Retorna o nome informado no parâmetro de filtro</param>
        /// <returns></returns>
        public static List<Data.Cliente> RecuperarTodosComPrazoAssociado(List<Int32> idsParametrosDesejados, Boolean solicitarInformacaoParteNomeClienteCasoNecessario, out Boolean consultaCancelada, out String nomeFiltrado)
        {
            // Restricts the list to customers whose joined payment term has a positive id.
            List<Data.Cliente> ret = RecuperarTodosSelectDireto(idsParametrosDesejados, true, false, null, false, solicitarInformacaoParteNomeClienteCasoNecessario, out consultaCancelada, out nomeFiltrado);
            if (ret == null || ret.Count == 0)
                return null;

            return ret;
        }

        /// <summary>
        /// Recupera todos os clientes que sejam pessoa jurídica
        /// </summary>
        /// <param name="idsParametrosDesejados">Ids dos parâmetros cujo valor será retornado</param>
        /// <param name="solicitarInformacaoParteNomeClienteCasoNecessario">Define se deve solicitar a informação da parte do nome a ser pesquisada caso não tenha sido informada</param>
        /// <param name="consultaCancelada">Retorna se a consulta foi cancelada</param>
        /// <param name="nomeFiltrado">Retorna o nome informado no parâmetro de filtro</param>
        /// <returns></returns>
        public static List<Data.Cliente> RecuperarTodosPJ(List<Int32> idsParametrosDesejados, Boolean solicitarInformacaoParteNomeClienteCasoNecessario, out Boolean consultaCancelada, out String nomeFiltrado)
        {
            // Restricts the list to companies with a non-blank trade name and orders by that trade
            // name.
            List<Data.Cliente> ret = RecuperarTodosSelectDireto(idsParametrosDesejados, false, true, null, true, solicitarInformacaoParteNomeClienteCasoNecessario, out consultaCancelada, out nomeFiltrado);
            if (ret == null || ret.Count == 0)
                return null;

            return ret;
        }

        /// <summary>
        /// Recupera a lista de pessoa pelo nome
        /// </summary>
        /// <param name="inicioNome">Inicio de nome</param>
        /// <param name="idsParametrosDesejados">Ids dos parâmetros cujo valor será retornado</param>
        /// <param name="solicitarInformacaoParteNomeClienteCasoNecessario">Define se deve solicitar a informação da parte do nome a ser pesquisada caso não tenha sido informada</param>
        /// <param name="consultaCancelada">Retorna se a consulta foi cancelada</param>
        /// <param name="nomeFiltrado">Retorna o nome informado no parâmetro de filtro</param>
        /// <returns>Lista de pessoas</returns>
        public static List<Data.Cliente> RecuperarPorNome(String inicioNome, List<Int32> idsParametrosDesejados, Boolean solicitarInformacaoParteNomeClienteCasoNecessario, out Boolean consultaCancelada, out String nomeFiltrado)
        {
            // The given text is matched anywhere in the name, not only at its start. An empty
            // value may trigger the cashier prompt.
            List<Data.Cliente> ret = RecuperarTodosSelectDireto(idsParametrosDesejados, false, false, inicioNome, false, solicitarInformacaoParteNomeClienteCasoNecessario, out consultaCancelada, out nomeFiltrado);

            if (ret == null || ret.Count == 0)
                return null;

            return ret;
        }

        /// <summary>
        /// Obtém a consulta de pesquisa que fará a seleção de clientes
        /// </summary>
        /// <param name="recuperarPJ">Diz se será retornado informações de pessoa jurídica também</param>
        /// <returns></returns>
        private static ICriteria obterCriteriaPesquisa(Boolean recuperarPJ)
        {
            // Passes a null parameter-id list to the two-argument overload.
            return obterCriteriaPesquisa(recuperarPJ, null);
        }
        #endregion

    }
}
