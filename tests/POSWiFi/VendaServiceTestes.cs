/*
 * Tests of the SmartPOS services that close a sale and look up a customer's credit, all run
 * against one database that is created on first use and then shared. Each test calls abrirBanco
 * first, seeds its rows inside a transaction, clears the session and then reads back what the
 * services left. Because the rows stay for later tests, the credit tests use fixed ids that no
 * other test uses: 9101, 9102, 9201, 9202 and payment term 92.
 */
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

        /// <summary>
        /// Points the static session at the shared database and resets the static till and SAT
        /// values, since tests in this class run in one process and would otherwise see values left
        /// by an earlier test.
        /// </summary>
        private static void abrirBanco()
        {
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "poswifi_vendas", DadosConexao = banco.Value.DadosConexao, Senha = banco.Value.Senha });
            Sistema.UltimoCaixa = null;
            Sistema.SATAtivo = false;
        }

        private static List<Data.Venda> vendasDoUid(Guid uid)
        {
            // Clearing drops entities cached by earlier saves, so the query returns what is stored
            // in the database.
            Sistema.Sessao.Clear();
            // The sale keeps the terminal's Uid as text, so the match uses uid.ToString().
            return Sistema.Sessao.QueryOver<Data.Venda>().Where(v => v.IdVendaSmart == uid.ToString()).List().ToList();
        }

        [Fact]
        public void VendaJaConcretizadaComOMesmoUidNaoEFechadaDeNovo()
        {
            abrirBanco();
            Guid uid = Guid.NewGuid();
            // A sale already in state Concretizada with the same Uid the request below carries.
            var vendaFechada = new Data.Venda { IdVendaSmart = uid.ToString(), Situacao = SituacoesVenda.Concretizada, DataHoraInicioOperacaoCPU = DateTime.Now, ValorTotalLiquido = 50 };
            Melnorel.RenlaZa.Business.DAO.Salvar(vendaFechada);

            var sale = new SaleRequest { Uid = uid, Total = 50, Items = new List<Data.Items> { new Data.Items { ProductId = 1, Quantity = 1, UnitPrice = 50, Total = 50 } }, Payments = new List<Payments> { new Payments { Id = 1, Value = 50 } } };
            string mensagemErro;

            // The terminal repeats the request of a sale already closed: it is answered as done,
            // and nothing is closed (no till is open, so a new closing would be refused).
            Assert.True(new VendaService().FinalizarOperacao(sale, 1, out mensagemErro));
            // On success the error message is empty, not null.
            Assert.Equal("", mensagemErro);
            var vendas = vendasDoUid(uid);
            // Exactly one row with this Uid shows the repeated request did not save a second sale.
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

            // With no till open, the service refuses the sale with this exact message. The empty
            // query below shows that no partial sale was saved.
            Assert.False(new VendaService().FinalizarOperacao(sale, 1, out mensagemErro));
            Assert.Equal("Não há caixa vinculado", mensagemErro);
            Assert.Empty(vendasDoUid(uid));
        }

        [Fact]
        public void AbastecimentoDaVendaGanhaRegistroDaAutomacaoLigadoAoItemDaPreConta()
        {
            abrirBanco();
            // A pending fuelling (number 4711 in the pump automation) reserved by an item of an
            // order; the sale's item carries its own line id, unlike the fuelling's id.
            int idPendente = Melnorel.RenlaZa.Business.DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1);
            // Declared outside the transaction so that its Id, given when it is saved, can be used
            // to read the item back after the session is cleared.
            var itemPreConta = new Data.ItemPreConta { Quantidade = 20, PrecoUnitario = 5.99, ValorTotal = 119.8, Situacao = SituacoesItemVenda.Normal };
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                var pendente = new Data.AbastecimentoPendente
                {
                    Id = idPendente, DataHora = DateTime.Now, DataHoraAutomacao = DateTime.Now, EncerranteInicial = 1000, EncerranteFinal = 1020,
                    Quantidade = 20, PrecoUnitario = 5.99, ValorTotal = 119.8, IdAbastecimentoNaAutomacao = 4711, Situacao = SituacoesAbastecimentoPendente.Livre,
                };
                var preConta = new Data.PreConta { DataHoraInicioOperacaoCPU = DateTime.Now, Situacao = SituacoesVenda.Iniciada, ValorTotalLiquido = 119.8 };
                // The pending fuelling and the order are saved before the item that refers to
                // both.
                Sistema.Sessao.Save(pendente);
                Sistema.Sessao.Save(preConta);
                itemPreConta.PreConta = preConta;
                itemPreConta.AbastecimentoPendente = pendente;
                Sistema.Sessao.Save(itemPreConta);
                transacao.Commit();
            }
            Sistema.Sessao.Clear();

            // With idPendente at 7, the item's Id is 8 and FuellingId is 7. The automation record
            // is then looked up by 7, so only the FuellingId can lead to it.
            var sale = new SaleRequest { Uid = Guid.NewGuid(), Total = 119.8, Items = new List<Data.Items> { new Data.Items { Id = idPendente + 1, FuellingId = idPendente, Quantity = 20, UnitPrice = 5.99, Total = 119.8 } } };

            // The steps of FinalizarOperacao that turn the fuelling into the sale's automation record.
            VendaService.CriaAbastecimentoAutomacao(sale);
            // Runs after CriaAbastecimentoAutomacao because it links the order item to the record
            // that call created.
            new VendaService().UpdateAbasAutomacaoItemPreConta(sale);

            Sistema.Sessao.Clear();
            // Exactly one automation record for this pending fuelling, carrying the automation
            // number 4711 copied from the pending row.
            Data.AbastecimentoAutomacao automacao = Assert.Single(Sistema.Sessao.QueryOver<Data.AbastecimentoAutomacao>().Where(a => a.IdAbastecimentoPendente == idPendente).List());
            Assert.Equal(4711, automacao.IdAbastecimentoNaAutomacao);
            Data.ItemPreConta item = Sistema.Sessao.Get<Data.ItemPreConta>(itemPreConta.Id);
            // The link is checked by the record's Id, so an item linked to some other automation
            // record would fail.
            Assert.NotNull(item.AbastecimentoAutomacao);
            Assert.Equal(automacao.Id, item.AbastecimentoAutomacao.Id);
        }

        [Fact]
        public void ConsultaDeCreditoPorParteDoNomeDeVariosClientesDevolveUmDeles()
        {
            abrirBanco();
            // Two active customers whose names share the text searched, each with its credit position.
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                foreach (int id in new[] { 9101, 9102 })
                {
                    // Both names begin with CREDITO SMARTPOS. The search below is in lower case,
                    // so the match does not depend on letter case.
                    Sistema.Sessao.Save(new Data.Cliente { Id = id, Codigo = id, Nome = "CREDITO SMARTPOS " + id, TipoPessoa = "F", Ativo = true });
                    // Each credit position has the same Id as its customer, which is the Id the
                    // response reports.
                    Sistema.Sessao.Save(new Data.PosicaoCredito { Id = id });
                }
                transacao.Commit();
            }
            Sistema.Sessao.Clear();

            RestricaoCreditoClienteResponse resposta = new ClienteService().ConsultarClienteRestricaoCredito("credito smartpos");
            // Either customer is accepted, since both names contain the searched text.
            Assert.Contains(resposta.Details.CustomerCredit.Id, new[] { 9101, 9102 });
            // A name that no one has, longer than a plate: not found.
            Assert.Null(new ClienteService().ConsultarClienteRestricaoCredito("credito de ninguem"));
        }

        [Fact]
        public void ConsultaDeCreditoPeloNomeDoMotoristaEncontraOMotorista()
        {
            abrirBanco();
            // An active driver (with its payment term) of a customer with the same CPF, each with its credit position.
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                // A 30-day term (Dia1 = 30), required by the driver below.
                var prazo = new Data.Prazo { Id = 92, Descricao = "30 DIAS", TipoFechamento = 0, Dia1 = 30, Fechamento = false };
                var conveniador = new Data.Cliente { Id = 9201, Codigo = 9201, Nome = "AUTONOMO FROTA", TipoPessoa = "F", NumeroCPFCNPJ = "52998224725", Ativo = true };
                Sistema.Sessao.Save(prazo);
                Sistema.Sessao.Save(conveniador);
                // The driver shares its CPF with the customer it belongs to, so a search by CPF
                // matches both of them.
                Sistema.Sessao.Save(new Data.Conveniado { Id = 9202, Codigo = 9202, Nome = "MOTORISTA FROTA", TipoPessoa = "F", NumeroCPFCNPJ = "52998224725", Ativo = true, Conveniador = conveniador, Prazo = prazo });
                foreach (int id in new[] { 9201, 9202 })
                    Sistema.Sessao.Save(new Data.PosicaoCredito { Id = id });
                transacao.Commit();
            }
            Sistema.Sessao.Clear();

            RestricaoCreditoClienteResponse resposta = new ClienteService().ConsultarClienteRestricaoCredito("motorista frota");
            Assert.NotNull(resposta);
            // A search by the driver's name must return the driver itself, 9202, and not its
            // customer.
            Assert.Equal(9202, resposta.Details.CustomerCredit.Id);
            // The CPF search accepts either id, since the CPF belongs to both records.
            Assert.Contains(new ClienteService().ConsultarClienteRestricaoCredito("52998224725").Details.CustomerCredit.Id, new[] { 9201, 9202 });
        }
    }
}
