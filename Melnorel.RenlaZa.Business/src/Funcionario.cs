/*
 * Staff lookups run as NHibernate criteria queries on the shared Sistema.Sessao session. List and
 * search queries project only Id, Ativo, Codigo and Nome into flat Data.Funcionario objects
 * through FullAliasToBeanResultTransformer, while the ID, CPF and code lookups load whole entities
 * and pass them through UnproxyTree. RecuperarLista feeds the pick list in SelecionarGridPesquisa.
 * At sale closing, ValidarIdentificacaoFuncionarioResponsavelFinalizacaoVenda reads profile
 * settings, finds the attendant who opened the current sale and calls SolicitarSenhaFuncionario.
 * That method keeps prompting for a password or RFID card until the input matches that attendant
 * or the prompt is not confirmed, and it checks passwords through RecuperarPorSenha.
 */
using Melnorel.RenlaZa.Data;
using static Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public class Funcionario
    {
        public static List<Data.Funcionario> RecuperarLista()
        {
            // Only active staff are returned, and each object carries just the four projected
            // fields from obterCriteriaPesquisa.
            var lista = obterCriteriaPesquisa()
                .Add(Restrictions.Eq("Ativo", true))
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Funcionario)))
                .List<Data.Funcionario>();
            return lista.ToList();
        }

        public static IList<Data.Funcionario> Recuperar(string texto)
        {
            // Text that converts to an integer is searched as a staff code. Any text whose
            // conversion gives -1, including the literal "-1", takes the name branch instead.
            bool isNumber = texto.ToInt32(-1) != -1;
            IList<Data.Funcionario> locateFuncionario = null;
            var criteria = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Funcionario)));
            // Neither branch filters on Ativo, so inactive staff are found too. Names match by
            // prefix on the upper-cased text, so "ana" finds names starting with "ANA".
            if (isNumber)
                criteria.Add(Restrictions.Eq("Codigo", texto.ToInt32()));
            else criteria.Add(Restrictions.Like("Nome", texto.ToUpper(), MatchMode.Start));
            locateFuncionario = criteria.List<Data.Funcionario>();
            // An empty result becomes null, so callers must test for null and not for an empty
            // list.
            if (locateFuncionario == null || locateFuncionario.Count == 0)
                return null;
            return locateFuncionario;

        }

        public static Data.Funcionario RecuperarPorSenha(string senha)
        {
            return RecuperarPorSenha(senha, null);
        }
        /// <summary>
        /// If idsParametrosDesejados is null, parameters are not joined. If it is empty, all
        /// parameters are left-joined. Otherwise only parameters whose ParametroAtributoLogico.Id
        /// is in the list are joined, and their Valor and Id are added to the projection.
        /// </summary>
        public static Data.Funcionario RecuperarPorSenha(string senha, List<int> idsParametrosDesejados)
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.Funcionario>();
            var projetions = new List<IProjection>();

            projetions.Add("this.Id".SetAlias());
            projetions.Add("this.Codigo".SetAlias());
            projetions.Add("this.Nome".SetAlias());
            projetions.Add("this.Cargo".SetAlias());
            projetions.Add("this.Ativo".SetAlias());
            projetions.Add("this.Funcao".SetAlias());
            projetions.Add("this.SenhaVenda".SetAlias());
            projetions.Add("this.NivelAcesso".SetAlias());
            if (idsParametrosDesejados != null)
            {
                if (idsParametrosDesejados.Count == 0)
                    criteria.CreateAlias("this.Parametros", "Parametros", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
                else
                    criteria.CreateAlias("this.Parametros", "Parametros", NHibernate.SqlCommand.JoinType.LeftOuterJoin, Restrictions.In("Parametros.ParametroAtributoLogico.Id", idsParametrosDesejados.ToArray()));
                projetions.Add("Parametros.Valor".SetAlias());
                projetions.Add("Parametros.ParametroAtributoLogico.Id".SetAlias());
            }


            criteria.SetProjection(projetions.ToArray());

            // The input must equal the staff code followed directly by the sales password, for
            // example code 12 and password 345 match "12345". A null input is compared as an empty
            // string. Every joined parameter row is read, the transformer folds them into one
            // staff member, and the first staff member is taken even when several match.
            criteria
                .Add(Expression.Sql("(CODIGO || SENHA_VENDA) = ?", senha ?? string.Empty, NHibernate.NHibernateUtil.String))
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Funcionario)));

            var func = criteria.List<Data.Funcionario>().FirstOrDefault();
            return func;
        }

        public static Data.Funcionario RecuperarPorId(int id)
        {
            // Unlike the list queries, this one loads the full mapped entity rather than a
            // projection.
            var criteria = Sistema.Sessao.CreateCriteria<Data.Funcionario>()
                .Add(Restrictions.IdEq(id));

            return DAO.UnproxyTree<Data.Funcionario>(criteria.UniqueResult<Data.Funcionario>());
        }

        public static Data.Funcionario RecuperarPorCPF(string cpf)
        {
            // The CPF is compared exactly as passed, and only the first match is taken.
            var criteria = Sistema.Sessao.CreateCriteria<Data.Funcionario>()
                .Add(Restrictions.Eq("NumeroCPFCNPJ", cpf))
                .SetMaxResults(1);

            return DAO.UnproxyTree<Data.Funcionario>(criteria.UniqueResult<Data.Funcionario>());
        }

        public static Data.Funcionario RecuperarPorCodigo(int codigo)
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.Funcionario>()
                .Add(Restrictions.Eq("Codigo", codigo))
                .SetMaxResults(1);

            return DAO.UnproxyTree<Data.Funcionario>(criteria.UniqueResult<Data.Funcionario>());
        }

        /// <summary>
        /// This is the shared base for the list and search queries. Callers add their own
        /// restrictions and the result transformer. The aliases set here must match the
        /// Data.Funcionario property names for the transformer to fill them.
        /// </summary>
        private static NHibernate.ICriteria obterCriteriaPesquisa()
        {
            return Sistema.Sessao.CreateCriteria<Data.Funcionario>()
                .SetProjection("this.Id".SetAlias(),
                    "this.Ativo".SetAlias(),
                    "this.Codigo".SetAlias(),
                    "this.Nome".SetAlias()
                );
        }
        /// <summary>
        /// Returns null if there are no active staff (after showing a message) or if the grid is
        /// not confirmed. Otherwise it returns the chosen row, which holds only the four projected
        /// fields.
        /// </summary>
        public static Data.Funcionario SelecionarGridPesquisa(string titulo, string instrucao)
        {
            var funcs = RecuperarLista();
            if (funcs.IsNullOrEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem funcionários ativos.");
                return null;
            }

            var colunas = new List<ColunaGridSelecao>();
            colunas.Add(new ColunaGridSelecao() { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 45, TipoCampo = TiposCampoPesquisa.NumeroInteiro });
            colunas.Add(new ColunaGridSelecao() { Propriedade = "Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.Texto });
            var retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(titulo, colunas, funcs, instrucao, true, 1, null);

            if (retornoComunicacaoUsuario.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                return null;
            return retornoComunicacaoUsuario.Conteudo as Data.Funcionario;
        }

        public static bool SolicitarSenhaFuncionario(Data.Funcionario funcionario, bool permitirIdentificacaoPorRFID)
        {
            var repetir = false;
            var valido = false;
            // The prompt is shown again only after a wrong card or password. A prompt that is not
            // confirmed ends the loop with valido still false.
            do
            {
                repetir = false;
                Data.Interfaces.RetornoComunicacaoUsuario retornoComunicacao;
                // The RFID prompt is used only when the caller allows it and
                // Sistema.UtilizaLeitorRFID is set. Both prompts pass a length of 8.
                if (permitirIdentificacaoPorRFID && Sistema.UtilizaLeitorRFID)
                    retornoComunicacao = CacheDados.ComunicacaoUsuario.SolicitarDigitacaoSenha("Senha ou RFID do funcionário", string.Format("{0} - {1}\r\n\r\nDigite a senha do funcionário ou use\r\nseu cartão RFID", funcionario.Codigo, funcionario.Nome), false, 8, true);
                else retornoComunicacao = CacheDados.ComunicacaoUsuario.SolicitarDigitacaoSenha("Senha do funcionário", string.Format("{0} - {1}\r\n\r\nDigite a senha do funcionário", funcionario.Codigo, funcionario.Nome), false, 8, false);
                if (retornoComunicacao.Resultado == TiposRetornoComunicacaoUsuario.Confirmar)
                {
                    string dado = (retornoComunicacao.Conteudo as string ?? string.Empty);
                    // Card reads arrive with an "RFID:" prefix, which is removed before the card
                    // lookup. Any other content is treated as typed text.
                    if (dado.StartsWith("RFID:"))
                    {

                        dado = dado.Replace("RFID:", string.Empty);
                        var pessoa = CartaoMagnetico.RecuperarPessoaPorCartaoMagnetico(dado);
                        // The card must belong to the same person Id as the staff member being
                        // confirmed.
                        if (pessoa != null && pessoa.Id == funcionario.Id)
                        {
                            valido = true;
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse cartão não corresponde ao funcionário", TiposMensagem.Erro);
                            repetir = true;
                        }
                    }
                    else
                    {
                        // Typed input must be this staff member's code plus sales password,
                        // checked on their own row. Valid credentials of a different staff member
                        // are still rejected.
                        var qtdFuncionarios = Sistema.Sessao.CreateCriteria<Data.Funcionario>()
                            .Add(Restrictions.IdEq(funcionario.Id))
                            .Add(Expression.Sql("(CODIGO || SENHA_VENDA) = ?", (retornoComunicacao.Conteudo as string) ?? string.Empty, NHibernate.NHibernateUtil.String))
                            .SetProjection(Projections.RowCount())
                            .UniqueResult<int>();
                        if (qtdFuncionarios > 0)
                        {
                            valido = true;
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Senha inválida", TiposMensagem.Erro);
                            repetir = true;
                        }
                    }
                }
            } while (repetir);
            return valido;
        }


        public static bool ValidarIdentificacaoFuncionarioResponsavelFinalizacaoVenda()
        {

            var lerParam = Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.EXIGIR_IDENTIFICACAO_FUNCIONARIO_RESPONSAVEL_FINALIZACAO_VENDA);
            var param = (lerParam ?? string.Empty).ToInt32();

            // A positive parameter turns the check on, and the value 2 also allows RFID.
            if (param > 0)
            {
                // Prompting needs a started sale of type Venda and the opening-authentication
                // profile set to "s"; otherwise the method returns true without asking.
                if (PDV.VendaAtual.Iniciada && PDV.VendaAtual.TipoVenda == Data.Enum.TiposVenda.Venda &&
                    Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.EXIGIR_AUTENTICACAO_ABERTURA_VENDA) == "s")
                {
                    var funcionarioAbertura = Venda.ObterAtendenteResponsavelAberturaVenda(PDV.VendaAtual, true);
                    // When no opening attendant is found, nobody is prompted and the sale may
                    // close.
                    if (funcionarioAbertura != null)
                    {
                        var permitirIdentificacaoPorRFID = param == 2;

                        bool valido = Funcionario.SolicitarSenhaFuncionario(funcionarioAbertura, permitirIdentificacaoPorRFID);
                        if (!valido) return false;//operador cancelou
                       
                    }

                }
            }
            return true;
        }

    }
}
