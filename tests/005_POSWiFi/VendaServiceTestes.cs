using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using Xunit;

namespace Melnorel.RenlaZa.Tests.POSWiFi
{
    /// <summary>
    /// Fechamento da venda que o SmartPOS envia (VendaService.FinalizarOperacao), num banco novo.
    /// </summary>
    public class VendaServiceTestes
    {
        // One fresh database for the class: each test uses its own sale Uid.
        private static readonly Lazy<DAO.ConexaoBancoDados> banco = new Lazy<DAO.ConexaoBancoDados>(() => BancoTeste.CriarBanco("poswifi_vendas"));

        private static void abrirBanco()
        {
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "poswifi_vendas", DadosConexao = banco.Value.DadosConexao, Senha = banco.Value.Senha });
            Sistema.UltimoCaixa = null;
            Sistema.SATAtivo = false;
        }

        private static List<Data.Venda> vendasDoUid(Guid uid)
        {
            Sistema.Sessao.Clear();
            return Sistema.Sessao.QueryOver<Data.Venda>().Where(v => v.IdVendaSmart == uid.ToString()).List().ToList();
        }

        [Fact]
        public void VendaJaConcretizadaComOMesmoUidNaoEFechadaDeNovo()
        {
            abrirBanco();
            Guid uid = Guid.NewGuid();
            var vendaFechada = new Data.Venda { IdVendaSmart = uid.ToString(), Situacao = SituacoesVenda.Concretizada, DataHoraInicioOperacaoCPU = DateTime.Now, ValorTotalLiquido = 50 };
            Melnorel.RenlaZa.Business.DAO.Salvar(vendaFechada);

            var sale = new SaleRequest { Uid = uid, Total = 50, Items = new List<Data.Items> { new Data.Items { ProductId = 1, Quantity = 1, UnitPrice = 50, Total = 50 } }, Payments = new List<Payments> { new Payments { Id = 1, Value = 50 } } };
            string mensagemErro;

            // The terminal repeats the request of a sale already closed: it is answered as done,
            // and nothing is closed (no till is open, so a new closing would be refused).
            Assert.True(new VendaService().FinalizarOperacao(sale, 1, out mensagemErro));
            Assert.Equal("", mensagemErro);
            var vendas = vendasDoUid(uid);
            Assert.Single(vendas);
            Assert.Equal(SituacoesVenda.Concretizada, vendas[0].Situacao);
        }

        [Fact]
        public void VendaNovaSemCaixaAbertoERecusada()
        {
            abrirBanco();
            Guid uid = Guid.NewGuid();
            var sale = new SaleRequest { Uid = uid, Total = 50, Items = new List<Data.Items> { new Data.Items { ProductId = 1, Quantity = 1, UnitPrice = 50, Total = 50 } }, Payments = new List<Payments> { new Payments { Id = 1, Value = 50 } } };
            string mensagemErro;

            Assert.False(new VendaService().FinalizarOperacao(sale, 1, out mensagemErro));
            Assert.Equal("Não há caixa vinculado", mensagemErro);
            Assert.Empty(vendasDoUid(uid));
        }
    }
}
