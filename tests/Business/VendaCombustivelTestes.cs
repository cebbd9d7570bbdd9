/*
 * Two tests run in PostoTeste.NoPrograma on a forecourt of tank 1, pump 1 and nozzle 1 written
 * straight to the database before the till starts. The first saves a free pending dispensing,
 * lists and reserves it, runs the item checks, sells it through VenderItem, pays it in cash and
 * reads back the sale, its item, the payment and the dispensing's new state. The second leaves
 * price and total out of the dispensing and the sale type off the nozzle, and checks that the
 * listing fills them in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// The fuel sale of the till with pump automation (014 PDV: PainelAbastecimentos,
    /// ListagemAbastecimento, PDV.SelecaoAbastecimentos.xaml.cs PainelAbastecimentos_SelecionarAbastecimento, the quick cash
    /// payment): a dispensing the automation left pending (its automation record made by the till,
    /// USP_OBTEM_ABAST_AUTOMACAO) becomes the sale's item and the sale is paid.
    /// </summary>
    public class VendaCombustivelTestes
    {
        [Fact]
        public void AbastecimentoPendenteDaAutomacaoVendidoEmDinheiro() => PostoTeste.NoPrograma(() =>
        {
            // The 10 discount limit and the permission for instalment card payment on fuel are the
            // profiles the discount and card checks below depend on.
            var posto = new PostoTeste("t5_combustivel", (PerfisLogicos.TIPO_PONTO_VENDA, "s"), (PerfisLogicos.PerfilGen32_DescontoMaximoPDVG1, "10"),
                (PerfisLogicos.PermiteVendaDeCombustivelComCartaoCreditoDebitoParcelado, "s"));
            // The back office's forecourt: tank 1 of GASOLINA COMUM, pump 1 and its nozzle 1.
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                var cobertura = Sistema.Sessao.Get<Cobertura>(1);
                var tanque = new Tanque { Id = 1, Cobertura = cobertura, Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), DataInstalacao = DateTime.Today.AddYears(-1), TurnoInstalacao = 1 };
                var bomba = new Data.Bomba { Id = 1, Ativa = true };
                Sistema.Sessao.Save(tanque);
                Sistema.Sessao.Save(bomba);
                // TipoVenda = 1 on the nozzle; the second test leaves it out to cover the null
                // case.
                Sistema.Sessao.Save(new Data.Bico { Id = 1, Cobertura = cobertura, Tanque = tanque, Bomba = bomba, PrecisaoEncerrante = "6,3", AutomacaoBico = 1, TipoVenda = 1 });
                // The fuel profile of the largest dispensing the till accepts from the automation.
                Sistema.Sessao.CreateSQLQuery("UPDATE PERFIL_LOGICO SET TIPO_PERFIL = 2, VALOR_PADRAO = :valor WHERE PERFIL_LOGICO_ID = :id")
                    .SetParameter("valor", "1000").SetParameter("id", (int)PerfisLogicos.ValorMaximosAceitosAbastecimentosAutomacao).ExecuteUpdate();
                transacao.Commit();
            }
            // Cleared after the direct writes so the till loads the forecourt from the database
            // when it starts.
            Sistema.Sessao.Clear();
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");

            // The automation records the dispensing on nozzle 1: 20.031 l at 5.99, 119.98, free for any till.
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                // Id comes from the generator with step 1; the values agree: final minus initial
                // reading is 20.031, and 20.031 × 5.99 = 119.98569, with 119.98 as the total.
                Sistema.Sessao.Save(new AbastecimentoPendente
                {
                    Id = Melnorel.RenlaZa.Business.DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1),
                    DataHora = DateTime.Now, DataHoraAutomacao = DateTime.Now, EncerranteInicial = 1000, EncerranteFinal = 1020.031,
                    Quantidade = 20.031, PrecoUnitario = 5.99, ValorTotal = 119.98,
                    Bico = Sistema.Sessao.Get<Data.Bico>(1), Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), Situacao = SituacoesAbastecimentoPendente.Livre,
                });
                transacao.Commit();
            }

            // PainelAbastecimentos lists the pending dispensings of the till's nozzles; the operator picks
            // the one on nozzle 1 and ListagemAbastecimento reserves it for this till.
            Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
            // As the panel does, the listing goes through AcertarHashCodeAbastecimentos and is
            // kept in CacheDados.ListaAbastecimentos; only the one record saved above may come
            // back.
            CacheDados.ListaAbastecimentos = Fiscal.AcertarHashCodeAbastecimentos(Abastecimento.RecuperarListaAbastecimentosPendentes(true));
            AbastecimentoPendente abastecimento = Assert.Single(CacheDados.ListaAbastecimentos);
            Assert.Equal(1, abastecimento.Bico.Id);
            // The situation check with the till's defaults reserves the dispensing for this till;
            // the single result must allow the sale.
            Assert.True(Assert.Single(Abastecimento.VerificarSituacaoAbastecimentosPendentes(new List<AbastecimentoPendente> { abastecimento })).VendaPermitida);

            // PDV.PainelAbastecimentos_SelecionarAbastecimento: checks, price, then the item.
            Abastecimento.PrepararAbastecimentoPendenteParaBaixa(abastecimento);
            // Each check returns false with its reason in mensagem, which becomes the assertion's
            // message.
            Assert.True(Melnorel.RenlaZa.Business.PDV.ValidarEntidadeItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimento, ModosIdentificacaoEntidadeItemVenda.ProdutoCombustivelServico, out string mensagem, out bool _), mensagem);
            // The item's total is the record's total rounded to two decimals, and the quantity is
            // recomputed from it and the unit price rather than taken from the record.
            double total = Math.Round(abastecimento.ValorTotal, 2);
            double quantidade = Melnorel.RenlaZa.Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(total, abastecimento.PrecoUnitario);
            Assert.True(Melnorel.RenlaZa.Business.PDV.ValidarQuantidadeItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimento, quantidade, false, out mensagem), mensagem);
            PrecoCombustivel preco = Melnorel.RenlaZa.Business.Combustivel.RecuperarPrecoVigente(abastecimento.Combustivel);
            // The current price supplies the cost passed to the unit-price check and, below, the
            // ICMS percentage; a missing value counts as 0 through GetValueOrDefault.
            Assert.True(Melnorel.RenlaZa.Business.PDV.ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimento, abastecimento.PrecoUnitario, preco.PrecoCusto.GetValueOrDefault(), out mensagem, out TipoInconsistencia _), mensagem);
            Assert.True(Melnorel.RenlaZa.Business.PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimento, total, out mensagem), mensagem);
            Melnorel.RenlaZa.Business.Venda.TratarProgramaFidelidadeInicioVenda();
            // Splitting applies only when the initial reading exceeds the final; here 1000 is
            // below 1020.031, so no parts are expected.
            Assert.Empty(Abastecimento.DividirAbastecimentoPendenteEncerranteInicialMaiorQueEncerranteFinal(abastecimento, true));
            // The automation record built from the pending one is what the item carries; it is
            // later asserted as Baixado and linked back by IdAbastecimentoPendente.
            AbastecimentoAutomacao automacao = Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastecimento);
            ResultadoMetodo item = Melnorel.RenlaZa.Business.PDV.VenderItem(new ItemVendaResumido(new ItemVenda
            {
                AbastecimentoAutomacao = automacao, Quantidade = quantidade, Combustivel = abastecimento.Combustivel, Bico = abastecimento.Bico,
                PrecoUnitario = abastecimento.PrecoUnitario, PercentualImposto = preco.PercentualICMS.GetValueOrDefault(),
                TipoDescontoAcrescimo = TiposDescontoAcrescimo.NaoIdentificado, ModoIdentificacaoEntidadeItemVenda = ModosIdentificacaoEntidadeItemVenda.ProdutoCombustivelServico,
            }));
            Assert.True(item.Sucesso, item.Mensagem);
            // Profile 347 permits the fuel's card payment in instalments (PDV.Pagamento's TEF branches ask Pagamento).
            Assert.True((bool)typeof(Melnorel.RenlaZa.Business.Pagamento).GetMethod("ValidarPermissaoPagamentoCartao", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { TiposTEF.CliSiTef, TiposPagamentoTEF.Credito, 2 }), string.Join("|", posto.Operador.Mensagens));
            // A 5% discount on a nozzle whose tank holds a product, not a fuel, is checked as that product's (limit 10%).
            var bicoProduto = new Data.Bico { Id = 2, Tanque = new Tanque { Id = 2, Produto = Sistema.Sessao.Get<Data.Produto>(1) } };
            Assert.True(Melnorel.RenlaZa.Business.PDV.ValidarDescontoAcrescimoItemVenda(TiposEntidadeItemVenda.Combustivel, bicoProduto, 10, TiposDescontoAcrescimo.Desconto, 0.5, out mensagem), mensagem);

            // The quick cash payment (PDV_Eventos.realizarPagamentoRapidoDinheiro); the closing with the fiscal
            // document (PDV.FinalizarOperacao, the device's job) ends with Venda.Finalizar.
            Data.Venda venda = Melnorel.RenlaZa.Business.PDV.VendaAtual;
            // Payment must be allowed for the sale and for the cash class before the quick cash
            // payment; the operator's messages explain a refusal.
            Assert.True(Melnorel.RenlaZa.Business.PDV.PermitirPagamentoVenda());
            Assert.True(Melnorel.RenlaZa.Business.PDV.PermitirFormaPagamentoOperacao(ClassesFormaPagamento.Dinheiro));
            Assert.True(Melnorel.RenlaZa.Business.PDV.FinalizarVendaPagamentoRapidoDinheiro(), string.Join("|", posto.Operador.Mensagens));
            // The reads below depend on Venda.Finalizar having stored the sale.
            Melnorel.RenlaZa.Business.Venda.Finalizar(venda);

            // From here everything is reloaded from the database after clearing the session.
            Sistema.Sessao.Clear();
            Data.Venda gravada = Sistema.Sessao.Get<Data.Venda>(venda.Id);
            ItemVenda combustivel = Assert.Single(gravada.Itens);
            Assert.Equal("GASOLINA COMUM", combustivel.Combustivel.Descricao);
            Assert.Equal(1, combustivel.Bico.Id);
            Assert.Equal(1, combustivel.Bico.Bomba.Id);
            // xUnit rounds both sides to the given decimals, so the quantity is matched to three
            // places and money to two.
            Assert.Equal(20.031, combustivel.Quantidade, 3);
            Assert.Equal(119.98, combustivel.ValorTotal, 2);
            Assert.Equal(abastecimento.Id, combustivel.AbastecimentoAutomacao.IdAbastecimentoPendente);
            Assert.Equal(SituacoesAbastecimentoAutomacao.Baixado, combustivel.AbastecimentoAutomacao.Situacao);
            Assert.Equal(119.98, Assert.Single(gravada.Pagamentos).Valor, 2);
            // The dispensing is no longer pending: sold in this sale, not listed, and no till may sell it again.
            Assert.Equal(venda.Id, Sistema.Sessao.Get<AbastecimentoPendente>(abastecimento.Id).IdVenda);
            Assert.Empty(Abastecimento.RecuperarListaAbastecimentosPendentes(true));
            Assert.False(Abastecimento.ConsultarSituacaoAbastecimentoPendente(abastecimento.Id, Sistema.NumeroTerminal).VendaPermitida);
        });

        [Fact]
        public void AbastecimentoSemPrecoEmBicoSemTipoDeVendaListadoPeloPrecoAVista() => PostoTeste.NoPrograma(() =>
        {
            // Only the point-of-sale profile; the automation ceiling is still set in the
            // transaction below.
            var posto = new PostoTeste("t5_bico_sem_tipo", (PerfisLogicos.TIPO_PONTO_VENDA, "s"));
            // Nozzle 1 as the back office leaves it without a sale type (TIPO_VENDA_ID null).
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                var cobertura = Sistema.Sessao.Get<Cobertura>(1);
                var tanque = new Tanque { Id = 1, Cobertura = cobertura, Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), DataInstalacao = DateTime.Today.AddYears(-1), TurnoInstalacao = 1 };
                var bomba = new Data.Bomba { Id = 1, Ativa = true };
                Sistema.Sessao.Save(tanque);
                Sistema.Sessao.Save(bomba);
                Sistema.Sessao.Save(new Data.Bico { Id = 1, Cobertura = cobertura, Tanque = tanque, Bomba = bomba, PrecisaoEncerrante = "6,3", AutomacaoBico = 1 });
                Sistema.Sessao.CreateSQLQuery("UPDATE PERFIL_LOGICO SET TIPO_PERFIL = 2, VALOR_PADRAO = :valor WHERE PERFIL_LOGICO_ID = :id")
                    .SetParameter("valor", "1000").SetParameter("id", (int)PerfisLogicos.ValorMaximosAceitosAbastecimentosAutomacao).ExecuteUpdate();
                transacao.Commit();
            }
            Sistema.Sessao.Clear();
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");

            // The automation records 20.031 l on nozzle 1 without price or total: the till prices it at the nozzle's current price.
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                // No PrecoUnitario or ValorTotal: the listing has to supply both.
                Sistema.Sessao.Save(new AbastecimentoPendente
                {
                    Id = Melnorel.RenlaZa.Business.DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1),
                    DataHora = DateTime.Now, DataHoraAutomacao = DateTime.Now, EncerranteInicial = 1000, EncerranteFinal = 1020.031, Quantidade = 20.031,
                    Bico = Sistema.Sessao.Get<Data.Bico>(1), Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), Situacao = SituacoesAbastecimentoPendente.Livre,
                });
                transacao.Commit();
            }

            Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
            AbastecimentoPendente abastecimento = Assert.Single(Abastecimento.RecuperarListaAbastecimentosPendentes(true));
            // The listing fills price 5.99 and total 119.98. 20.031 × 5.99 is 119.98569, which
            // rounds to 119.99, so passing at two decimals shows the total is not that rounded
            // product.
            Assert.Equal(5.99, abastecimento.PrecoUnitario, 2);
            Assert.Equal(119.98, abastecimento.ValorTotal, 2);
        });
    }
}
