/*
 * Sets up a forecourt in the database (tank, pump, nozzle) and starts the station through
 * PostoTeste, then signs in and opens the till. It inserts two free pending dispensings and calls
 * SmartPOSController actions directly with hand-built requests, without any HTTP server. The first
 * reservation passes order 0 and gets back a new order id. That id is passed with the second
 * reservation, which must return the same id. The test then checks the PreConta, releases the
 * second dispensing and checks the order and that dispensing again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.Controllers;
using Melnorel.RenlaZa.Tests.Business;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melnorel.RenlaZa.Tests.POSWiFi
{
    /// <summary>
    /// The SmartPOS order (pre-account) that reserves the pending fuellings of a sale for the terminal
    /// (SmartPOSController, routes fuelpump/fuelling/{id}/order/{orderId}), on the station of the till's
    /// fixture with pump automation on and its till open.
    /// </summary>
    public class PreContaSmartPOSTestes
    {
        [Fact]
        public void DoisAbastecimentosNoMesmoPedido() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("i21_smartpos_pedido", (PerfisLogicos.TIPO_PONTO_VENDA, "s"));
            // The forecourt: tank 1 of GASOLINA COMUM, pump 1 and its nozzle 1.
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                var cobertura = Sistema.Sessao.Get<Cobertura>(1);
                var tanque = new Tanque { Id = 1, Cobertura = cobertura, Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), DataInstalacao = DateTime.Today.AddYears(-1), TurnoInstalacao = 1 };
                var bomba = new Data.Bomba { Id = 1, Ativa = true };
                Sistema.Sessao.Save(tanque);
                Sistema.Sessao.Save(bomba);
                Sistema.Sessao.Save(new Data.Bico { Id = 1, Cobertura = cobertura, Tanque = tanque, Bomba = bomba, PrecisaoEncerrante = "6,3", AutomacaoBico = 1, TipoVenda = 1 });
                // Raw SQL raises the default of ValorMaximosAceitosAbastecimentosAutomacao to
                // 1000. That is above each dispensing's 119.80 and the order's 239.60.
                Sistema.Sessao.CreateSQLQuery("UPDATE PERFIL_LOGICO SET TIPO_PERFIL = 2, VALOR_PADRAO = :valor WHERE PERFIL_LOGICO_ID = :id")
                    .SetParameter("valor", "1000").SetParameter("id", (int)PerfisLogicos.ValorMaximosAceitosAbastecimentosAutomacao).ExecuteUpdate();
                transacao.Commit();
            }
            // Clearing the session makes later reads load from the database instead of returning
            // cached entities.
            Sistema.Sessao.Clear();
            posto.Iniciar();
            // A null return is expected, meaning no error text on sign-in.
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");

            // Two dispensings on nozzle 1, free for any terminal.
            int[] abastecimentos = new int[2];
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                for (int i = 0; i < 2; i++)
                {
                    abastecimentos[i] = Melnorel.RenlaZa.Business.DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1);
                    // Meter readings follow on from each other: dispensing 0 runs from 1000 to
                    // 1020 and dispensing 1 from 1020 to 1040. Each is 20 L at 5.99, which gives
                    // 119.8.
                    Sistema.Sessao.Save(new AbastecimentoPendente
                    {
                        Id = abastecimentos[i], DataHora = DateTime.Now, DataHoraAutomacao = DateTime.Now, EncerranteInicial = 1000 + 20 * i, EncerranteFinal = 1020 + 20 * i,
                        Quantidade = 20, PrecoUnitario = 5.99, ValorTotal = 119.8,
                        Bico = Sistema.Sessao.Get<Data.Bico>(1), Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), Situacao = SituacoesAbastecimentoPendente.Livre,
                    });
                }
                transacao.Commit();
            }
            Sistema.Sessao.Clear();

            // The terminal opens its order with the first fuelling and adds the second to it.
            int pedido = reservar(abastecimentos[0], 0);
            Assert.Equal(pedido, reservar(abastecimentos[1], pedido));

            Sistema.Sessao.Clear();
            // Session is cleared again so the order and its items are read fresh. Exactly one
            // PreConta must exist.
            Data.PreConta preConta = Assert.Single(Sistema.Sessao.QueryOver<Data.PreConta>().List());
            Assert.Equal(pedido, preConta.Id);
            Assert.Equal(abastecimentos, preConta.Itens.Select(i => i.AbastecimentoPendente.Id).OrderBy(id => id).ToArray());
            // 2 × 119.8 = 239.6, compared to two decimal places.
            Assert.Equal(239.6, preConta.ValorTotalLiquido, 2);

            // The terminal gives the second fuelling back: the order keeps the first, the second is free again.
            Assert.Equal(HttpStatusCode.OK, new SmartPOSController { Request = requisicao(HttpMethod.Delete, abastecimentos[1], pedido) }.LiberarAbastecimento(abastecimentos[1], pedido).StatusCode);
            Sistema.Sessao.Clear();
            preConta = Assert.Single(Sistema.Sessao.QueryOver<Data.PreConta>().List());
            ItemPreConta item = Assert.Single(preConta.Itens);
            Assert.Equal(abastecimentos[0], item.AbastecimentoPendente.Id);
            Assert.Equal(119.8, preConta.ValorTotalLiquido, 2);
            // The released dispensing is expected in Valido, not Livre, the state it was created
            // in.
            Assert.Equal(SituacoesAbastecimentoPendente.Valido, Sistema.Sessao.Get<AbastecimentoPendente>(abastecimentos[1]).Situacao);
        });

        // POST fuelpump/fuelling/{fuellingId}/order/{orderId} from terminal SMARTPOS1: the order's id.
        private static int reservar(int abastecimento, int pedido)
        {
            // The controller is built directly with Request set, so no routing takes part; the ids
            // are passed both in the URL and as arguments.
            HttpResponseMessage resposta = new SmartPOSController { Request = requisicao(HttpMethod.Post, abastecimento, pedido) }.ReservarAbastecimento(abastecimento, pedido);
            string conteudo = resposta.Content.ReadAsStringAsync().Result;
            Assert.True(resposta.StatusCode == HttpStatusCode.OK, conteudo);
            // A non-OK status fails with the response body as its message. A body without orderId
            // makes the cast throw.
            return (int)JObject.Parse(conteudo)["orderId"];
        }

        private static HttpRequestMessage requisicao(HttpMethod metodo, int abastecimento, int pedido)
        {
            // Web API's CreateResponse helpers need a configuration attached to the request, which
            // the controller would otherwise get from hosting.
            var requisicao = new HttpRequestMessage(metodo, "http://localhost/api/smartpos/fuelpump/fuelling/" + abastecimento + "/order/" + pedido);
            requisicao.Headers.Add("device-number", "SMARTPOS1");
            requisicao.SetConfiguration(new HttpConfiguration());
            return requisicao;
        }
    }
}
