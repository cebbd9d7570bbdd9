using System;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Tests.TEFDedicado;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// The till's administrative TEF function on the Auttar manager, in a fresh database.
    /// </summary>
    public class CartaoTEFTestes
    {
        /// <summary>
        /// The till's administrative TEF function on the Auttar manager (014 PDV.OperacoesForaVenda.xaml.cs iniciarTransacaoAdministrativaAuttar:
        /// TEF.RealizarTransacaoAuttar with the administrative function) after a confirmed Auttar sale: the client's
        /// administrative menu cancels the sale the operator names by its NSU, the cancellation naming the NSU the till
        /// looks the payment up by.
        /// </summary>
        [Fact]
        public void CancelamentoAdministrativoAuttarDaVendaConfirmada() => PostoTeste.NoPrograma(() =>
        {
            var banco = BancoTeste.CriarBanco("i23_auttar");
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "i23_auttar", DadosConexao = banco.DadosConexao, Senha = banco.Senha });
            var operador = new ComunicacaoUsuarioTEF();
            CacheDados.ComunicacaoUsuario = operador.Instancia;
            Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
            // As the till's TEF start (TEF.inicializarAuttar) starts the client.
            Assert.True(Melnorel.RenlaZa.Auttar.Inicializar(1).Sucesso);

            operador.OpcoesEscolhidas.Add("Crédito");
            ConjuntoTransacoesAuttar venda = TEF.IniciarConjuntoTransacoesAuttar(101, DateTime.Now);
            TransacaoAuttar pago = null;
            Assert.True(TEF.RealizarTransacaoAuttar(venda, 30, FuncoesTEF.Venda, ref pago, null));
            TEF.FinalizarConjuntoTransacoesAuttar(venda, true);

            // Administr. TEF: the till's list, then the client's menu, where the operator cancels the sale by its NSU.
            operador.OpcoesEscolhidas.Add("Cancelamento");
            operador.Respostas["NSU"] = pago.NSU_CTF;
            ConjuntoTransacoesAuttar administrativa = TEF.IniciarConjuntoTransacoesAuttar(102, DateTime.Now);
            Assert.True(TEF.RealizarTransacaoAuttar(administrativa, 0, FuncoesTEF.Administrativa));
            TransacaoAuttar cancelamento = Assert.Single(administrativa.Transacoes);
            Assert.Equal(FuncoesEspecificasTEF.FuncaoCancelamento, cancelamento.FuncaoTEFUsada);
            Assert.Equal(pago.NSU_CTF, cancelamento.NSU_CTF_TransacaoACancelar);
            Assert.Equal(30, cancelamento.Valor);
            Assert.True(TEF.VerificarExistenciaComprovanteAImprimir_Auttar(administrativa));
            TEF.FinalizarConjuntoTransacoesAuttar(administrativa, true);
        });
    }
}
