/*
 * Loads Conveniado records through the NHibernate session Sistema.Sessao and lets the user pick
 * one. Lookups by code or by id skip records with Restricao set and pass the hit to
 * DAO.UnproxyTree before returning it. The name, all and PJ lookups are thin wrappers over
 * RecuperarTodosSelectDireto. That method builds one native SQL query joining credit position,
 * term, address, city and parameter rows, then folds the several rows returned per person into one
 * object per pessoa_id. SolicitarSelecaoConveniado feeds that list into a selection grid and
 * returns the chosen record or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Conveniado.
    /// </summary>
    public class Conveniado
    {
        /// <summary>
        /// Recupera conveniado pelo código dele.
        /// </summary>
        /// <param name="codigo">Código (número) do conveniado.</param>
        /// <returns>Objeto conveniado.</returns>
        public static Data.Conveniado RecuperarPorCodigo(int codigo)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Conveniado>();
            criteria.Add(Restrictions.Eq("Codigo", codigo));
            // A restricted record is treated the same as a missing code, and the caller gets null.
            criteria.Add(Restrictions.Eq("Restricao", false));
            // With no order set, if several records share the code, the one returned is whichever
            // row the database yields first.
            criteria.SetMaxResults(1);

            IList<Data.Conveniado> conveniados = criteria.List<Data.Conveniado>();

            // An empty result returns null before the unproxy step runs.
            if (conveniados == null || conveniados.Count == 0)
                return null;

            return DAO.UnproxyTree<Data.Conveniado>(Sistema.Sessao, conveniados[0], 5);
        }

        /// <summary>
        /// Recupera conveniado pelo ID do conveniado.
        /// </summary>
        /// <param name="id">ID do conveniado.</param>
        /// <returns>Objeto conveniado.</returns>
        public static Data.Conveniado RecuperarPorId(int id)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Conveniado>();
            criteria.Add(Restrictions.IdEq(id));
            criteria.Add(Restrictions.Eq("Restricao", false));
            // SetMaxResults(1) keeps UniqueResult from failing when more than one row could match;
            // a restricted or unknown id yields null.
            criteria.SetMaxResults(1);

            Data.Conveniado conveniado = criteria.UniqueResult<Data.Conveniado>();

            if (conveniado == null)
                return null;

            return DAO.UnproxyTree<Data.Conveniado>(Sistema.Sessao, conveniado, 5);
        }

        /// <summary>
        /// Recupera os dados da pessoa conveniadora para um determinado conveniado.
        /// Esta função recupera somente as propriedades da pessoa que são usadas em documentos e prevendas.
        /// </summary>
        /// <param name="conveniado">Conveniado.</param>
        /// <returns>Objeto pessoa.</returns>
        public static Data.Pessoa RecuperarConveniador(Data.Conveniado conveniado)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Pessoa>();

            // conveniado and its Conveniador must both be non-null, or this line throws
            // NullReferenceException.
            criteria.Add(Restrictions.Eq("Id", conveniado.Conveniador.Id));
            criteria.Add(Restrictions.Eq("Restricao", false));

            return DAO.UnproxyTree<Data.Pessoa>(criteria.UniqueResult<Data.Pessoa>());
        }

        /// <summary>
        /// Recupera conveniado pelo nome.
        /// </summary>
        /// <param name="conveniador">Conveniador.</param>
        /// <param name="parteNome">Parte do nome do conveniado para filtrar.</param>
        /// <param name="idsParametrosDesejados">IDs dos parâmetros a recuperar.</param>
        /// <returns>Lista de conveniados.</returns>
        public static List<Data.Conveniado> RecuperarPorNome(Data.Pessoa conveniador, string parteNome, List<int> idsParametrosDesejados)
        {
            // Name filter only: no PJ restriction, ordered by conv.nome.
            return RecuperarTodosSelectDireto(conveniador, idsParametrosDesejados, false, parteNome, false);
        }

        /// <summary>
        /// Recupera todos os conveniados Pessoa Jurídica no sistema.
        /// </summary>
        /// <param name="conveniador">Conveniador.</param>
        /// <param name="idsParametrosDesejados">IDs dos parâmetros a recuperar.</param>
        /// <returns>Lista de conveniados.</returns>
        public static List<Data.Conveniado> RecuperarTodosPJ(Data.Pessoa conveniador, List<int> idsParametrosDesejados)
        {
            // PJ only, requiring a non-blank nome_fantasia, and ordered by that name; no name
            // filter.
            return RecuperarTodosSelectDireto(conveniador, idsParametrosDesejados, true, null, true);
        }

        /// <summary>
        /// Recupera todos os conveniados no sistema.
        /// </summary>
        /// <param name="conveniador">Conveniador.</param>
        /// <param name="idsParametrosDesejados">IDs dos parâmetros a recuperar.</param>
        /// <returns>Lista de conveniados.</returns>
        public static List<Data.Conveniado> RecuperarTodos(Data.Pessoa conveniador, List<int> idsParametrosDesejados)
        {
            // Every active, unrestricted record, ordered by conv.nome.
            return RecuperarTodosSelectDireto(conveniador, idsParametrosDesejados, false, null, false);
        }

        /// <summary>
        /// Recupera todos os conveniados no sistema.
        /// </summary>
        /// <param name="conveniador">Conveniador.</param>
        /// <param name="idsParametrosDesejados">IDs dos parâmetros a recuperar.</param>
        /// <param name="recuperarPJ">Recupera somente conveniados Pessoa Jurídica.</param>
        /// <param name="nomeParaFiltrar">Parte do nome do conveniado para filtrar.</param>
        /// <param name="ordenacaoPorNomeFantasia">Ordena pelo nome fantasia.</param>
        /// <returns>Lista de conveniados.</returns>
        public static List<Data.Conveniado> RecuperarTodosSelectDireto(Data.Pessoa conveniador, List<int> idsParametrosDesejados, bool recuperarPJ, string nomeParaFiltrar, bool ordenacaoPorNomeFantasia)
        {            
            // Always applied: classe=4, active and unrestricted; the string starts with a space
            // because it is appended directly after the "where" keyword.
            string clausulaWhere = " conv.classe=4";

            clausulaWhere += " and conv.sn_ativo=1";
            clausulaWhere +=" and conv.restricao=0";

            // These conditions use the pj alias, which the query joins only when recuperarPJ is
            // true, so the two must change together.
            if(recuperarPJ)
            {
                clausulaWhere += " and conv.tipo_pessoa = 'J'";
                clausulaWhere += " and TRIM(COALESCE(pj.nome_fantasia, '')) <> ''";
            }

            // The same IsNullOrEmpty test guards the bind at 369, so :nomeFiltro is bound exactly
            // when the clause references it.
            if (!Util.IsNullOrEmpty(nomeParaFiltrar))
            {
                clausulaWhere += " and UPPER(conv.nome) like :nomeFiltro";
            }

            // The CP1 to CP7 entries mark in the log how far this method has progressed.
            Util.GerarLog(TiposLog.LogSimples, "Pesquisa de conveniados - CP1");

            string clausulaJoinStringParameters = string.Empty;

            // The ids go into the ON clause of the left join on PRM_ATR_LOGICO_PESSOA. A person
            // with none of the listed parameters is still returned, just without parameter data.
            // For example, [3, 7] gives "in (3,7)" and [5] gives "=5". A null or empty list adds
            // no filter, so every parameter row is joined.
            if (idsParametrosDesejados != null && idsParametrosDesejados.Count > 0)
            {
                if (idsParametrosDesejados.Count > 1)
                    clausulaJoinStringParameters = "and prm.prm_atr_logico_id in (" + string.Join(",", idsParametrosDesejados) + ")";
                else
                    clausulaJoinStringParameters = "and prm.prm_atr_logico_id=" + idsParametrosDesejados[0].ToString();
            }

            string clausulaJoinConveniador = string.Empty;

            // A null conveniador or an Id of 0 or less adds no conveniador join and leaves the
            // results unrestricted by conveniador.
            if (conveniador != null && conveniador.Id > 0)
            {
                // Este join é para exigir que o conveniador seja informado nos conveniados (evita que conveniado de outra pessoa seja retornado)
                clausulaJoinConveniador = @"
                " + string.Format("inner join conveniado conv2 on (conv2.pessoa_id = conv.pessoa_id and conv2.conveniador_id = {0})", conveniador.Id);
            }

            // The placeholders are {0} the nome_fantasia column, {1} the pessoa_pj join, {2} the
            // parameter filter and {3} the conveniador join. The select list fixes the row indexes
            // read below: 0 to 14 always, and 15 for nome_fantasia in PJ mode only. Reordering
            // these columns means updating every row[n].
            string sql = string.Format(@"
                select conv.pessoa_id, conv.codigo, conv.nome,
                e.tipo_endereco, c.nome as cidade, c.uf,
                p.prazo_id, p.descricao,
                prm.VALOR as valorPrm, prm.PRM_ATR_LOGICO_ID as idPrm,
                pos.posicao_credito_id,
                pos.saldo_credito_nota_prazo,
                pos.dat_venc_nota_mais_antiga,
                pos.saldo_credito_cheques,
                conv.NUM_CPF_CNPJ{0}
                from pessoa conv{3}
                left outer join POSICAO_CREDITO pos on conv.pessoa_id = pos.posicao_credito_id
                left outer join prazo p on p.prazo_id = conv.prazo_id{1}
                left outer join endereco e on e.pessoa_id = conv.pessoa_id
                left outer join cidade c on c.cidade_id = e.cidade_id
                left outer join PRM_ATR_LOGICO_PESSOA prm on prm.pessoa_id = conv.pessoa_id {2}
                where
                ", (recuperarPJ? ",\r\npj.nome_fantasia" : string.Empty), (recuperarPJ ? "\r\nleft outer join pessoa_pj pj on pj.pessoa_id = conv.pessoa_id" : string.Empty), clausulaJoinStringParameters, clausulaJoinConveniador);

            string ordenacaoPesquisa = string.Empty;

            // Ordering by pj.nome_fantasia requires recuperarPJ to be true as well, since pj is
            // joined only then; RecuperarTodosPJ passes both as true.
            if (ordenacaoPorNomeFantasia)            
                ordenacaoPesquisa = " order by pj.nome_fantasia";            
            else
                ordenacaoPesquisa = " order by conv.nome";

            sql += clausulaWhere + ordenacaoPesquisa;

            Util.GerarLog(TiposLog.LogSimples, "Pesquisa de conveniados - CP2");

            ISQLQuery query = Sistema.Sessao.CreateSQLQuery(sql);

            // For example, "ana" binds "%ANA%" against UPPER(conv.nome), which gives a
            // case-insensitive substring match.
            if (!Util.IsNullOrEmpty(nomeParaFiltrar))
                query.SetString("nomeFiltro", "%" + nomeParaFiltrar.ToUpper() + "%");

            Util.GerarLog(TiposLog.LogSimples, "Pesquisa de conveniados - CP3");
            // Because of the outer joins, each person can come back as several rows, one for each
            // combination of address and parameter.
            System.Collections.IList result = query.List();

            Util.GerarLog(TiposLog.LogSimples, "Pesquisa de conveniados - CP4");

            // The dictionary is keyed by pessoa_id and merges those repeated rows into a single
            // Conveniado.
            Dictionary<int, Data.Conveniado> dict = new Dictionary<int, Melnorel.RenlaZa.Data.Conveniado>();

            if (result == null)
                return null;

            foreach (object[] row in result)
            {
                // A null pessoa_id becomes 0, so any such rows are grouped under key 0.
                int pessoaId = (row[0] as int?).GetValueOrDefault();

                Data.Conveniado conveniado = null;

                if (dict.ContainsKey(pessoaId))
                    conveniado = dict[pessoaId];

                if (conveniado == null)
                {
                    conveniado = new Data.Conveniado();

                    conveniado.Id = pessoaId;
                    conveniado.Codigo = (row[1] as int?).GetValueOrDefault();
                    conveniado.Nome = row[2] as string;
                    // CPF/CNPJ is the fifteenth column, index 14, after the credit-position
                    // columns.
                    conveniado.NumeroCPFCNPJ = row[14] as string;

                    Data.Endereco end = new Endereco();
                    end.TipoEndereco = row[3] as string;
                    end.Cidade = new Cidade() { Nome = row[4] as string, UF = row[5] as string };

                    // The first row's address is always added, even when the left join found no
                    // address; its type, city name and UF are then null.
                    conveniado.Enderecos.Add(end);

                    int prazoId = (row[6] as int?).GetValueOrDefault();

                    // A null prazo_id from the left join reads as 0, and no Prazo is built for it.
                    if (prazoId > 0)
                    {
                        conveniado.Prazo = new Prazo();
                        conveniado.Prazo.Id = prazoId;
                        conveniado.Prazo.Descricao = row[7] as string;
                    }

                    int idPrm = (row[9] as int?).GetValueOrDefault();
                    if (idPrm > 0)
                        conveniado.Parametros.Add(new ValorParametroPessoa { Valor = row[8] as string, ParametroAtributoLogico = new ParametroAtributoLogico() { Id = idPrm } });

                    int posicaoId = (row[10] as int?).GetValueOrDefault();
                    // When a credit position exists, its null balances become 0 and a null due
                    // date becomes default(DateTime).
                    if (posicaoId > 0)
                    {
                        PosicaoCredito posicao = new PosicaoCredito();
                        posicao.Id = posicaoId;
                        posicao.SaldoCreditoNotasPrazo = (row[11] as double?).GetValueOrDefault();
                        posicao.DataVencimentoNotaMaisAntiga = (row[12] as DateTime?).GetValueOrDefault();
                        posicao.SaldoCreditoCheques = (row[13] as double?).GetValueOrDefault();

                        conveniado.PosicaoCredito = posicao;
                    }

                    // Embora a coluna "nome_fantasia" seja retornada em situações nas quais a pessoa conveniada não seja Pessoa Jurídica (pode ser nulo nestes casos)
                    // Salvaguandamos a ocasião em que realmente se trata de uma Pesssoa Jurídica para não trazer descnecessariamente informações de pessoa inexistentes.
                    if (recuperarPJ)
                    {
                        // Index 15 exists only when the PJ column was selected, which is why this
                        // read sits inside the recuperarPJ check.
                        string nomeFantasia = row[15] as string;

                        if(!Util.IsNullOrEmpty(nomeFantasia))
                            conveniado.Juridica = new PessoaJuridica() { NomeFantasia = nomeFantasia };
                    }

                    dict.Add(pessoaId, conveniado);
                }
                else
                {
                    string tipoEndereco = row[3] as string;

                    // A later row adds its address only if no address of the same TipoEndereco
                    // exists yet. With two addresses of one type, only the first one seen is kept.
                    if (conveniado.Enderecos.Count == 0 || conveniado.Enderecos.Where(e => e.TipoEndereco == tipoEndereco).FirstOrDefault() == null)
                    {
                        Data.Endereco end = new Endereco();
                        end.TipoEndereco = tipoEndereco;
                        end.Cidade = new Cidade() { Nome = row[4] as string, UF = row[5] as string };

                        conveniado.Enderecos.Add(end);
                    }

                    // A row with no parameter gives Id 0, and such a row adds no
                    // ValorParametroPessoa, as in the first-row branch.
                    int idParametro = (row[9] as int?).GetValueOrDefault();
                    // Each parameter is repeated once per address row, so an id already present is
                    // skipped.
                    if (idParametro > 0 && (conveniado.Parametros.Count == 0 || conveniado.Parametros.Where(v => v.ParametroAtributoLogico.Id == idParametro).FirstOrDefault() == null))
                        conveniado.Parametros.Add(new ValorParametroPessoa { Valor = row[8] as string, ParametroAtributoLogico = new ParametroAtributoLogico() { Id = idParametro } });
                }
            }

            result.Clear();
            result = null;
            Util.GerarLog(TiposLog.LogSimples, "Pesquisa de conveniados - CP5");

            // The list takes the order in which dict.Values is enumerated, and Dictionary does not
            // document that order.
            List<Data.Conveniado> conveniados = dict.Values.ToList();

            Util.GerarLog(TiposLog.LogSimples, "Pesquisa de conveniados - CP6");

            dict.Clear();
            dict = null;

            Util.GerarLog(TiposLog.LogSimples, "Pesquisa de conveniados - CP7");
            // When the query returns no rows, the result is an empty list rather than null.
            return conveniados;
        }

        /// <summary>
        /// Solicita ao usuário a seleção de um conveniado pelo nome.
        /// </summary>
        /// <param name="conveniador">Conveniador.</param>
        public static Data.Conveniado SolicitarSelecaoConveniado(Data.Pessoa conveniador)
        {
            List<Data.Conveniado> conveniados = RecuperarTodos(conveniador, Data.CacheDados.IDsParametrosClientePesquisa);

            List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();

            // Each Propriedade is a property path on Data.Conveniado, so renaming those members
            // means updating these strings.
            colunas.Add(new ColunaGridSelecao() { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Numerico });
            colunas.Add(new ColunaGridSelecao() { Propriedade = "Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.Texto });
            colunas.Add(new ColunaGridSelecao() { Propriedade = "EnderecoPrincipal.Cidade.Nome", Descricao = "Cidade", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.Texto });
            colunas.Add(new ColunaGridSelecao() { Propriedade = "EnderecoPrincipal.Cidade.UF", Descricao = "UF", LarguraMinima = 23, TipoCampo = TiposCampoPesquisa.Texto });
            colunas.Add(new ColunaGridSelecao() { Propriedade = "ValorMenorLimiteCredito", Descricao = "Limite", LarguraMinima = 70, TipoCampo = TiposCampoPesquisa.Monetario });

            string sTituloSelecao = string.Format("{0} - {1}\r\nSelecione o conveniado referente a esse conveniador", conveniador.Codigo, conveniador.Nome);

            var selecionado = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa("Conveniados", colunas, conveniados, sTituloSelecao, 1, false, null, false, "dataGridRowStyleClientes");
            // Any outcome other than Sucesso returns null, and so does content that is not a
            // Data.Conveniado.
            if (selecionado.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                return selecionado.Conteudo as Data.Conveniado;

            return null;
        }
    }
}
