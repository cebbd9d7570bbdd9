/*
 * Cliente helpers used by the point-of-sale flow work on the shared NHibernate session in
 * Sistema.Sessao, read settings from Sistema and show dialogs through
 * Data.CacheDados.ComunicacaoUsuario. One path counts active, unrestricted clients and sets a flag
 * on Sistema that turns on special search handling for large client bases. Another checks a
 * client's deferred payment subtype against the user's choice, and another finds the company's own
 * client record by its CNPJ. The payment permission check reads client parameter 101 as bit flags,
 * and it gets its client from ObterClienteOperacaoAtual, which picks the current sale, settlement
 * or payment exchange.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Exception;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Settings;
using Melnorel.RenlaZa.Data.Settings.Enum;
using Melnorel.RenlaZa.Data.Log;
using NHibernate.Engine;
using NHibernate.SqlCommand;
using NHibernate.Mapping;
using System.Data;

namespace Melnorel.RenlaZa.Business
{
    public partial class Cliente
    {
        #region Métodos e Funções

        /// <summary>
        /// Counts pessoa rows with classe=1, sn_ativo=1 and restricao=0 through raw SQL and
        /// compares the count with the threshold in Sistema. The test is strictly greater than, so
        /// with the default threshold 10000 clients leave the flag off and 10001 turn it on.
        /// </summary>
        internal static void VerificarNecessidadeTratamentoEspecialGrandeQuantidadeClientes()
        {
            Util.GerarLog(TiposLog.Debug, "Verificando qtd de clientes cadastrados ativos - CP1");
            ISQLQuery query = Sistema.Sessao.CreateSQLQuery("SELECT count(*) from pessoa where classe=1 and sn_ativo=1 and restricao=0");
            Util.GerarLog(TiposLog.Debug, "Verificando qtd de clientes cadastrados ativos - CP2");

            int qtdClientesCadastradosAtivos;
            object retorno = query.UniqueResult();

            // count(*) can come back as long or as int depending on the driver; a null or any
            // other type gives 0 through GetValueOrDefault.
            if (retorno is long?)
            {
                qtdClientesCadastradosAtivos = (int)((long?)retorno).GetValueOrDefault();
            }
            else
            {
                qtdClientesCadastradosAtivos = (retorno as int?).GetValueOrDefault();
            }
            Util.GerarLog(TiposLog.Debug, string.Format("Verificando qtd de clientes cadastrados ativos - CP3 ({0} clientes)", qtdClientesCadastradosAtivos));

            // A threshold of zero or less is replaced by 10000 and written back to Sistema, so
            // later reads also see 10000.
            if (Sistema.QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas <= 0)
                Sistema.QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas = 10000;

            Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes = qtdClientesCadastradosAtivos >
                Sistema.QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas;
            Util.GerarLog(TiposLog.Debug, string.Format("O tratamento especial para grande quantidade de clientes {0} ativado!",
                (Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes ? "FOI" : "NÃO FOI")));
        }


        /// <summary>
        /// Returns true with no dialog when the client, its Prazo or its SubtipoPrazo is missing,
        /// when the subtype id is 1 or less, or when fewer than two subtypes exist. Otherwise it
        /// always shows the option list and sets the out flag, even if the user then cancels. It
        /// returns false on any result other than Sucesso, and also when the chosen subtype differs
        /// from the client's one.
        /// </summary>
        internal static bool ValidarSubtipoPagamentoPrazo(Data.Cliente cliente, out bool apresentouCaixaSelecaoTipoPrazo)
        {
            apresentouCaixaSelecaoTipoPrazo = false;
            if (cliente != null && cliente.Prazo != null && cliente.Prazo.SubtipoPrazo != null && cliente.Prazo.SubtipoPrazo.Id > 1)
            {
                List<SubtipoPrazo> listaSubTiposPrazos = FormaPagamento.RecuperarListaSubtiposPrazos();
                if (listaSubTiposPrazos != null && listaSubTiposPrazos.Count > 1)
                {
                    List<ItemListaOpcoes> lstItensOpcoes = new List<ItemListaOpcoes>();
                    foreach (SubtipoPrazo itemSubPrazo in listaSubTiposPrazos)
                    {
                        lstItensOpcoes.Add(new ItemListaOpcoes(itemSubPrazo.Id, itemSubPrazo.Descricao));
                    }

                    RetornoComunicacaoUsuario retorno = Data.CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes(
                        "Pagamento a Prazo", lstItensOpcoes, true, false, "Selecione o tipo de pagamento");
                    apresentouCaixaSelecaoTipoPrazo = true;
                    if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                        return false;
                    // The chosen item is compared by id. If the client has subtype 3 and the user
                    // picks 2, a message names the required subtype and false is returned; picking
                    // 3 falls through to true.
                    if ((retorno.Conteudo as ItemListaOpcoes).Id != cliente.Prazo.SubtipoPrazo.Id)
                    {
                        SubtipoPrazo subtipoPrazoOriginal = listaSubTiposPrazos.FirstOrDefault(y => y.Id == cliente.Prazo.SubtipoPrazo.Id);
                        // If the client's subtype is not in the loaded list, the message uses
                        // generic wording instead of a description.
                        string descSubtipoPrazoOriginal = subtipoPrazoOriginal != null ?
                            "'" + subtipoPrazoOriginal.Descricao + "'" : "aquela indicada no tipo de prazo associado a ele";
                        string msg = string.Format("{0} - {1}\r\n\r\nA forma de pagamento a prazo para esse cliente deve ser obrigatoriamente {2}",
                            cliente.Codigo, cliente.Nome, descSubtipoPrazoOriginal);
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, Data.Enum.TiposMensagem.Asterisco);

                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The company CNPJ is left-padded with zeros to 14 characters, so "1234" is compared as
        /// "00000000001234". Only one id is fetched, and a null result compares as not greater than
        /// 0, giving false.
        /// </summary>
        public static bool VerificarExistenciaCadastroEmpresaComoCliente()
        {
            return Sistema.Sessao.QueryOver<Data.Cliente>()
                .Where(c => c.NumeroCPFCNPJ == Sistema.CNPJEmpresa.PadLeft(14, '0') && c.Ativo && !c.Restricao)
                .Select(c => c.Id).Take(1).SingleOrDefault<int?>() > 0;
        }

        /// <summary>
        /// Uses the same filter as VerificarExistenciaCadastroEmpresaComoCliente but loads every
        /// match, with a status message shown only while the query runs. It returns null when
        /// nothing matches and returns a single match directly; several matches go to a selection
        /// grid.
        /// </summary>
        public static Data.Cliente RecuperarCadastroEmpresaComoCliente(string msgConfirmacaoCancelamento, out bool usuarioCancelou)
        {
            usuarioCancelou = false;
            Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando dados da empresa");

            IList<Data.Cliente> lstCliente = Sistema.Sessao.QueryOver<Data.Cliente>()
                .Where(c => c.NumeroCPFCNPJ == Sistema.CNPJEmpresa.PadLeft(14, '0') && c.Ativo && !c.Restricao)
                .List();

            Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            
            if (Util.IsNullOrEmpty(lstCliente))
                return null;

            Data.Cliente clienteRetorno = null;
            if (lstCliente.Count > 1)
            {
                List<Data.Interfaces.ColunaGridSelecao> colunas = new List<Data.Interfaces.ColunaGridSelecao>();
                colunas.Add(new Data.Interfaces.ColunaGridSelecao("Codigo", "Código", 50.0, TiposCampoPesquisa.Numero));
                colunas.Add(new Data.Interfaces.ColunaGridSelecao("Nome", "Nome", 170.0, TiposCampoPesquisa.Texto));

                // The grid reopens until a client is chosen or the user answers yes to
                // msgConfirmacaoCancelamento. Answering no shows the grid again, and a Sucesso
                // result whose content is not a Cliente also loops.
                do
                {
                    RetornoComunicacaoUsuario retorno = Data.CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Consumo Próprio", colunas,
                        lstCliente.ToList(), "Selecione o destinatário para a nota fiscal de Consumo Próprio");
                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                    {
                        clienteRetorno = retorno.Conteudo as Data.Cliente;
                    }
                    else if (Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacaoCancelamento))
                    {
                        usuarioCancelou = true;
                    }

                    if (clienteRetorno != null)
                        break;
                } while (!usuarioCancelou);
            }
            else
            {
                clienteRetorno = lstCliente[0];
            }

            // Only a chosen client goes through UnproxyObjectTree with the session factory; after
            // a cancel the method returns null with usuarioCancelou set.
            if (clienteRetorno != null)
                clienteRetorno = clienteRetorno.UnproxyObjectTree(Sistema.Sessao.SessionFactory);

            return clienteRetorno;
        }
        #endregion

        #region Funções e Métodos

        /// <summary>
        /// These overloads pass null for the cheque or card type they do not take; a null type lets
        /// either of the matching flags grant permission.
        /// </summary>
        internal static bool ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento classeFormaPgto)
        {
            return ValidarPermissaoUtilizacaoFormaPagamento(classeFormaPgto, null, null);
        }

        internal static bool ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento classeFormaPgto, TiposPagamentoCheque? tipoPagamentoCheque)
        {
            return ValidarPermissaoUtilizacaoFormaPagamento(classeFormaPgto, tipoPagamentoCheque, null);
        }

        internal static bool ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento classeFormaPgto, TiposCartao? tipoPagamentoCartao)
        {
            return ValidarPermissaoUtilizacaoFormaPagamento(classeFormaPgto, null, tipoPagamentoCartao);
        }

        /// <summary>
        /// Permission is granted without checking flags when the system has no per-client
        /// parameter, when the class is DescontoPlano, Dinheiro or ValeTroco, or when there is no
        /// current client with a positive id. Any denial shows a message with the client's code and
        /// name before false is returned.
        /// </summary>
        internal static bool ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento classeFormaPgto,
            TiposPagamentoCheque? tipoPagamentoCheque, TiposCartao? tipoPagamentoCartao)
        {
            if (!Sistema.ExisteParametroFormasPagamentoPermitidasPorCliente)
                return true;

            // Essas formas de pagamento nunca serão bloqueadas por serem apenas "conferência" da soma de formas
            if (classeFormaPgto == ClassesFormaPagamento.DescontoPlano
                || classeFormaPgto == ClassesFormaPagamento.Dinheiro
                || classeFormaPgto == ClassesFormaPagamento.ValeTroco)
                return true;

            Data.Cliente cliente = ObterClienteOperacaoAtual(true);
            if (cliente == null || cliente.Id <= 0)
                return true;

            int valorFormasPagamentoPermitidas = Util.ToInt32(cliente.LerParametro(101));
            // Parameter values 1 and 62 or more allow every form without testing individual flags.
            if (valorFormasPagamentoPermitidas == 1 || valorFormasPagamentoPermitidas >= 62)
                return true;

            bool permissao = false;

            // A value of zero or less leaves permissao false, so the form is denied and the
            // message is shown.
            if (valorFormasPagamentoPermitidas > 0)
            {
                FormasPagamentoPermitidasPorClientePFWin formasPagamentoPermitidas =
                    (FormasPagamentoPermitidasPorClientePFWin)valorFormasPagamentoPermitidas;

                switch (classeFormaPgto)
                {
                    case ClassesFormaPagamento.Financeira:
                        permissao = formasPagamentoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.Financeira);
                        break;

                    case ClassesFormaPagamento.Cheque:
                        // ChequePedido is checked against the ChequeVista flag and ChequePrazo
                        // against ChequePrazo; with no type either flag is enough. With only
                        // ChequePrazo set, ChequePedido is denied and a null type is allowed.
                        if (tipoPagamentoCheque.HasValue && tipoPagamentoCheque == TiposPagamentoCheque.ChequePedido)
                            permissao = formasPagamentoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.ChequeVista);
                        else if (tipoPagamentoCheque.HasValue && tipoPagamentoCheque == TiposPagamentoCheque.ChequePrazo)
                            permissao = formasPagamentoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.ChequePrazo);
                        else
                            permissao = formasPagamentoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.ChequeVista) ||
                                formasPagamentoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.ChequePrazo);
                        break;

                    // Both card classes share this branch, and the card type chooses the flag: a
                    // CartaoDebito class with TiposCartao.Credito is checked against
                    // CartaoCredito.
                    case ClassesFormaPagamento.CartaoCredito:
                    case ClassesFormaPagamento.CartaoDebito:
                        if (tipoPagamentoCartao.HasValue && tipoPagamentoCartao == TiposCartao.Credito)
                            permissao = formasPagamentoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.CartaoCredito);
                        else if (tipoPagamentoCartao.HasValue && tipoPagamentoCartao == TiposCartao.Debito)
                            permissao = formasPagamentoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.CartaoDebito);
                        else
                            permissao = formasPagamentoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.CartaoCredito) ||
                                formasPagamentoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.CartaoDebito);
                        break;

                    // Any other class is denied whenever the per-client restriction applies.
                    default:
                        permissao = false;
                        break;
                }
            }

            if (!permissao)
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    string.Format("{0} - {1}\r\n\r\nEsse cliente não está autorizado a usar essa forma de pagamento", cliente.Codigo, cliente.Nome), TiposMensagem.Asterisco);

            return permissao;
        }
        #endregion

        /// <summary>
        /// A started sale takes priority. If acatarClientePrecoEspecial is set, its special-price
        /// client is used, otherwise or when that client is missing or has an id of 0 or less, the
        /// sale client is used. Settlement and payment exchange are only checked when no sale is
        /// started, and only a client with a positive id is taken from them. The sale branch can
        /// still return null or a client with a non-positive id, which callers test.
        /// </summary>
        internal static Data.Cliente ObterClienteOperacaoAtual(bool acatarClientePrecoEspecial)
        {
            Data.Cliente cliente = null;
            if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
            {
                if (acatarClientePrecoEspecial)
                    cliente = PDV.VendaAtual.ClientePrecoEspecial;

                // A sale client that is not a Data.Cliente becomes null through the as cast.
                if (cliente == null || cliente.Id <= 0)
                    cliente = PDV.VendaAtual.Cliente as Data.Cliente;
            }
            else if (PDV.QuitacaoAtual != null && PDV.QuitacaoAtual.Cliente != null && PDV.QuitacaoAtual.Cliente.Id > 0)
            {
                cliente = PDV.QuitacaoAtual.Cliente;
            }
            else if (PDV.TrocaFormasPgtoAtual != null && PDV.TrocaFormasPgtoAtual.Cliente != null && PDV.TrocaFormasPgtoAtual.Cliente.Id > 0)
            {
                cliente = PDV.TrocaFormasPgtoAtual.Cliente;
            }

            return cliente;
        }
    }
}
