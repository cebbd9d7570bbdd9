/*
 * The till's delivery integrations and the Veloe monitoring, run as the till runs them against the
 * server's stand-in in stubs/, behind the licence check (which stays in force: no key is made).
 */
using System;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    public class DeliveryMonitoriaTestes
    {
        /// <summary>
        /// A stand-in's data folder, emptied, with the files given (name, content).
        /// </summary>
        static string PastaDados(string nome, params (string Arquivo, string Conteudo)[] arquivos)
        {
            string pasta = Path.Combine(Path.GetTempPath(), "t25c_" + nome);
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            foreach (var arquivo in arquivos)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(pasta, arquivo.Arquivo)));
                File.WriteAllText(Path.Combine(pasta, arquivo.Arquivo), arquivo.Conteudo);
            }
            return pasta;
        }

        /// <summary>
        /// What the back office registers for a delivery integration: the products' group (Produto.RecuperarPorId
        /// reads the products through it), the delivery's payment system (GerenciadorDelivery's code) with the
        /// card paid through it, and the payment method the orders are paid with (a default one of the till: its
        /// id is its class).
        /// </summary>
        static void CadastrosDoDelivery(string nome, ClassesFormaPagamento classe)
        {
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                var grupo = new ProdutoNivel1 { Id = 1, Descricao = "CONVENIENCIA" };
                Sistema.Sessao.Save(grupo);
                foreach (var produto in Sistema.Sessao.QueryOver<Data.Produto>().List())
                    produto.ProdutoNivel1 = grupo;
                var gerenciador = new GerenciadorTEF { Id = GerenciadorDelivery.ObterCodigoSistemaPagamentoIntegrado(IntegradoresPreConta.IFood), Descricao = nome, TipoComunicacaoTEF = TiposComunicacaoTEF.ServicoIntegradoPagamento };
                Sistema.Sessao.Save(gerenciador);
                Sistema.Sessao.Save(new Data.Cartao { Id = 1, Descricao = nome, Ativo = true, GerenciadorTEF = gerenciador, TipoOperacao = TiposCartao.Credito });
                Sistema.Sessao.Save(new Data.FormaPagamento { Id = (int)classe, Classe = classe, Descricao = "CARTAO " + nome, DescricaoECF = "CARTAO", DescricaoFiscal = "Cartao " + nome, Ordem = (int)classe });
                transacao.Commit();
            }
            Sistema.Sessao.Clear();
        }

        /// <summary>
        /// The Veloe monitoring the till's background tasks run once Veloe has started
        /// (PDVProcessamento: Veloe.RealizarPingMonitoriaVeloe): the token for the monitoring
        /// parameter's client, then the ping naming the station, which the monitoring records.
        /// </summary>
        [Fact]
        public void PingDaMonitoriaVeloeComOTokenDoCliente() => PostoTeste.NoPrograma(() =>
        {
            string pasta = PastaDados("veloe", ("clientes.cfg", "telemetria-ec=Basic cG9zdG86dmVsb2U=\n"));
            var servidor = new VeloeMonitoria.ServidorVeloe("http://localhost:8209/", pasta);
            servidor.Iniciar();
            try
            {
                var posto = new PostoTeste("t25c_veloe");
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                // The start's check (TEF.InicializarGerenciadoresTEFUtilizados -> Veloe.Inicializar):
                // the certificate holds no Veloe id nor licence, so Veloe stays off.
                Assert.False(Veloe.ValidarLicencaVeloe());
                Assert.False(Veloe.Inicializar().Sucesso);
                Assert.False(Veloe.Iniciado);

                // Behind it: the monitoring's address on this machine and the monitoring parameter's stored copy.
                Configuracao.IniProfile.SetValue("VELOE", "UrlMonitoria", "http://localhost:8209/");
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ParametrosMonitoriaVeloe,
                    "{\"Autorization\":\"Basic cG9zdG86dmVsb2U=\",\"scope\":\"telemetria-ec\",\"TempoEmMinutosEnvioPing\":5}");

                Veloe.RealizarPingMonitoriaVeloe();

                string[] pings = File.ReadAllLines(Path.Combine(pasta, "pings.log"));
                Assert.Single(pings);
                Assert.EndsWith(";11222333000181", pings[0]);
            }
            finally
            {
                Configuracao.IniProfile.RemoveEntry("VELOE", "UrlMonitoria");
                servidor.Parar();
            }
        });

        /// <summary>
        /// iFood delivery: the till's background tasks poll the iFood orders once the integration has
        /// started (GerenciadorDelivery: DeliveryIFood.Iniciar, then BuscarPedidos): the confirmed
        /// order of the station's merchant becomes an open pre-account on its ticket, with its items,
        /// total and card payment, and the order is acknowledged to the iFood; so is an order that comes
        /// without customer data, whose item's sub-items cost cents.
        /// </summary>
        [Fact]
        public void PedidoDoIFoodViraPreContaNaFicha() => PostoTeste.NoPrograma(() =>
        {
            string pasta = PastaDados("ifood", ("usuarios.cfg", "posto=senha-ifood;m-123;77;POSTO TESTE\n"),
                ("pedidos/m-123/4321.json", "{\"customer\":{\"name\":\"MARIA CLIENTE\",\"taxPayerIdentificationNumber\":\"\"}," +
                    "\"items\":[{\"name\":\"AGUA\",\"quantity\":2,\"price\":3.5,\"externalCode\":\"2\"},{\"name\":\"OLEO\",\"quantity\":1,\"price\":30,\"externalCode\":\"1\"}]," +
                    "\"payments\":[{\"name\":\"VISA\",\"code\":\"VIS\",\"prepaid\":true}]," +
                    "\"deliveryAddress\":{\"streetName\":\"RUA A\",\"streetNumber\":\"10\",\"city\":\"SAO PAULO\"}}"),
                ("pedidos/m-123/4322.json", "{\"items\":[{\"name\":\"AGUA\",\"quantity\":1,\"price\":3.5,\"externalCode\":\"2\"," +
                    "\"subItems\":[{\"name\":\"GELO\",\"quantity\":1,\"price\":0.5}],\"subItemsPrice\":0.5}]," +
                    "\"payments\":[{\"name\":\"VISA\",\"code\":\"VIS\",\"prepaid\":true},{\"name\":\"VISA\",\"code\":\"VIS\",\"prepaid\":true}]}"));
            var servidor = new ServicoIFood.ServidorIFood("http://localhost:8210/", pasta);
            servidor.Iniciar();
            try
            {
                var posto = new PostoTeste("t25c_ifood", (PerfisLogicos.CaixaAutoAtentIfoodAtivo, "s"));
                CadastrosDoDelivery("IFOOD", ClassesFormaPagamento.CARTAO_DELIVERY);
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                // The till's start (PDV.Inicializar -> GerenciadorDelivery.IniciarIntegracaoDelivery) checks the
                // licence: without a valid certificate the iFood integration does not start.
                posto.EntrarNoPDV();
                Assert.False(GerenciadorDelivery.SistemasDeliveryInicializados);
                ResultadoMetodo validacao = DeliveryIFood.Instance.ValidarConfiguracao();
                Assert.False(validacao.Sucesso);
                Assert.Equal(string.Empty, validacao.Mensagem);

                // Behind it: the iFood's address on this machine and the station's iFood login.
                Configuracao.IniProfile.SetValue("IFOOD", "Url", "http://localhost:8210");
                Melnorel.RenlaZa.Business.DAO.Salvar(new Delivery { Id = DeliveryIFood.Instance.ObterDeliveryID(), Usuario = "posto", Senha = "senha-ifood" });

                ResultadoMetodo inicio = DeliveryIFood.Instance.Iniciar();
                Assert.True(inicio.Sucesso, inicio.Mensagem);
                Assert.Equal("m-123", DeliveryIFood.Instance.ObterIdEmpresaDelivery());
                DeliveryIFood.Instance.BuscarPedidos();

                Sistema.Sessao.Clear();
                Data.FichaPreConta ficha = Melnorel.RenlaZa.Business.FichaPreConta.RecuperarFichaPorId(4321);
                Assert.True(ficha != null && ficha.ReservadaParaIntegradorExterno);
                Data.PreConta preConta = ficha.PreConta;
                Assert.Equal(IntegradoresPreConta.DELIVERY, preConta.IntegradorPreConta);
                Assert.Equal("MARIA CLIENTE", preConta.NomeConsumidor);
                Assert.Equal(37.0, preConta.ValorTotalLiquido);
                Assert.Equal(new[] { 2, 1 }, preConta.Itens.OrderBy(i => i.NumeroItem).Select(i => i.Produto.Id));
                Assert.Equal(37.0, preConta.Pagamentos.Single().Valor);
                Data.FichaPreConta semCliente = Melnorel.RenlaZa.Business.FichaPreConta.RecuperarFichaPorId(4322);
                // Paid with two cards, which together pay its total once.
                Assert.Equal(2, semCliente.PreConta.Pagamentos.Count);
                Assert.Equal(semCliente.PreConta.ValorTotalLiquido, semCliente.PreConta.Pagamentos.Sum(pg => pg.Valor), 2);
                Assert.Equal(new[] { ficha.CodigoBarras, semCliente.CodigoBarras }, File.ReadAllLines(Path.Combine(pasta, "reconhecidos.txt")));
            }
            finally
            {
                Configuracao.IniProfile.RemoveEntry("IFOOD", "Url");
                servidor.Parar();
            }
        });

        /// <summary>
        /// iFood Mercado (SiteMercado) delivery: the till's background tasks poll the store's orders once the
        /// integration has started (GerenciadorDelivery: DeliveryIFoodMercado.Iniciar, then BuscarPedidos): the
        /// pending order becomes an open pre-account on the ticket of its number, with the items kept (the one
        /// the customer withdrew left out), its total and card payment.
        /// </summary>
        [Fact]
        public void PedidoDoSiteMercadoViraPreContaNaFicha() => PostoTeste.NoPrograma(() =>
        {
            string pasta = PastaDados("sitemercado", ("clientes.cfg", "cliente-posto=segredo-sm;555\n"),
                ("pedidos/555/812.json", "{\"cliente\":{\"nome\":\"JOSE CLIENTE\",\"cpf\":\"\"},\"cpfNaNota\":false," +
                    "\"items\":[{\"produto\":\"AGUA\",\"codigoBarra\":\"7890000000002\",\"plu\":\"2\",\"quantidade\":3,\"valor\":3.5}," +
                    "{\"produto\":\"OLEO\",\"codigoBarra\":\"7890000000001\",\"plu\":\"1\",\"quantidade\":1,\"valor\":30,\"desistencia\":true}]," +
                    "\"pagamentos\":[{\"nome\":\"CREDITO\",\"tipo\":\"ONLINE\"}],\"enderecoEntrega\":{\"logradouro\":\"RUA B\",\"numero\":\"20\"}}"),
                ("pedidos/555/813.json", "{\"items\":[{\"produto\":\"OLEO\",\"codigoBarra\":\"7890000000001\",\"plu\":\"1\",\"quantidade\":1,\"valor\":30}]," +
                    "\"pagamentos\":[{\"nome\":\"CREDITO\",\"tipo\":\"ONLINE\"},{\"nome\":\"CREDITO\",\"tipo\":\"ONLINE\"}]}"));
            var servidor = new ServicoSiteMercado.ServidorSiteMercado("http://localhost:8211/api/v1/", pasta);
            servidor.Iniciar();
            try
            {
                var posto = new PostoTeste("t25c_sitemercado", (PerfisLogicos.CaixaAutoAtentIfoodMercadoAtivo, "s"));
                CadastrosDoDelivery("IFOOD MERCADO", ClassesFormaPagamento.CartaoCreditoRedeAdministradora);
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                // The till's start (PDV.Inicializar -> GerenciadorDelivery.IniciarIntegracaoDelivery) checks the
                // licence: the certificate holds no iFood licence, so the integration does not start.
                posto.EntrarNoPDV();
                Assert.False(GerenciadorDelivery.SistemasDeliveryInicializados);
                ResultadoMetodo validacao = DeliveryIFoodMercado.Instance.ValidarConfiguracao();
                Assert.False(validacao.Sucesso);
                Assert.Equal(string.Empty, validacao.Mensagem);

                // Behind it: the service's address on this machine and the store's client.
                Configuracao.IniProfile.SetValue("IFOODMERCADO", "Url", "http://localhost:8211/api/v1");
                Melnorel.RenlaZa.Business.DAO.Salvar(new Delivery { Id = DeliveryIFoodMercado.Instance.ObterDeliveryID(), ClientId = "cliente-posto", ClientSecret = "segredo-sm", IdLoja = "555" });

                ResultadoMetodo inicio = DeliveryIFoodMercado.Instance.Iniciar();
                Assert.True(inicio.Sucesso, inicio.Mensagem);
                DeliveryIFoodMercado.Instance.BuscarPedidos();

                Sistema.Sessao.Clear();
                Data.FichaPreConta ficha = Melnorel.RenlaZa.Business.FichaPreConta.RecuperarFichaPorId(812);
                Assert.True(ficha != null && ficha.ReservadaParaIntegradorExterno);
                Data.PreConta preConta = ficha.PreConta;
                Assert.Equal(IntegradoresPreConta.IFoodMercado, preConta.IntegradorPreConta);
                Assert.Equal("JOSE CLIENTE", preConta.NomeConsumidor);
                Assert.Equal(10.5, preConta.ValorTotalLiquido);
                Assert.Equal(new[] { 2 }, preConta.Itens.Select(i => i.Produto.Id));
                Assert.Equal(10.5, preConta.Pagamentos.Single().Valor);
                // An order paid with two cards: together they pay its total once.
                Data.PreConta duasFormas = Melnorel.RenlaZa.Business.FichaPreConta.RecuperarFichaPorId(813).PreConta;
                Assert.Equal(new[] { 15.0, 15.0 }, duasFormas.Pagamentos.Select(pg => pg.Valor));
            }
            finally
            {
                Configuracao.IniProfile.RemoveEntry("IFOODMERCADO", "Url");
                servidor.Parar();
            }
        });
    }
}
