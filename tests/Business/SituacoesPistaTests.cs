/*
 * Both tests open a session on one database created lazily for the class, write a state through
 * the business methods, then clear the session and read the row back. The first reserves two pump
 * fuelings for till 1 and, after one is marked sold, releases the till's reservations; the second
 * opens a pre-account ticket and returns it to its earlier state.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// States that one file writes and another reads back, on the till's database: a pump fueling
    /// reserved and sold, and a pre-account ticket opened and given back.
    /// </summary>
    public class SituacoesPistaTests
    {
        /// <summary>
        /// Lazy creates the database once, on the first abrirBanco, and both tests then share it
        /// and its rows.
        /// </summary>
        private static readonly Lazy<DAO.ConexaoBancoDados> banco = new Lazy<DAO.ConexaoBancoDados>(() => BancoTeste.CriarBanco("e3_situacoes_pista"));

        private static void abrirBanco()
        {
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "e3_situacoes_pista", DadosConexao = banco.Value.DadosConexao, Senha = banco.Value.Senha });
            Data.CacheDados.ExecutandoAplicativoPDA = false;
        }

        private static Data.AbastecimentoPendente abastecimentoDaAutomacao(int id)
        {
            // As the automation hands it over: the pending record built from the automation's one.
            var automacao = new Data.AbastecimentoAutomacao { IdAbastecimentoPendente = id, DataHora = DateTime.Now, DataHoraAutomacao = DateTime.Now, EncerranteInicial = 1000, EncerranteFinal = 1020, Quantidade = 20, PrecoUnitario = 5, ValorTotal = 100 };
            // The link to the automation record is cleared before saving, so the stored pending
            // record refers to none.
            var pendente = new Data.AbastecimentoPendente(automacao) { AbastecimentoAutomacao = null };
            Melnorel.RenlaZa.Business.DAO.Salvar(pendente);
            return pendente;
        }

        private static Data.AbastecimentoPendente lerAbastecimento(int id)
        {
            // Clear forces Get to load from the database instead of returning the instance already
            // in the session.
            Sistema.Sessao.Clear();
            return Sistema.Sessao.Get<Data.AbastecimentoPendente>(id);
        }

        [Fact]
        public void AbastecimentoReservadoPeloPDVEVendidoNaoVoltaAoLiberarReservas()
        {
            abrirBanco();
            Sistema.UtilizaAutomacaoBombas = true;
            var vendido = abastecimentoDaAutomacao(501);
            var desistido = abastecimentoDaAutomacao(502);

            // The last argument is the till number; it is the NumeroPDV the reserved record is
            // asserted to carry.
            var resultados = Abastecimento.VerificarSituacaoAbastecimentosPendentes(new List<Data.AbastecimentoPendente> { vendido, desistido }, false, 1);

            Assert.True(resultados[0].VendaPermitida);
            Assert.True(resultados[1].VendaPermitida);
            var reservado = lerAbastecimento(501);
            Assert.Equal(SituacoesAbastecimentoPendente.Trancado, reservado.Situacao);
            Assert.Equal(1, reservado.NumeroPDV);

            // The sale closes as FinalizarOperacao records it; then the till gives back what it holds.
            reservado.Situacao = SituacoesAbastecimentoPendente.Efetivado;
            reservado.IdVenda = 7;
            Melnorel.RenlaZa.Business.DAO.Salvar(reservado);
            // Releasing till 1's holds: the record marked Efetivado with sale 7 becomes Consumido
            // and keeps IdVenda 7, while the other goes back to AguardandoAbertura with NumeroPDV
            // 0.
            Abastecimento.LiberarReservasAbastecimentosPendentes(1);

            Assert.Equal(SituacoesAbastecimentoPendente.Consumido, lerAbastecimento(501).Situacao);
            Assert.Equal(7, lerAbastecimento(501).IdVenda);
            Assert.Equal(SituacoesAbastecimentoPendente.AguardandoAbertura, lerAbastecimento(502).Situacao);
            Assert.Equal(0, lerAbastecimento(502).NumeroPDV);
        }

        [Fact]
        public void FichaAbertaNoPDVEDevolvidaVoltaASituacaoAnterior()
        {
            abrirBanco();
            Sistema.NumeroTerminal = 3;
            Melnorel.RenlaZa.Business.DAO.Salvar(new Data.FichaPreConta { Id = 10, CodigoBarras = "10", Ativa = true, Situacao = SituacoesFichaPreConta.Livre });

            SituacoesFichaPreConta situacaoAnterior;
            // Besides returning the ticket, the call stores it as EmProcessoBaixaNoPDV and yields
            // its prior state through the out parameter, which is needed later to undo it.
            var ficha = Melnorel.RenlaZa.Business.FichaPreConta.RecuperarValidarFicha("10", false, out situacaoAnterior);

            Assert.NotNull(ficha);
            Assert.Equal(SituacoesFichaPreConta.Livre, situacaoAnterior);
            Sistema.Sessao.Clear();
            Assert.Equal(SituacoesFichaPreConta.EmProcessoBaixaNoPDV, Sistema.Sessao.Get<Data.FichaPreConta>(10).Situacao);

            // The operator gives the ticket up, as PainelPreConta does.
            Melnorel.RenlaZa.Business.PreConta.RetornarSituacaoFicha(ficha, situacaoAnterior);

            Sistema.Sessao.Clear();
            Assert.Equal(SituacoesFichaPreConta.Livre, Sistema.Sessao.Get<Data.FichaPreConta>(10).Situacao);
        }
    }
}
