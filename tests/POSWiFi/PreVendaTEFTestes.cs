using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.POSWiFi.Business;
using Melnorel.RenlaZa.Tests.Business;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.POSWiFi
{
    /// <summary>
    /// Finishing of a TEF pre-sale of a POS terminal (Operacao.EfetivarPreVendaTEF), as the D-TEF
    /// terminal flow asks for it before answering the terminal, in a fresh database.
    /// </summary>
    public class PreVendaTEFTestes
    {
        private static readonly Lazy<DAO.ConexaoBancoDados> banco = new Lazy<DAO.ConexaoBancoDados>(() => BancoTeste.CriarBanco("e5_prevendatef"));

        /// <summary>
        /// The D-TEF POS queues of PFPOSWiFi (ControladorPOSDTEF) behind the TEF_POS licence check, which
        /// refuses: inicializarPOSDTEF (the point after the check) with the Service Bus namespace the
        /// [POSDTEF] ServiceBus setting names, the stand-in on the local RabbitMQ broker. A terminal's request
        /// put on the till's request queue is answered on the response queue by tratarRequisicaoPorTerminal,
        /// under the session the request named; a malformed one ends in the queue's dead-letter queue.
        /// </summary>
        [Fact]
        public void RequisicaoDoPOSNaFilaDoPDVERespondidaNaFilaDeRespostas() => PostoTeste.NoPrograma(() =>
        {
            // As ControladorPOSDTEF.Iniciar connects, up to the licence check.
            var bancoPOS = BancoTeste.CriarBanco("i23_posdtef");
            Operacao.ConexaoBancoCFWin = new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "i23_posdtef", DadosConexao = bancoPOS.DadosConexao, Senha = bancoPOS.Senha };
            Sistema.UsarControleSessaoThreadSafe = true;
            Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;
            Sistema.ConfigurarSessao(Operacao.ConexaoBancoCFWin);
            Sistema.InicializarRegistro();
            Assert.False(Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.TEF_POS, 0, false));
            // Behind the licence: the till's registration serial, which names its request queue.
            Sistema.Registro.NumeroSerieRegistroPdv = "11222333000181";
            string filaRequisicao = "smartposreq-11222333000181", filaResposta = "smartposresp", filaMortas = filaRequisicao + "/$DeadLetterQueue";
            var ini = new AMS.Profile.Ini(Path.Combine(Util.PastaExecutavel, @"..\Config\cfwin.ini"));
            ini.SetValue("POSDTEF", "ServiceBus", "Endpoint=sb://localhost:5672/;SharedAccessKeyName=guest;SharedAccessKey=guest");
            // And the cfwin.cfg the installation leaves beside the program, which the start reads.
            if (!File.Exists(Path.Combine(Util.PastaExecutavel, "cfwin.cfg")))
                File.WriteAllText(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), string.Empty);

            var fabrica = new ConnectionFactory { HostName = "localhost", UserName = "guest", Password = "guest" };
            using (IConnection conexao = fabrica.CreateConnection())
            using (IModel canal = conexao.CreateModel())
            {
                // The namespace's response queue, shared by the tills; the request queue is the till's to create.
                canal.QueueDeclare(filaResposta, true, false, false, null);
                canal.QueuePurge(filaResposta);
                canal.QueueDelete(filaRequisicao);
                canal.QueueDelete(filaMortas);

                var controlador = new ControladorPOSDTEF();
                var servico = new Thread(() => typeof(ControladorPOSDTEF).GetMethod("inicializarPOSDTEF", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(controlador, new object[] { 1, true, 45, false, true, true, false })) { IsBackground = true };
                servico.Start();
                try
                {
                    // The POS's request, once the till has created its queue (the reply goes to the session it names).
                    Esperar(() => filaExiste(conexao, filaRequisicao));
                    IBasicProperties propriedades = canal.CreateBasicProperties();
                    propriedades.Headers = new Dictionary<string, object> { { "ReplyToSessionId", "sessao-pos-1" } };
                    canal.BasicPublish(string.Empty, filaRequisicao, propriedades, Encoding.UTF8.GetBytes(
                        "{\"cabecalho\":{\"operacao\":\"parametros\",\"tipo\":\"requisicao\",\"origem\":\"pos\",\"destino\":\"automacao\",\"numeroSerie\":\"POS0001\"},\"dados\":{}}"));
                    BasicGetResult resposta = null;
                    Esperar(() => (resposta = canal.BasicGet(filaResposta, true)) != null);
                    Assert.NotNull(resposta);
                    Assert.Equal("sessao-pos-1", Encoding.UTF8.GetString((byte[])resposta.BasicProperties.Headers["SessionId"]));
                    JObject json = JObject.Parse(Encoding.UTF8.GetString(resposta.Body.ToArray()));
                    Assert.Equal("parametros", (string)json["cabecalho"]["operacao"]);
                    Assert.Equal("POS0001", (string)json["cabecalho"]["numeroSerie"]);
                    Assert.NotNull(json["dados"]["parametros"]["versao"]);
                    // The request was taken from the till's queue (completed by the handler).
                    Assert.Equal(0u, canal.MessageCount(filaRequisicao));

                    // A malformed request fails the handler: delivered again up to the queue's maximum delivery
                    // count, then dead-lettered.
                    canal.BasicPublish(string.Empty, filaRequisicao, propriedades, Encoding.UTF8.GetBytes("{\"cabecalho\":"));
                    Esperar(() => filaExiste(conexao, filaMortas));
                    Esperar(() => (resposta = canal.BasicGet(filaMortas, true)) != null);
                    Assert.Equal("{\"cabecalho\":", Encoding.UTF8.GetString(resposta.Body.ToArray()));
                }
                finally
                {
                    controlador.EncerrarOperacoesServico();
                    servico.Abort();
                    ini.RemoveEntry("POSDTEF", "ServiceBus");
                }
            }
        });

        private static bool filaExiste(IConnection conexao, string fila)
        {
            using (IModel canal = conexao.CreateModel())
            {
                try
                {
                    canal.QueueDeclarePassive(fila);
                    return true;
                }
                catch (RabbitMQ.Client.Exceptions.OperationInterruptedException)
                {
                    return false;
                }
            }
        }

        private static void Esperar(Func<bool> condicao)
        {
            DateTime limite = DateTime.Now.AddSeconds(60);
            while (!condicao())
            {
                Assert.True(DateTime.Now < limite, "Tempo esgotado esperando a fila");
                Thread.Sleep(500);
            }
        }

        [Fact]
        public void PreVendaNaoEfetivadaSemCaixaAbertoFicaComErroNaFinalizacao()
        {
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "e5_prevendatef", DadosConexao = banco.Value.DadosConexao, Senha = banco.Value.Senha });
            // The pre-sale as the payment step leaves it: paid, waiting to be finished.
            var preVenda = new PreVendaTEF { DataHoraCPU = DateTime.Now, NumeroTerminal = 1, Situacao = StatusPreVendaTEF.PagamentoEfetuado };
            Melnorel.RenlaZa.Business.DAO.Salvar(preVenda);

            // No till is open on PDV 1, so the sale cannot be effected.
            Melnorel.RenlaZa.POSWiFi.Business.Operacao.EfetivarPreVendaTEF(preVenda.Id, 1);

            Sistema.Sessao.Clear();
            preVenda = Melnorel.RenlaZa.Business.DAO.RecuperarUnico<PreVendaTEF>(preVenda.Id);
            // The terminal flow reads this flag to undo the card payment instead of printing receipts.
            Assert.True(preVenda.Finalizado);
            Assert.True(preVenda.ErroNaFinalizacao);
        }

        /// <summary>
        /// The D-TEF POS asks to cancel (apiCancelaOperacao) while the till issues the fiscal document
        /// of its latest pre-sale: the pre-sale is left as it is, not cancelled nor finished again.
        /// </summary>
        [Fact]
        public void CancelamentoDoPOSDuranteAEmissaoDoDocumentoFiscalNaoCancelaAPreVenda()
        {
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "e5_prevendatef", DadosConexao = banco.Value.DadosConexao, Senha = banco.Value.Senha });
            var preVenda = new PreVendaTEF { DataHoraCPU = DateTime.Now, NumeroTerminal = 7, Situacao = StatusPreVendaTEF.ProcessandoEmissaoComprovanteFiscal };
            Melnorel.RenlaZa.Business.DAO.Salvar(preVenda);
            ControladorPOSDTEF.POS = new POSLog();
            ControladorPOSDTEF.POS.InicializarObjetosLogPorTerminal(0);

            dynamic parametros = new System.Dynamic.ExpandoObject();
            parametros.idOperacaoAC = "0";
            parametros.formaPagamento = "1";
            typeof(InteracaoPOSDTEF).GetMethod("apiCancelaOperacao", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new InteracaoPOSDTEF("POS0007", null), new object[] { 7, parametros });

            Sistema.Sessao.Clear();
            preVenda = Melnorel.RenlaZa.Business.DAO.RecuperarUnico<PreVendaTEF>(preVenda.Id);
            Assert.Equal(StatusPreVendaTEF.ProcessandoEmissaoComprovanteFiscal, preVenda.Situacao);
            Assert.False(preVenda.Finalizado);
        }
    }
}
