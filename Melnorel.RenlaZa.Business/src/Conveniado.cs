/*
 * Loads affiliated customers (conveniados) and their sponsoring person. Lookups by code or id use
 * criteria and unproxied entities, while list searches go through RecuperarTodosSelectDireto,
 * which runs hand-built SQL for speed. That query returns one row per combination of a person's
 * addresses and parameter values, and the method folds these rows into one Data.Conveniado per
 * person, with term, credit position and optional trade name. RecuperarPorNome, RecuperarTodosPJ
 * and RecuperarTodos are fixed presets of it, and SolicitarSelecaoConveniado shows the full list
 * in a selection grid and returns the row the operator picks.
 */
#region Uses

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using FirebirdSql.Data.FirebirdClient;

#endregion

namespace Melnorel.RenlaZa.Business
{
    public class Conveniado
    {
        /// <summary>
        /// Restricted persons are excluded. When several rows share a code, the first row returned
        /// is taken and unproxied with the session before it is returned.
        /// </summary>
        public static Data.Conveniado RecuperarPorCodigo(int codigo)
        {
            var crit = Sistema.Sessao.CreateCriteria<Data.Conveniado>();

            crit.Add(Restrictions.Eq("Codigo", codigo));
            crit.Add(Restrictions.Eq("Restricao", false));

            crit.SetMaxResults(1);

            IList<Data.Conveniado> result = crit.List<Data.Conveniado>();
            if (result == null || result.Count == 0)
                return null;

            return DAO.UnproxyTree<Data.Conveniado>(Sistema.Sessao, result[0], 5);
        }

        public static Data.Conveniado RecuperarPorId(int id)
        {
            var crit = Sistema.Sessao.CreateCriteria<Data.Conveniado>();

            crit.Add(Restrictions.IdEq(id));
            crit.Add(Restrictions.Eq("Restricao", false));

            crit.SetMaxResults(1);

            // SetMaxResults(1) means UniqueResult sees at most one row; a missing or restricted id
            // gives null.
            Data.Conveniado result = crit.UniqueResult<Data.Conveniado>();
            
            if (result == null)
                return null;

            return DAO.UnproxyTree<Data.Conveniado>(Sistema.Sessao, result, 5);
        }

        public static Data.Pessoa RecuperarConveniador(Data.Conveniado conveniado)
        {
            var crit = Sistema.Sessao.CreateCriteria<Data.Pessoa>();
            // Requires conveniado.Conveniador to be set, since its Id is read here; a restricted
            // sponsor gives null.
            crit.Add(Restrictions.Eq("Id", conveniado.Conveniador.Id));
            crit.Add(Restrictions.Eq("Restricao", false));

            return DAO.UnproxyTree<Data.Pessoa>(crit.UniqueResult<Data.Pessoa>());
        }

        public static List<Data.Conveniado> RecuperarPorNome(Data.Pessoa conveniador, string parteNome, List<int> idsParametrosDesejados)
        {
            // Name search over all persons, not only legal entities, ordered by name.
            return RecuperarTodosSelectDireto(conveniador, idsParametrosDesejados, false, parteNome, false);
        }

        public static List<Data.Conveniado> RecuperarTodosPJ(Data.Pessoa conveniador, List<int> idsParametrosDesejados)
        {
            // Legal entities with a non-blank trade name only, ordered by trade name.
            return RecuperarTodosSelectDireto(conveniador, idsParametrosDesejados, true, null, true);
        }

        public static List<Data.Conveniado> RecuperarTodos(Data.Pessoa conveniador, List<int> idsParametrosDesejados)
        {
            return RecuperarTodosSelectDireto(conveniador, idsParametrosDesejados, false, null, false);
        }

        public static List<Data.Conveniado> RecuperarTodosSelectDireto(Data.Pessoa conveniador, List<int> idsParametrosDesejados, 
                                                                   bool recuperarPJ, string nomeParaFiltrar, bool ordenacaoPorNomeFantasia)
        {
            // These class, active and restriction filters always apply, whatever the arguments.
            string condicoes = " conv.classe=4";
            condicoes += " and conv.sn_ativo=1";
            condicoes += " and conv.restricao=0";

            if (recuperarPJ)
            {
                condicoes += " and conv.tipo_pessoa = 'J'";
                condicoes += " and TRIM(COALESCE(pj.nome_fantasia, '')) <> ''";
            }

            if (!Util.IsNullOrEmpty(nomeParaFiltrar))
            {
                // Case-insensitive containment: both sides are upper-cased, and the value is bound
                // as a parameter below.
                condicoes += " and UPPER(conv.nome) like :nomeParaFiltrar";
            }

            Util.GerarLog(TiposLog.Informacao,"Pesquisa de conveniados - CP1");

            // Montar query direta para alta performance
            NHibernate.ISQLQuery query;

            string condicoesIdsParametrosDesejados = string.Empty;
            // The ids go into the LEFT JOIN condition, not the WHERE clause, so persons with none
            // of these parameters are still returned with null parameter columns. One id uses "=",
            // several use "in (...)".
            if (idsParametrosDesejados != null && idsParametrosDesejados.Count > 0)
            {
                if (idsParametrosDesejados.Count > 1)
                    condicoesIdsParametrosDesejados = "and prm.prm_atr_logico_id in (" + string.Join(",", idsParametrosDesejados) + ")";
                else
                    condicoesIdsParametrosDesejados = "and prm.prm_atr_logico_id=" + idsParametrosDesejados[0].ToString();
            } 
            string conv2 = string.Empty;
            if (conveniador!=null && conveniador.Id>0)
            {
                // The inner join keeps only persons linked to this sponsor; a null sponsor or Id
                // <= 0 lists persons of every sponsor.
                conv2 = @"
                " + string.Format(@"inner join conveniado conv2 on (conv2.pessoa_id = conv.pessoa_id and conv2.conveniador_id = {0})", conveniador.Id);
            }
            // {0} adds pj.nome_fantasia as column 15, {1} adds the pessoa_pj join, {2} the
            // parameter-id filter and {3} the sponsor join. The reader below depends on this
            // column order (0 pessoa_id … 14 NUM_CPF_CNPJ).
            string s = string.Format(@"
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
                ", recuperarPJ ? @",
pj.nome_fantasia" : string.Empty, recuperarPJ ? @"
left outer join pessoa_pj pj on pj.pessoa_id = conv.pessoa_id" : string.Empty, condicoesIdsParametrosDesejados, conv2);

            string orderBy = string.Empty;
            // Ordering by pj.nome_fantasia needs the pessoa_pj join, which is present only when
            // recuperarPJ is true; the PJ preset passes both flags as true.
            if (ordenacaoPorNomeFantasia)
                orderBy = @" order by pj.nome_fantasia";
            else
                orderBy = @" order by conv.nome";

            s += condicoes + orderBy;

            Util.GerarLog(TiposLog.Informacao, "Pesquisa de conveniados - CP2");

            query = Sistema.Sessao.CreateSQLQuery(s);
            if (!Util.IsNullOrEmpty(nomeParaFiltrar))
                query.SetString("nomeParaFiltrar", "%" + nomeParaFiltrar.ToUpper() + "%");

            Util.GerarLog(TiposLog.Informacao, "Pesquisa de conveniados - CP3");
            IList resultado = query.List();
            query = null;

            Util.GerarLog(TiposLog.Informacao, "Pesquisa de conveniados - CP4");
            // Criar lista de conveniados
            Dictionary<int, Data.Conveniado> dicConveniados = new Dictionary<int, Data.Conveniado>();
            // A null result gives null, but an empty result gives an empty list.
            if (resultado != null)
            {
                foreach (object[] objs in resultado)
                {
                    // Rows repeat per join combination: a person with 2 addresses and 3 matching
                    // parameters yields 6 rows, all merged here under pessoa_id.
                    int codigoPessoa = (objs[0] as int?).GetValueOrDefault();

                    Data.Conveniado conv = null;

                    if (dicConveniados.ContainsKey(codigoPessoa))
                        conv = dicConveniados[codigoPessoa];

                    if (conv == null)
                    {
                        conv = new Data.Conveniado();
                        conv.Id = codigoPessoa;
                        conv.Codigo = (objs[1] as int?).GetValueOrDefault();
                        conv.Nome = objs[2] as string;
                        // Column 14 is NUM_CPF_CNPJ, the last column before the optional trade
                        // name.
                        conv.NumeroCPFCNPJ = objs[14] as string;

                        // Dados de endereco
                        Endereco end = new Endereco();
                        end.TipoEndereco = objs[3] as string;
                        end.Cidade = new Cidade();
                        end.Cidade.Nome = objs[4] as string;
                        end.Cidade.UF = objs[5] as string;

                        conv.Enderecos.Add(end);

                        // Dados de prazo
                        int idPrazo = (objs[6] as int?).GetValueOrDefault();
                        // A null term id reads as 0, so no Prazo is created.
                        if (idPrazo > 0)
                            conv.Prazo = new Prazo() { Id = idPrazo, Descricao = objs[7] as string };

                        // Dados de parâmetro
                        int idParametroPessoa = (objs[9] as int?).GetValueOrDefault();
                        // The first row adds its parameter value only when the row carries a
                        // parameter id.
                        if (idParametroPessoa > 0)
                            conv.Parametros.Add(new ValorParametroPessoa()
                            {
                                Valor = objs[8] as string,
                                ParametroAtributoLogico = new ParametroAtributoLogico()
                                {
                                    Id = idParametroPessoa
                                }
                            }
);
                        // Dados de posição de crédito
                        int idPosCred = (objs[10] as int?).GetValueOrDefault();
                        // The credit position is the same on every row of a person, so it is read
                        // once; null balances become 0 and a null due date becomes
                        // DateTime.MinValue.
                        if (idPosCred > 0)
                        {
                            conv.PosicaoCredito = new PosicaoCredito();
                            conv.PosicaoCredito.Id = idPosCred;
                            conv.PosicaoCredito.SaldoCreditoNotasPrazo = (objs[11] as double?).GetValueOrDefault();
                            conv.PosicaoCredito.DataVencimentoNotaMaisAntiga = (objs[12] as DateTime?).GetValueOrDefault();
                            conv.PosicaoCredito.SaldoCreditoCheques = (objs[13] as double?).GetValueOrDefault();
                        }

                        if (recuperarPJ)
                        {
                            // Column 15 exists only when recuperarPJ added it to the select.
                            string nomeFantasia = objs[15] as string;
                            if (!Util.IsNullOrEmpty(nomeFantasia))
                                conv.Juridica = new PessoaJuridica() { NomeFantasia = nomeFantasia };
                        }

                        // Adicionar ao dicionário
                        dicConveniados.Add(codigoPessoa, conv);
                    }
                    else
                    {
                        // Dados de endereco
                        string tipoEndereco = objs[3] as string;

                        // Addresses are kept one per type: a later row with an already-seen type,
                        // even with another city, is ignored.
                        if (conv.Enderecos.Count == 0 ||
                            conv.Enderecos.FirstOrDefault(e => e.TipoEndereco == tipoEndereco) == null)
                        {
                            Endereco end = new Endereco();
                            end.TipoEndereco = tipoEndereco;
                            end.Cidade = new Cidade();
                            end.Cidade.Nome = objs[4] as string;
                            end.Cidade.UF = objs[5] as string;

                            conv.Enderecos.Add(end);
                        }

                        // Dados de parâmetro
                        int idParametro = (objs[9] as int?).GetValueOrDefault();
                        // Adds a parameter value only for an id not yet held, so rows repeated for
                        // other addresses do not duplicate it.
                        if (idParametro > 0 && (conv.Parametros.Count == 0 ||
                            conv.Parametros.FirstOrDefault(v => v.ParametroAtributoLogico.Id == idParametro) == null))
                            conv.Parametros.Add(new ValorParametroPessoa()
                            {
                                Valor = objs[8] as string,
                                ParametroAtributoLogico = new ParametroAtributoLogico() { Id = idParametro }
                            });
                    }
                }

                // remover da memória
                resultado.Clear();
                resultado = null;

                Util.GerarLog(TiposLog.Informacao, "Pesquisa de conveniados - CP5");
                // One entry per person, taken from the dictionary values.
                List<Data.Conveniado> conveniados = new List<Data.Conveniado>(dicConveniados.Values);

                Util.GerarLog(TiposLog.Informacao, "Pesquisa de conveniados - CP6");
                dicConveniados.Clear();
                dicConveniados = null;

                Util.GerarLog(TiposLog.Informacao, "Pesquisa de conveniados - CP7");
                return conveniados;
            }

            return null;
        }

        public static Data.Conveniado SolicitarSelecaoConveniado(Data.Pessoa conveniador)
        {
            // Lists every active, unrestricted conveniado of this sponsor, with the client-search
            // parameters from CacheDados, and passes the list to the grid as is, even when it is
            // null.
            List<Data.Conveniado> result = RecuperarTodos(conveniador, CacheDados.IDsParametrosClientePesquisa);

            List<Data.Interfaces.ColunaGridSelecao> colunas = new List<Data.Interfaces.ColunaGridSelecao>();
            // Each Propriedade is a property path on Data.Conveniado that the grid reads for that
            // column.
            colunas.Add(new Data.Interfaces.ColunaGridSelecao() { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 50, TipoCampo = Data.Enum.TiposCampoPesquisa.Numerico });
            colunas.Add(new Data.Interfaces.ColunaGridSelecao() { Propriedade = "Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = Data.Enum.TiposCampoPesquisa.Texto });
            colunas.Add(new Data.Interfaces.ColunaGridSelecao() { Propriedade = "EnderecoPrincipal.Cidade.Nome", Descricao = "Cidade", LarguraMinima = 150, TipoCampo = Data.Enum.TiposCampoPesquisa.Texto });
            colunas.Add(new Data.Interfaces.ColunaGridSelecao() { Propriedade = "EnderecoPrincipal.Cidade.UF", Descricao = "UF", LarguraMinima = 23, TipoCampo = Data.Enum.TiposCampoPesquisa.Texto });
            colunas.Add(new Data.Interfaces.ColunaGridSelecao() { Propriedade = "ValorMenorLimiteCredito", Descricao = "Limite", LarguraMinima = 70, TipoCampo = Data.Enum.TiposCampoPesquisa.Moeda });

            // Uses conveniador.Codigo and Nome, so conveniador must not be null here, although
            // RecuperarTodos itself accepts null.
            string mensagem = string.Format("{0} - {1}\r\nSelecione o conveniado referente a esse conveniador", conveniador.Codigo, conveniador.Nome);
            Melnorel.RenlaZa.Data.Interfaces.RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa("Conveniados", colunas, result, mensagem, 1, false, null, false, "dataGridRowStyleClientes");
            // Any answer other than OK gives null, and so does content that is not a
            // Data.Conveniado.
            if (retorno.Resultado == Data.Interfaces.TiposRetornoComunicacaoUsuario.OK)
                return retorno.Conteudo as Data.Conveniado;

            return null;
        }
    }
}
