using System;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    public class VendaFinalizadaTests
    {
        [Fact]
        public void QuilometragemDaVendaFinalizadaEAUltimaDoVeiculo()
        {
            var banco = BancoTeste.CriarBanco("e2_pdv");
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "e2_pdv", DadosConexao = banco.DadosConexao, Senha = banco.Senha });
            var terminal = new Data.PDV { Id = 1, Descricao = "PDV 1", Ativo = true };
            Melnorel.RenlaZa.Business.DAO.Salvar(terminal);
            var caixa = new Data.Caixa { PDV = terminal, DataMovimento = DateTime.Today, Turno = 1, Status = TiposStatusCaixa.Aberto, DataHoraAberturaCPU = DateTime.Now };
            Melnorel.RenlaZa.Business.DAO.Salvar(caixa);

            // The till finishes the sale of a vehicle with its reading (Venda.Finalizar, as PDV.FinalizarOperacao calls it);
            // the next time the cashier names the vehicle, the vehicle panel shows that reading as its last.
            PDV.VendaAtual = new Data.Venda { Caixa = caixa, DataHoraInicioOperacaoCPU = DateTime.Now, ValorTotalLiquido = 50, PlacaVeiculo = "ABC1D23", Kilometragem = 48210 };
            Melnorel.RenlaZa.Business.Venda.Finalizar(PDV.VendaAtual);

            Assert.Equal(48210, Veiculo.ObterUltimaQuilometragem(new Data.Veiculo { Placa = "abc-1d23" }));
        }
    }
}
