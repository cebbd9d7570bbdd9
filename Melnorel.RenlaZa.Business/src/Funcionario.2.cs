/*
 * Looks up employees through NHibernate criteria on the shared Sistema.Sessao and checks their
 * sales passwords or RFID cards. The list and search queries start from obterCriteriaPesquisa,
 * which projects only a few columns. FullAliasToBeanResultTransformer then maps those columns back
 * onto Data.Funcionario objects. The single-record lookups return whole entities passed through
 * DAO.UnproxyTree. Password checks compare the typed text with the SQL concatenation of the CODIGO
 * and SENHA_VENDA columns. ValidarIdentificacaoFuncionarioResponsavelFinalizacaoVenda reads
 * profile settings and the current sale, then calls SolicitarSenhaFuncionario, which prompts in a
 * loop until the password matches or the dialog is not confirmed.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public class Funcionario
    {
        /// <summary>
        /// Only active employees are returned, and because of the shared projection only Id, Ativo,
        /// Codigo and Nome are filled in.
        /// </summary>
        public static List<Data.Funcionario> RecuperarLista()
        {
            return obterCriteriaPesquisa()
                .Add(Restrictions.Eq("Ativo", true))
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Funcionario)))
                .List<Data.Funcionario>().ToList();
        }

        public static IList<Data.Funcionario> Recuperar(string texto)
        {
            // Text that parses as an integer is searched as a code. The literal "-1" equals the
            // fallback value, so it goes to the name branch.
            bool ehNumero = Util.ToInt32(texto, -1) != -1;

            IList<Data.Funcionario> funcionarios = null;

            var criteria = obterCriteriaPesquisa()

                               .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Funcionario)));

            if (ehNumero)
            {
                criteria.Add(Restrictions.Eq("Codigo", Util.ToInt32(texto)));
            }
            else
            {
                // Prefix match on the uppercased text, so "jo" becomes the pattern "JO%".
                criteria.Add(Restrictions.Like("Nome", texto.ToUpper(), MatchMode.Start));
            }

            funcionarios = criteria.List<Data.Funcionario>();

            // An empty result is turned into null, so callers must test for null rather than for
            // Count.
            if (funcionarios == null || funcionarios.Count == 0)
            {
                return null;
            }

            return funcionarios;
        }

        public static Data.Funcionario RecuperarPorSenha(string senha)
        {
            return RecuperarPorSenha(senha, null);
        }


        /// <summary>
        /// With null ids, no parameter join is made. An empty list left-joins every parameter. A
        /// non-empty list puts the id filter in the join condition, so the employee row still comes
        /// back when none of those parameters exist.
        /// </summary>
        public static Data.Funcionario RecuperarPorSenha(string senha, List<int> idsParametrosDesejados)
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.Funcionario>();

            var projecoes = new List<IProjection>();
            projecoes.Add(Data.Extensions.SetAlias("this.Id"));
            projecoes.Add(Data.Extensions.SetAlias("this.Codigo"));
            projecoes.Add(Data.Extensions.SetAlias("this.Nome"));
            projecoes.Add(Data.Extensions.SetAlias("this.Cargo"));
            projecoes.Add(Data.Extensions.SetAlias("this.Ativo"));
            projecoes.Add(Data.Extensions.SetAlias("this.Funcao"));
            projecoes.Add(Data.Extensions.SetAlias("this.SenhaVenda"));
            projecoes.Add(Data.Extensions.SetAlias("this.NivelAcesso"));

            if (idsParametrosDesejados != null)
            {
                if (idsParametrosDesejados.Count == 0)
                {
                    criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin);
                }
                else
                {
                    criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin, Restrictions.In("Parametros.ParametroAtributoLogico.Id", idsParametrosDesejados.ToArray()));
                }

                // The parameter columns are projected only when the join exists; otherwise the
                // aliases would not resolve.
                projecoes.Add(Data.Extensions.SetAlias("Parametros.Valor"));
                projecoes.Add(Data.Extensions.SetAlias("Parametros.ParametroAtributoLogico.Id"));
            }


            criteria.SetProjection(projecoes.ToArray());

            // The argument must be the employee code followed directly by the sales password, e.g.
            // code 12 and password 345 give "12345".
            criteria.Add(Expression.Sql("(CODIGO || SENHA_VENDA) = ?", senha, NHibernateUtil.String))
                                       .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Funcionario)));

            // Returns the first projected row, or null when nothing matches.
            return criteria.List<Data.Funcionario>().FirstOrDefault();
        }

        public static Data.Funcionario RecuperarPorId(int id)
        {
            // UniqueResult yields null for an unknown id.
            return DAO.UnproxyTree<Data.Funcionario>(Sistema.Sessao.CreateCriteria<Data.Funcionario>()
                .Add(Restrictions.IdEq(id))
                .UniqueResult<Data.Funcionario>());
        }

        public static Data.Funcionario RecuperarPorCPF(string cpf)
        {
            // SetMaxResults(1) keeps UniqueResult from failing when several rows share a CPF. No
            // ordering is set, so which of them comes back is not fixed.
            return DAO.UnproxyTree<Data.Funcionario>(Sistema.Sessao.CreateCriteria<Data.Funcionario>()
                .Add(Restrictions.Eq("NumeroCPFCNPJ", cpf))
                .SetMaxResults(1)
                .UniqueResult<Data.Funcionario>());
        }

        public static Data.Funcionario RecuperarPorCodigo(int codigo)
        {
            return DAO.UnproxyTree<Data.Funcionario>(Sistema.Sessao.CreateCriteria<Data.Funcionario>()
                .Add(Restrictions.Eq("Codigo", codigo))
                .SetMaxResults(1)
                .UniqueResult<Data.Funcionario>());
        }

        /// <summary>
        /// Callers add their own restrictions and result transformer to this projected criteria.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa()
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.Funcionario>();
            criteria.SetProjection(new IProjection[]
            {
                Data.Extensions.SetAlias("this.Id"),
                Data.Extensions.SetAlias("this.Ativo"),
                Data.Extensions.SetAlias("this.Codigo"),
                Data.Extensions.SetAlias("this.Nome")
            });

            return criteria;
        }

        public static Data.Funcionario SelecionarGridPesquisa(string titulo, string instrucao)
        {
            List<Data.Funcionario> lista = Funcionario.RecuperarLista();

            // A null or empty list shows a message and returns null without opening the grid.
            if (Util.IsNullOrEmpty(lista))
            {
                ComunicacaoUsuario.ApresentarMensagemOK("Não existem funcionários ativos.");
                return null;
            }

            List<ColunaGridSelecao> colunasGrid = new List<ColunaGridSelecao>();
            colunasGrid.Add(new ColunaGridSelecao() { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 45, TipoCampo = TiposCampoPesquisa.Numerico });
            colunasGrid.Add(new ColunaGridSelecao() { Propriedade = "Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.Alfanumerico });
            

            RetornoComunicacaoUsuario retorno = ComunicacaoUsuario.ApresentarGridSelecao(titulo, colunasGrid, lista, instrucao, true, 1, null);
            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
            {
                // Returns the selected employee; any other dialog result falls through to null.
                return retorno.Conteudo as Data.Funcionario;
            }

            return null;
        }

        /// <summary>
        /// Solicita senha de funcionário
        /// Quando permitido e houver leitor RFID, aceita também o cartão RFID do funcionário
        /// </summary>
        /// <param name="funcionario"></param>
        /// <param name="permitirIdentificacaoPorRFID"></param>
        /// <returns></returns>
        public static bool SolicitarSenhaFuncionario(Data.Funcionario funcionario, bool permitirIdentificacaoPorRFID)
        {
            
            bool repetir = false;
            bool senhaCorreta = false;

            // The loop repeats only after a rejected card or password. A dialog result other than
            // OK leaves the loop with senhaCorreta still false.
            do
            {
                repetir = false;
                RetornoComunicacaoUsuario retorno;

                if (permitirIdentificacaoPorRFID && Sistema.UtilizaLeitorRFID)
                {
                    retorno = ComunicacaoUsuario.SolicitarDigitacaoSenha("Senha ou RFID do funcionário",
                        string.Format("{0} - {1}\r\n\r\nDigite a senha do funcionário ou use\r\nseu cartão RFID", funcionario.Codigo, funcionario.Nome), false, 8, true);
                }
                else
                {
                    retorno = ComunicacaoUsuario.SolicitarDigitacaoSenha("Senha do funcionário",
                        string.Format("{0} - {1}\r\n\r\nDigite a senha do funcionário", funcionario.Codigo, funcionario.Nome), false, 8, false);
                }

                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {
                    // Input that comes from the RFID reader is prefixed with "RFID:". Replace
                    // strips every occurrence of that prefix before the card lookup.
                    string senha = retorno.Conteudo as string ?? string.Empty;

                    if (senha.StartsWith("RFID:"))
                    {
                        senha = senha.Replace("RFID:", string.Empty);

                        Data.Pessoa pessoa = CartaoMagnetico.RecuperarPessoaPorCartaoMagnetico(senha);
                        // The card is accepted only if it resolves to a Pessoa whose Id equals the
                        // employee's Id.
                        if (pessoa != null && pessoa.Id == funcionario.Id)
                        {
                            senhaCorreta = true;
                        }
                        else
                        {
                            ComunicacaoUsuario.ApresentarMensagemOK("Esse cartão não corresponde ao funcionário", TiposMensagem.Erro);
                            repetir = true;
                        }

                    }
                    else
                    {
                        // The count is restricted to this employee's Id, so a valid
                        // code-and-password pair belonging to someone else still counts zero. The
                        // text must be the code followed by the password.
                        int funcionariosConferidos = Sistema.Sessao.CreateCriteria<Data.Funcionario>()
                            .Add(Restrictions.IdEq(funcionario.Id))
                            .Add(Expression.Sql("(CODIGO || SENHA_VENDA) = ?", retorno.Conteudo as string, NHibernateUtil.String))
                            .SetProjection(Projections.RowCount())
                            .UniqueResult<int>();
                        if (funcionariosConferidos > 0)
                        {
                            senhaCorreta = true;
                        }
                        else
                        {
                            ComunicacaoUsuario.ApresentarMensagemOK("Senha inválida", TiposMensagem.Erro);
                            repetir = true;
                        }
                    }
                }
            }
            while (repetir);

            return senhaCorreta;

            

        }

        /// <summary>
        /// Representa dialogo de autenticação do funcionário responsável pela finalização da venda
        /// Verifica se o caixa iniciou a venda para então solicitar a senha do atendente responsável pela abertura da venda
        /// </summary>
        public static bool ValidarIdentificacaoFuncionarioResponsavelFinalizacaoVenda()
        {
            
            // A missing profile value is replaced by an empty string before conversion. Only a
            // value above zero activates the check.
            int codigoFuncionario = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CODIGO_FUNCIONARIO_OBRIGATORIO_INFORMAR_SENHA_PARA_FINALIZAR_VENDA) ?? string.Empty);
            if(codigoFuncionario > 0 && PDV.VendaAtual.Iniciada && PDV.VendaAtual.TipoVenda == TiposVenda.Venda
                        && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EXIGIR_IDENTIFICACAO_FUNCIONARIO_RESPONSAVEL_VENDA_POR_ITEM) == "s")
            {
                // If no opening attendant is found, no password is asked and validation passes.
                Data.Funcionario funcionarioDesejado = Venda.ObterAtendenteResponsavelAberturaVenda(PDV.VendaAtual, true);
                if (funcionarioDesejado != null)
                {
                    // The value 2 also allows the RFID card; any other positive value accepts only
                    // the password.
                    bool permitirIdentificarPorRFID = codigoFuncionario == 2;
                    
                    if (!SolicitarSenhaFuncionario(funcionarioDesejado, permitirIdentificarPorRFID))
                    {
                        return false;
                    }
                }                
            }
            // Returns true when the requirement is inactive, when no attendant was found, or when
            // the password was accepted.
            return true;
        }
    }
}
