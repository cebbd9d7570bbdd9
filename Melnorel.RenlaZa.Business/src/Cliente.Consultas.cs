/*
 * Finds and checks customer records for lookups and customer lists. Single-record lookups by id,
 * code or CPF/CNPJ use NHibernate criteria on Sistema.Sessao and leave out restricted customers
 * unless asked otherwise. The list methods all go through RecuperarTodosSelectDireto, which builds
 * raw SQL, may prompt the cashier for part of a name, and rebuilds Cliente objects from the flat
 * rows. The validation helpers decide whether a found person or a vehicle's owner may be used, and
 * may show an alert to the user along the way.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class Cliente
    {
        internal static bool VerificarExistenciaParametroFormasPagamentoPermitidasPorCliente()
        {
            // Returns true only when a ParametroAtributoLogico with id 101 exists. If no row
            // matches, SingleOrDefault gives null, GetValueOrDefault turns it into 0, and 0 > 0 is
            // false.
            var temParametro = Sistema.Sessao.QueryOver<Data.ParametroAtributoLogico>()
                .Where(p => p.Id == 101)
                .Select(p => p.Id)
                .SingleOrDefault<int?>().GetValueOrDefault() > 0;

            return temParametro;
        }

        /// <summary>
        /// Picks the header for the person column of a vehicle list. One Conveniado plus one other
        /// class gives "Nome". Only Conveniado owners give "Conveniado". An empty list or one with
        /// no Conveniado gives "Cliente". Each vehicle must have a non-null Pessoa, or the Any
        /// lambdas throw.
        /// </summary>
        private static string obterNomeTituloColunaPessoaPesquisaVeiculos(List<Data.Veiculo> listaVeiculos)
        {
            bool temConveniado = listaVeiculos.Any(v => v.Pessoa.Classe == (int)ClassesPessoa.Conveniado);
            if (listaVeiculos.Any(v => v.Pessoa.Classe != (int)ClassesPessoa.Conveniado) && temConveniado)
            {
                return "Nome";
            }
            else if (temConveniado)
            {
                return "Conveniado";
            }

            return "Cliente";
        }

        /// <summary>
        /// Tries to resolve the typed text as a CPF or CNPJ. It fills e.CPF_CNPJ_Informado,
        /// e.Pessoa and, when restricted, e.TipoRetorno. It returns true only when a usable person
        /// is found. cpfValidoInformado is written whenever the text is all digits.
        /// modoIdentificacao changes only when the lookup runs to the end. cpf_Cnpj must not be
        /// null.
        /// </summary>
        private static bool localizarEntidadeBuscarClientePorCPF_CNPJ(ref Business.LocalizarEntidadeEventArgs e, ref bool cpfValidoInformado, ref Data.Enum.ModosIdentificacaoPessoa modoIdentificacao,
            string cpf_Cnpj, bool permitirConsultaConveniado, bool consultarApenasClientesComPrazo)
        {
            // Strips the usual mask characters, so "111.222.333-44" becomes "11122233344". Text
            // left unchanged by Util.ObterApenasNumeros is all digits and goes on to validation.
            // Anything else, such as a name, falls through to return false.
            cpf_Cnpj = cpf_Cnpj.Replace(".", "").Replace("-", "").Replace("/", "");
            if (cpf_Cnpj == Util.ObterApenasNumeros(cpf_Cnpj))
            {
                cpfValidoInformado = Util.CPFValido(cpf_Cnpj);
                if (cpfValidoInformado || Util.CNPJValido(cpf_Cnpj))
                {
                    e.CPF_CNPJ_Informado = cpf_Cnpj;

                    bool restrito = false;
                    // Customers are always searched. Conveniados are added only when the caller
                    // allows them, so a conveniado's CPF/CNPJ finds nothing otherwise.
                    IList<Data.Enum.ClassesPessoa> classesPessoaConsiderarBusca = new List<Data.Enum.ClassesPessoa>();
                    classesPessoaConsiderarBusca.Add(Data.Enum.ClassesPessoa.Cliente);

                    if (permitirConsultaConveniado)
                    {
                        classesPessoaConsiderarBusca.Add(Data.Enum.ClassesPessoa.Conveniado);
                    }

                    e.Pessoa = Business.Pessoa.RecuperarPorCPF_CNPJ(e.CPF_CNPJ_Informado, out restrito, classesPessoaConsiderarBusca, consultarApenasClientesComPrazo);
                    // A null person with restrito set means a match exists but is blocked. The
                    // caller gets ClientesRestritos instead of a plain "not found".
                    if (e.Pessoa == null && restrito)
                    {
                        e.TipoRetorno = TiposRetornoLocalizarEntidade.ClientesRestritos;
                        return false;
                    }

                    // Even a found person can be rejected here for the wrong entity type. The
                    // method then returns false without touching e.TipoRetorno.
                    e.Pessoa = ValidarClienteConveniado(e.Pessoa, e.TipoEntidade);
                    modoIdentificacao = ModosIdentificacaoPessoa.CPF_CNPJ;
                    return e.Pessoa != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Filters a looked-up object by the kind of entity being searched. A Pessoa search accepts
        /// only Cliente or Conveniado, and a Conveniado search accepts only Conveniado. Both return
        /// null for null or any other type. For other search kinds the object is cast to
        /// Data.Pessoa unchecked.
        /// </summary>
        public static Data.Pessoa ValidarClienteConveniado(object pessoa, TiposEntidadePesquisada tipoEntidade)
        {
            if (tipoEntidade == TiposEntidadePesquisada.Pessoa)
            {
                if (pessoa == null || (!(pessoa is Data.Cliente) && !(pessoa is Data.Conveniado)))
                {
                    return null;
                }
            }
            else if (tipoEntidade == TiposEntidadePesquisada.Conveniado)
            {
                if (pessoa == null || !(pessoa is Data.Conveniado))
                {
                    return null;
                }
            }
            return (Data.Pessoa)pessoa;
        }

        /// <summary>
        /// Decides whether a vehicle's owner may be used at the till. No owner passes. A Cliente
        /// owner fails only while a conveniado is being searched. Fornecedor, Funcionario and
        /// Transportador owners always fail. Any other owner type passes. Each failure shows an
        /// alert to the user before returning false.
        /// </summary>
        public static bool ValidarPessoaVeiculo(Data.Veiculo veiculo, bool pesquisandoConveniado)
        {
            if (veiculo.Pessoa == null)
            {
                return true;
            }
            else if (pesquisandoConveniado && veiculo.Pessoa is Data.Cliente)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(veiculo.Placa +
                        (Util.IsNullOrTrimEmpty(veiculo.Marca) ? string.Empty : " - " + veiculo.Marca) +
                        "\r\n\r\nEsse veículo pertence a um cliente (" + veiculo.Pessoa.Codigo + " - " + veiculo.Pessoa.Nome +
                        ").\r\nPor favor, identifique o conveniado.", TiposMensagem.Alerta);

                return false;
            }

            string tipoEntidade = string.Empty;
            string tipoEntidadePlural = string.Empty;
            if (veiculo.Pessoa is Data.Fornecedor)
            {
                tipoEntidade = "fornecedor";
                tipoEntidadePlural = "fornecedores";
            }
            else if (veiculo.Pessoa is Data.Funcionario)
            {
                tipoEntidade = "funcionário";
                tipoEntidadePlural = "funcionários";
            }
            else if (veiculo.Pessoa is Data.Transportador)
            {
                tipoEntidade = "transportador";
                tipoEntidadePlural = "transportadores";
            }

            if (Util.IsNullOrTrimEmpty(tipoEntidade))
            {
                return true;
            }

            Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(veiculo.Placa +
                    (Util.IsNullOrTrimEmpty(veiculo.Marca) ? string.Empty : " - " + veiculo.Marca) +
                    "\r\n\r\nEsse veículo pertence a um " + tipoEntidade + " (" + veiculo.Pessoa.Codigo + " - " + veiculo.Pessoa.Nome +
                    ").\r\nNão é permitido fazer vendas para " + tipoEntidadePlural + " no caixa.", TiposMensagem.Alerta);

            return false;
        }

        public static Data.Cliente RecuperarPorId(int id)
        {
            return RecuperarPorId(id, false);
        }

        /// <summary>
        /// With recuperarTodosDados, it left-joins addresses with city and country, phones,
        /// e-mails, term and parameters, so that one query loads them all. Otherwise it uses the
        /// lighter search criteria shaped into a Cliente by FullAliasToBeanResultTransformer.
        /// Either way the id restriction is added last and a single Cliente, or null, is returned.
        /// </summary>
        public static Data.Cliente RecuperarPorId(int id, bool recuperarTodosDados)
        {
            ICriteria criteria = null; ;

            if (recuperarTodosDados)
            {
                criteria = Sistema.Sessao.CreateCriteria<Data.Cliente>()
                    .CreateAlias("Enderecos", "Enderecos", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                    .CreateAlias("Enderecos.Cidade", "Cidade", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                    .CreateAlias("Enderecos.Cidade.Pais", "Pais", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                    .CreateAlias("Telefones", "Telefones", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                    .CreateAlias("Emails", "Emails", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                    .CreateAlias("Prazo", "Prazo", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                    .CreateAlias("Parametros", "Paramentros", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            }
            else
            {
                criteria = obterCriteriaPesquisa(false).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Cliente)));
            }

            criteria.Add(Restrictions.IdEq(id));

            return criteria.UniqueResult<Data.Cliente>();
        }

        /// <summary>
        /// Returns the first non-restricted customer with this code, or null. The entity goes
        /// through DAO.UnproxyTree with the current session before it is handed back.
        /// </summary>
        public static Data.Cliente RecuperarPorCodigo(int codigo)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cliente>();
            criteria.Add(Restrictions.Eq("Codigo", codigo));
            criteria.Add(Restrictions.Eq("Restricao", false));
            criteria.SetMaxResults(1);

            IList<Data.Cliente> retorno = criteria.List<Data.Cliente>();
            if (retorno == null || retorno.Count == 0)
            {
                return null;
            }

            return DAO.UnproxyTree<Data.Cliente>(Sistema.Sessao, retorno[0]);
        }

        public static Data.Cliente RecuperarPorCodigoCartaFrete(int codigo)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cliente>();
            criteria.Add(Restrictions.Eq("Codigo", codigo));
            criteria.Add(Restrictions.Eq("Restricao", false));
            // Parameter id 12 is tested in the join condition, not in the WHERE. Customers without
            // that parameter still join but with a null Valor, so the Valor = "S" test below drops
            // them along with any customer whose value is not "S".
            criteria.CreateAlias("this.Parametros", "Parametros", NHibernate.SqlCommand.JoinType.LeftOuterJoin,
                    Restrictions.Eq("Parametros.ParametroAtributoLogico.Id", 12));
            criteria.Add(Restrictions.Eq("Parametros.Valor", "S"));
            criteria.SetMaxResults(1);

            IList<Data.Cliente> retorno = criteria.List<Data.Cliente>();
            if (retorno == null || retorno.Count == 0)
            {
                return null;
            }

            return DAO.UnproxyTree<Data.Cliente>(Sistema.Sessao, retorno[0]);
        }

        public static Data.Cliente RecuperarPorCPF_CNPJ(string cpf_cnpj)
        {
            return RecuperarPorCPF_CNPJ(cpf_cnpj, false);
        }

        /// <summary>
        /// The number is reduced with Util.ObterApenasNumeros before comparing with NumeroCPFCNPJ,
        /// so masked input such as "12.345.678/0001-90" still matches stored digits. Restricted
        /// customers count only when the flag is true.
        /// </summary>
        public static Data.Cliente RecuperarPorCPF_CNPJ(string cpf_cnpj, bool recuperarInclusiveClientesRestritos)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cliente>();
            criteria.Add(Restrictions.Eq("NumeroCPFCNPJ", Util.ObterApenasNumeros(cpf_cnpj)));
            if (!recuperarInclusiveClientesRestritos)
            {
                criteria.Add(Restrictions.Eq("Restricao", false));
            }
            criteria.SetMaxResults(1);

            IList<Data.Cliente> retorno = criteria.List<Data.Cliente>();
            if (retorno == null || retorno.Count == 0)
            {
                return null;
            }

            return DAO.UnproxyTree<Data.Cliente>(Sistema.Sessao, retorno[0]);
        }

        /// <summary>
        /// Builds and runs one SQL query for the customer lists. It returns one Cliente per
        /// pessoa_id, with only the fields the list needs. It returns null when the cashier cancels
        /// the name prompt or the query gives no list. Otherwise it returns a list, which may be
        /// empty. nomeFiltrado is set only when the prompt supplied the name.
        /// </summary>
        public static List<Data.Cliente> RecuperarTodosSelectDireto(List<int> idsParametrosDesejados,
            bool prazoAssociado, bool recuperarPJ, string nomeParaFiltrar, bool ordenacaoPorNomeFantasia,
            bool solicitarInformacaoParteNomeClienteCasoNecessario, out bool consultaCancelada, out string nomeFiltrado)
        {
            consultaCancelada = false;
            nomeFiltrado = string.Empty;
            // The base filter: classe 1, active, not restricted. Each extra condition starts with
            // " and", so the string can be appended directly after the "where" of the SQL below.
            string where = " cli.classe=1";
            where += " and cli.sn_ativo=1";
            where += " and cli.restricao=0";

            if (prazoAssociado)
            {
                where += " and p.prazo_id > 0";
            }

            // The PJ variant also requires a fantasy name that is not blank after trimming.
            // Together with the inner join on pessoa_pj added below, this keeps only legal
            // entities that have a usable fantasy name.
            if (recuperarPJ)
            {
                where += " and cli.tipo_pessoa = 'J'";
                where += " and TRIM(COALESCE(pj.nome_fantasia, '')) <> ''";
            }

            // With the large-customer-base setting on, no name given and the caller asking for it,
            // the cashier must type 3 to 20 characters. Cancelling returns null with consultaCancelada true, which callers
            // must tell apart from an empty result.
            if (solicitarInformacaoParteNomeClienteCasoNecessario && Util.IsNullOrTrimEmpty(nomeParaFiltrar) && Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes)
            {
                Data.Interfaces.RetornoComunicacaoUsuario retornoEntrada = Data.CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Consulta de Clientes", "Digite parte do nome do cliente desejado",
                    3, 20, true, false, string.Empty);

                if (retornoEntrada.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.OK)
                {
                    consultaCancelada = true;
                    return null;
                }

                // The status message is shown only after a name was entered, just before the query
                // runs.
                Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando clientes");

                nomeParaFiltrar = retornoEntrada.Conteudo.ToString();
                nomeFiltrado = nomeParaFiltrar;
            }

            // The name match is a contains match on the upper-cased column. It targets the fantasy
            // name for PJ lists and the name otherwise. The bound value is built further down.
            if (!Util.IsNullOrEmpty(nomeParaFiltrar))
            {
                if (recuperarPJ)
                {
                    where += " and UPPER(pj.nome_fantasia) like :nomeFiltro";
                }
                else
                {
                    where += " and UPPER(cli.nome) like :nomeFiltro";
                }
            }

            Util.GerarLog(TiposLog.Informativo, "Pesquisa de clientes - CP1");
            // This text goes into the ON clause of the left join on parameters, not into the
            // WHERE. It limits which parameter rows join, but never drops a customer. For example,
            // ids [5, 7] give "in (5,7)" and [5] gives "=5". A null or empty list joins every
            // parameter the person has.
            string whereIdsParametros = string.Empty;
            if (idsParametrosDesejados != null && idsParametrosDesejados.Count > 0)
            {
                if (idsParametrosDesejados.Count > 1)
                {
                    whereIdsParametros = "and prm.prm_atr_logico_id in (" + String.Join(",", idsParametrosDesejados) + ")";
                }
                else
                {
                    whereIdsParametros = "and prm.prm_atr_logico_id=" + idsParametrosDesejados[0].ToString();
                }
            }

            // Column positions matter, because the rows are read by index below. Positions 0 to 14
            // are fixed, with the CPF/CNPJ at 14, and the fantasy name is 15 only when {0} adds
            // it. {1} adds the pessoa_pj inner join for PJ lists, and {2} adds the parameter
            // filter.
            string sqlRetorno = string.Format(@"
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
                ", (recuperarPJ ? ",\r\npj.nome_fantasia" : string.Empty),
                (recuperarPJ ? "\r\ninner join pessoa_pj pj on pj.pessoa_id = cli.pessoa_id" : string.Empty),
                whereIdsParametros);

            string orderBy = string.Empty;

            // When OrdenacaoPosterior.cfg sits beside the executable, the SQL has no ORDER BY and
            // the sort happens in memory after the rows are grouped. Without the file, the
            // database sorts.
            if (!File.Exists(Path.Combine(Util.PastaExecutavel, "OrdenacaoPosterior.cfg")))
            {
                if (ordenacaoPorNomeFantasia)
                {
                    orderBy = " order by pj.nome_fantasia";
                }
                else
                {
                    orderBy = " order by cli.nome";
                }
            }

            sqlRetorno = sqlRetorno + where + orderBy;
            Util.GerarLog(TiposLog.Informativo, "Pesquisa de clientes - CP2");
            ISQLQuery sqlQuery = Sistema.Sessao.CreateSQLQuery(sqlRetorno);
            if (!Util.IsNullOrEmpty(nomeParaFiltrar))
            {
                // For example, "ana" binds as "%ANA%", matching the text anywhere in the
                // upper-cased name.
                sqlQuery.SetString("nomeFiltro", "%" + nomeParaFiltrar.ToUpper() + "%");
            }
            Util.GerarLog(TiposLog.Informativo, "Pesquisa de clientes - CP3");

            IList lista = sqlQuery.List();
            Util.GerarLog(TiposLog.Informativo, "Pesquisa de clientes - CP4");

            // Each customer can come back on several rows, one per address and joined parameter
            // combination. The dictionary keyed by pessoa_id merges them into a single Cliente.
            Dictionary<int, Data.Cliente> dicClientes = new Dictionary<int, Data.Cliente>();

            if (lista == null)
            {
                return null;
            }

            foreach (Object[] obj in lista)
            {
                // A pessoa_id that is not returned as an int becomes 0. Every such row then merges
                // into one entry under key 0.
                int clienteId = (obj[0] as int?).GetValueOrDefault();
                Data.Cliente cli = null;
                if (dicClientes.ContainsKey(clienteId))
                {
                    cli = dicClientes[clienteId];
                }

                if (cli == null)
                {
                    cli = new Data.Cliente();
                    ((Data.Pessoa)cli).Id = clienteId;
                    ((Data.Pessoa)cli).Codigo = (obj[1] as int?).GetValueOrDefault();
                    ((Data.Pessoa)cli).Nome = obj[2] as string;
                    ((Data.Pessoa)cli).NumeroCPFCNPJ = obj[14] as string;

                    // The first row always adds an address, even when the left join found none. In
                    // that case the Endereco has a null type and a city with null name and UF.
                    Data.Endereco endereco = new Data.Endereco();
                    endereco.TipoEndereco = obj[3] as string;
                    endereco.Cidade = new Data.Cidade();
                    endereco.Cidade.Nome = obj[4] as string;
                    endereco.Cidade.UF = obj[5] as string;
                    ((Data.Pessoa)cli).Enderecos.Add(endereco);


                    // Term, credit position and fantasy name are read from the first row of each
                    // customer only. A zero or missing id means the joined row was absent, and the
                    // object stays unset.
                    int prazoId = (obj[6] as int?).GetValueOrDefault();
                    if (prazoId > 0)
                    {
                        ((Data.Pessoa)cli).Prazo = new Data.Prazo();
                        ((Data.Pessoa)cli).Prazo.Id = prazoId;
                        ((Data.Pessoa)cli).Prazo.Descricao = obj[7] as string;
                    }

                    int idParametro = (obj[9] as int?).GetValueOrDefault();
                    if (idParametro > 0)
                    {
                        ((Data.Pessoa)cli).Parametros.Add(new Data.ValorParametroPessoa { Valor = obj[8] as string, ParametroAtributoLogico = new Data.ParametroAtributoLogico { Id = idParametro } });
                    }

                    int idPosicaoCredito = (obj[10] as int?).GetValueOrDefault();
                    if (idPosicaoCredito > 0)
                    {
                        Data.PosicaoCredito posicaoCredito = new Data.PosicaoCredito();
                        posicaoCredito.Id = idPosicaoCredito;
                        posicaoCredito.SaldoCreditoNotasPrazo = (obj[11] as double?).GetValueOrDefault();
                        // A null due date becomes DateTime.MinValue and null balances become 0, so
                        // a credit position with missing values still shows up as an object.
                        posicaoCredito.DataVencimentoNotaMaisAntiga = (obj[12] as DateTime?).GetValueOrDefault();
                        posicaoCredito.SaldoCreditoCheques = (obj[13] as double?).GetValueOrDefault();
                        ((Data.Pessoa)cli).PosicaoCredito = posicaoCredito;
                    }

                    if (recuperarPJ)
                    {
                        string nomeFantasia = obj[15] as string;
                        if (!Util.IsNullOrEmpty(nomeFantasia))
                        {
                            ((Data.Pessoa)cli).Juridica = new Data.PessoaJuridica { NomeFantasia = nomeFantasia };
                        }
                    }

                    dicClientes.Add(clienteId, cli);
                }
                else
                {
                    //os dados da tabela endereco vêm 2 vezes, pois a tabela tem a coluna "tipo_endereco"
                    var tipoEndereco = obj[3] as string;
                    // A later row adds an address only if that address type has not been seen yet
                    // for the customer. This removes repeats produced by the parameter join.
                    if (!((Data.Pessoa)cli).Enderecos.Any() || ((Data.Pessoa)cli).Enderecos.FirstOrDefault(e => e.TipoEndereco == tipoEndereco) == null)
                    {
                        Data.Endereco endereco = new Data.Endereco();
                        endereco.TipoEndereco = tipoEndereco;
                        endereco.Cidade = new Data.Cidade();
                        endereco.Cidade.Nome = obj[4] as string;
                        endereco.Cidade.UF = obj[5] as string;
                        ((Data.Pessoa)cli).Enderecos.Add(endereco);
                    }

                    // A row with no parameter yields id 0 here. As in the first-row branch, 0 is
                    // filtered out.
                    int idParametro = (obj[9] as int?).GetValueOrDefault();
                    // A parameter is added once per ParametroAtributoLogico id, whatever the
                    // address row it came with.
                    if (idParametro > 0 && (!((Data.Pessoa)cli).Parametros.Any() || ((Data.Pessoa)cli).Parametros.FirstOrDefault(v => v.ParametroAtributoLogico.Id == idParametro) == null))
                    {
                        ((Data.Pessoa)cli).Parametros.Add(new Data.ValorParametroPessoa { Valor = obj[8] as string, ParametroAtributoLogico = new Data.ParametroAtributoLogico { Id = idParametro } });
                    }
                }
            }

            // The raw rows and the dictionary are cleared as soon as the result list is built, so
            // large customer bases are not held twice in memory.
            lista.Clear();
            lista = null;

            Util.GerarLog(TiposLog.Informativo, "Pesquisa de clientes - CP5");

            List<Data.Cliente> retorno;

            // The same file check as for the SQL, applied in reverse. In-memory sorting by
            // NomeFantasia or Nome happens only when the SQL left the order out. Without the file,
            // Values is listed with no sort applied here.
            if (File.Exists(Path.Combine(Util.PastaExecutavel, "OrdenacaoPosterior.cfg")))
            {
                Util.GerarLog(TiposLog.Informativo, "Pesquisa de clientes - Ordenação por código");

                if (ordenacaoPorNomeFantasia)
                {
                    retorno = dicClientes.Values.OrderBy(c => c.NomeFantasia).ToList();
                }
                else
                {
                    retorno = dicClientes.Values.OrderBy(c => c.Nome).ToList();
                }
            }
            else
            {
                retorno = dicClientes.Values.ToList();
            }

            Util.GerarLog(TiposLog.Informativo, "Pesquisa de clientes - CP6");

            dicClientes.Clear();
            dicClientes = null;

            Util.GerarLog(TiposLog.Informativo, "Pesquisa de clientes - CP7");

            return retorno;
        }

        public static List<Data.Cliente> RecuperarTodosParaServicoPreContas()
        {
            // Passes an empty parameter id list instead of the null used by the one-argument
            // overload below. It keeps only active, non-restricted customers and returns every
            // match without a name filter or prompt.
            ICriteria criteria = obterCriteriaPesquisa(false, new List<int> { }).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Cliente)));
            criteria.Add(Restrictions.Eq("Ativo", true));
            criteria.Add(Restrictions.Eq("Restricao", false));

            return criteria.List<Data.Cliente>().ToList();
        }

        public static List<Data.Cliente> RecuperarTodos(List<int> idsParametrosDesejados,
            bool solicitarInformacaoParteNomeClienteCasoNecessario, out bool consultaCancelada, out string nomeFiltrado)
        {
            // Lists all customers with no extra filter, sorted by name. A cancelled prompt, a
            // missing list and an empty list all become null here, so consultaCancelada is the
            // only way for callers to tell a cancel apart.
            List<Data.Cliente> retorno = RecuperarTodosSelectDireto(idsParametrosDesejados, false, false, null, false, solicitarInformacaoParteNomeClienteCasoNecessario,
                out consultaCancelada, out nomeFiltrado);
            if (retorno == null || retorno.Count == 0)
            {
                return null;
            }

            return retorno;
        }

        public static List<Data.Cliente> RecuperarTodosComPrazoAssociado(List<int> idsParametrosDesejados,
            bool solicitarInformacaoParteNomeClienteCasoNecessario, out bool consultaCancelada, out string nomeFiltrado)
        {
            // Same as RecuperarTodos, but it adds prazo_id > 0, so only customers with a payment
            // term are listed. Empty still becomes null.
            List<Data.Cliente> retorno = RecuperarTodosSelectDireto(idsParametrosDesejados, true, false, null, false, solicitarInformacaoParteNomeClienteCasoNecessario,
                out consultaCancelada, out nomeFiltrado);
            if (retorno == null || retorno.Count == 0)
            {
                return null;
            }

            return retorno;
        }

        public static List<Data.Cliente> RecuperarTodosPJ(List<int> idsParametrosDesejados,
            bool solicitarInformacaoParteNomeClienteCasoNecessario, out bool consultaCancelada, out string nomeFiltrado)
        {
            // Lists legal entities with a non-blank fantasy name, filtered and ordered by fantasy
            // name. Empty still becomes null.
            List<Data.Cliente> retorno = RecuperarTodosSelectDireto(idsParametrosDesejados, false, true, null, true, solicitarInformacaoParteNomeClienteCasoNecessario,
                out consultaCancelada, out nomeFiltrado);
            if (retorno == null || retorno.Count == 0)
            {
                return null;
            }

            return retorno;
        }

        public static List<Data.Cliente> RecuperarPorNome(string inicioNome, List<int> idsParametrosDesejados,
            bool solicitarInformacaoParteNomeClienteCasoNecessario, out bool consultaCancelada, out string nomeFiltrado)
        {
            // A non-empty inicioNome skips the prompt and is matched anywhere in the name, not
            // just at the start. A null or empty one behaves like RecuperarTodos, prompt included.
            List<Data.Cliente> retorno = RecuperarTodosSelectDireto(idsParametrosDesejados, false, false, inicioNome, false,
                solicitarInformacaoParteNomeClienteCasoNecessario, out consultaCancelada, out nomeFiltrado);
            if (retorno == null || retorno.Count == 0)
            {
                return null;
            }

            return retorno;
        }

        /// <summary>
        /// Passes null for the parameter id list, unlike RecuperarTodosParaServicoPreContas, which
        /// passes an empty list.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa(bool recuperarPJ)
        {
            return obterCriteriaPesquisa(recuperarPJ, null);
        }
    }
}
