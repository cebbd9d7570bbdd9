/*
 * The queue consumer's DataLake (011) sending a batch of queue messages to the data lake. The data
 * lake is a listener this test starts on a free localhost port: it hands out a new token for each
 * login and records every request. The messages are built as the publisher (026) builds them and
 * pass through JSON as the queue carries them, so their record slots arrive as JSON objects.
 */
using Melnorel.RenlaZa.Data.DataLake_Json_Classes;
using Melnorel.RenlaZa.PDVQueueConsumer;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Melnorel.RenlaZa.Tests.FilaPDV
{
    /// <summary>
    /// Each test gets its own listener on its own port, started by the constructor and closed by
    /// Dispose.
    /// </summary>
    public class DataLakeTestes : IDisposable
    {
        const string cnpj = "08723218000186";

        /// <summary>
        /// One request as the listener received it: its path, its headers and its body parsed as
        /// JSON.
        /// </summary>
        class Requisicao
        {
            public string Caminho;
            public WebHeaderCollection Cabecalhos = new WebHeaderCollection();
            public JToken Corpo;
        }

        readonly HttpListener escuta = new HttpListener();
        /// <summary>
        /// Shared between the listener thread and the test. Writes lock this list, and the same
        /// lock guards tokens.
        /// </summary>
        readonly List<Requisicao> requisicoes = new List<Requisicao>();
        readonly List<string> tokens = new List<string>();
        readonly string url;
        /// <summary>
        /// Volatile so that changes made on the test thread are seen by the listener thread without
        /// a lock.
        /// </summary>
        volatile bool recusarLogin;
        /// <summary>
        /// Set before the listener is closed, so the exception GetContext then throws ends atender
        /// quietly.
        /// </summary>
        volatile bool parado;

        public DataLakeTestes()
        {
            // Binding to port 0 lets the system pick a free port. The TcpListener is stopped at
            // once so HttpListener can take that port.
            var porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            url = $"http://localhost:{((IPEndPoint)porta.LocalEndpoint).Port}/";
            porta.Stop();

            escuta.Prefixes.Add(url);
            escuta.Start();
            // A background thread, so the test process can end while the loop is still blocked in
            // GetContext.
            new Thread(atender) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            parado = true;
            escuta.Close();
        }

        /// <summary>
        /// Serves requests one at a time. Each request is recorded before it is answered; /token
        /// gets a new token or a 401, and every other path gets an empty JSON object.
        /// </summary>
        void atender()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext contexto = escuta.GetContext();
                    var requisicao = new Requisicao { Caminho = contexto.Request.Url.AbsolutePath };
                    requisicao.Cabecalhos.Add(contexto.Request.Headers);
                    // The body is parsed and the request recorded before the response is written.
                    // By the time the client has its answer, the request is already in
                    // requisicoes, so the asserts need no waiting.
                    using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                        requisicao.Corpo = JToken.Parse(leitor.ReadToEnd());
                    lock (requisicoes) requisicoes.Add(requisicao);

                    // The default body, used for data posts and for a refused login.
                    string resposta = "{}";
                    if (requisicao.Caminho == "/token")
                    {
                        if (recusarLogin)
                            contexto.Response.StatusCode = 401;
                        else
                        {
                            string token = Guid.NewGuid().ToString("N");
                            lock (requisicoes) tokens.Add(token);
                            // Each successful login gets a distinct token, so the test can count
                            // logins and see which token each post carried.
                            resposta = new JObject { ["token"] = token }.ToString();
                        }
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(resposta);
                    contexto.Response.ContentType = "application/json";
                    contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    contexto.Response.Close();
                }
            }
            catch (Exception) when (parado)
            {
            }
        }

        DataLake criarDataLake()
        {
            return new DataLake
            {
                usuario = "posto",
                senha = "s3nh@",
                urlToken = url + "token",
                urlLojas = url + "lojas",
                urlProdutos = url + "produtos",
                urlClientes = url + "clientes",
                urlVendedores = url + "vendedores",
                urlVendas = url + "vendas",
                urlInventario = url + "inventario",
                tempoExpiracaoToken = 60
            };
        }

        /// <summary>
        /// A round trip through JSON, as the queue carries a message. Record slots typed as object
        /// come back as JSON objects, not as the original classes.
        /// </summary>
        static MensagemDataLake pelaFila(MensagemDataLake mensagem)
        {
            return Util.ToObjectFromJson<MensagemDataLake>(Util.ToJson(mensagem));
        }

        /// <summary>
        /// One sale message with one sold item per sequence number given, all for the same store.
        /// </summary>
        static MensagemDataLake mensagemVenda(DateTime dia, params short[] itens)
        {
            return pelaFila(new MensagemDataLake
            {
                ListaDadosItensVenda = itens.Select(i => (object)new JsonDataLake_SoldItem { sequenceNumber = i, storeCnpj = cnpj, status = "CONFIRMED" }).ToList(),
                CNPJEmpresa = cnpj,
                NomeEmpresaOuRede = "REDE TESTE",
                DataHoraReferencia = dia
            });
        }

        static MensagemDataLake mensagemProduto(string codigo)
        {
            return pelaFila(new MensagemDataLake { Produto = new JsonDataLake_Product { productCode = codigo, storeCnpj = cnpj }, CNPJEmpresa = cnpj, NomeEmpresaOuRede = "REDE TESTE", DataHoraReferencia = DateTime.Now });
        }

        [Fact]
        public void Send_LoginUmaVez_UmPostPorGrupoNaOrdemFixa()
        {
            // The day given to the sale messages. It is expected back in the datalake-datetime
            // header in year-month-day form.
            var dia = new DateTime(2026, 3, 10);
            var lote = new List<MensagemDataLake>
            {
                mensagemVenda(dia, 1, 2),
                mensagemProduto("7"),
                mensagemVenda(dia, 1),
                pelaFila(new MensagemDataLake { Empresa = new JsonDataLake_Store { cnpj = cnpj, brand = "REDE TESTE" }, CNPJEmpresa = cnpj, NomeEmpresaOuRede = "REDE TESTE" })
            };
            DataLake dataLake = criarDataLake();

            // Two batches go through the same DataLake instance. The second reuses the token from
            // the first, so only one /token request is expected.
            dataLake.Send(lote);
            dataLake.Send(new List<MensagemDataLake> { mensagemProduto("8") });

            // Posts follow the fixed group order of stores, products, then sales, whatever the
            // order of the messages in the batch. The second batch adds one more products post.
            Assert.Equal(new[] { "/token", "/lojas", "/produtos", "/vendas", "/produtos" }, requisicoes.Select(r => r.Caminho));
            Assert.Equal("posto", (string)requisicoes[0].Corpo["username"]);
            Assert.Equal("s3nh@", (string)requisicoes[0].Corpo["password"]);
            Assert.Single(tokens);
            // Every post after the login carries the single token as a Bearer header.
            Assert.All(requisicoes.Skip(1), r => Assert.Equal("Bearer " + tokens[0], r.Cabecalhos["Authorization"]));

            Requisicao lojas = requisicoes[1];
            Assert.Equal(cnpj, lojas.Cabecalhos["datalake-storeCnpj"]);
            Assert.Equal("REDE TESTE", lojas.Cabecalhos["datalake-storeBrand"]);
            Assert.Equal(cnpj, (string)lojas.Corpo.Single()["cnpj"]);

            Requisicao produtos = requisicoes[2];
            // A product message is sent as a partial load, shown by the header value false.
            Assert.Equal("false", produtos.Cabecalhos["datalake-full"]);
            Assert.Equal("7", (string)produtos.Corpo.Single()["productCode"]);

            // Both sale messages of the store and day go in one post, their items together.
            Requisicao vendas = requisicoes[3];
            Assert.Equal("2026-03-10", vendas.Cabecalhos["datalake-datetime"]);
            Assert.Equal(cnpj, vendas.Cabecalhos["datalake-storeCnpj"]);
            // Items keep message order: 1 and 2 from the first sale message, then 1 from the
            // second.
            Assert.Equal(new short[] { 1, 2, 1 }, vendas.Corpo.Select(i => (short)i["sequenceNumber"]));
        }

        [Fact]
        public void Send_LoginRecusado_NadaEnviadoENovoLoginNoLoteSeguinte()
        {
            DataLake dataLake = criarDataLake();
            // The login is refused before the first Send.
            recusarLogin = true;

            // The refused login makes Send throw HttpRequestException, and no data post follows
            // it.
            Assert.Throws<HttpRequestException>(() => dataLake.Send(new List<MensagemDataLake> { mensagemProduto("7") }));
            Assert.Equal(new[] { "/token" }, requisicoes.Select(r => r.Caminho));

            recusarLogin = false;
            // The next batch logs in again instead of reusing the failed login, and then posts.
            dataLake.Send(new List<MensagemDataLake> { mensagemProduto("7") });

            Assert.Equal(new[] { "/token", "/token", "/produtos" }, requisicoes.Select(r => r.Caminho));
            // The only token handed out is the one the post used.
            Assert.Equal("Bearer " + tokens.Single(), requisicoes[2].Cabecalhos["Authorization"]);
        }
    }
}
