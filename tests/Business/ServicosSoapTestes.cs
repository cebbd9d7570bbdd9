/*
 * The till's functions that call a SOAP or TCP service (Seicon, NFS-e, cheque check, safes,
 * promotions, PAF file sending), run as the till runs them against the service's stand-in in
 * stubs/, behind the licence check (which stays in force: no key is made).
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    public class ServicosSoapTestes
    {
        /// <summary>
        /// A stand-in's data folder with the files given (name, content).
        /// </summary>
        static string PastaDados(string nome, params (string Arquivo, string Conteudo)[] arquivos)
        {
            string pasta = Path.Combine(Path.GetTempPath(), "t26b_" + nome);
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            foreach (var arquivo in arquivos)
                File.WriteAllText(Path.Combine(pasta, arquivo.Arquivo), arquivo.Conteudo);
            return pasta;
        }

        /// <summary>
        /// Seicon card: a payment of 15.50 (PDV.RealizarPagamento's Seicon branch, TEF.RealizarTransacaoSeicon)
        /// with the card's password asked after the manager's first reply, then the menu's balance query
        /// (PDV "Opções - Seicon", Consulta de saldo) shows what is left on the card.
        /// </summary>
        [Fact]
        public void PagamentoECartaoSeiconComSenhaESaldo() => PostoTeste.NoPrograma(() =>
        {
            string pasta = PastaDados("seicon", ("cartoes.cfg", "6062825000000001=4567;100.00\n"));
            var servidor = new Seicon.ServidorSeicon(8216, pasta);
            servidor.Iniciar();
            try
            {
                var posto = new PostoTeste("t26b_seicon", (PerfisLogicos.SEICON_IP, "127.0.0.1"), (PerfisLogicos.SEICON_PORTA, "8216"));
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                posto.EntrarNoPDV();
                posto.AbrirCaixa("1");
                Assert.True(TEF.InicializarTEFSeicon());
                posto.Operador.Respostas["número do cartão"] = "6062825000000001";
                posto.Operador.Respostas["senha"] = "4567";

                TransacaoSeicon pagamento = TEF.RealizarTransacaoSeicon(TiposTransacaoSeicon.Venda, 15.50, 123, posto.Frentista);

                Assert.True(pagamento.TransacaoAprovada, pagamento.Status);
                Assert.Contains("Informe a senha do cartão", posto.Operador.Perguntas);
                Assert.Equal("1", pagamento.AutorizacaoOperacao);
                Assert.Equal(84.50, pagamento.Saldo);
                TransacaoSeicon saldo = TEF.RealizarTransacaoSeicon(TiposTransacaoSeicon.ConsultaSaldo, 0, 0, null);
                Assert.True(saldo.TransacaoAprovada, saldo.Status);
                Assert.Equal(84.50, saldo.Saldo);
                Assert.Contains("1=6062825000000001;15.50", File.ReadAllText(Path.Combine(pasta, "transacoes.cfg")));
            }
            finally
            {
                servidor.Parar();
            }
        });

        /// <summary>
        /// Safe deposits (till menu "Sangria de depósitos do cofre", Caixa.GerarSangriasDepositosBrinks): the safe's
        /// deposit the service lists becomes a withdrawal (sangria) of the shift, and its receipt is confirmed.
        /// </summary>
        [Fact]
        public void DepositoDoCofreViraSangriaDoCaixa() => PostoTeste.NoPrograma(() =>
        {
            string pasta = PastaDados("cofres", ("usuarios.cfg", "posto=cofre123\n"),
                ("depositos.txt", "CF01;501;MARIA CAIXA;150.00;1;DINHEIRO;" + DateTime.Today.ToString("dd/MM/yyyy") + ";10:15:00;7;0\n"
                    + "CF02;502;JOSE;80.00;1;DINHEIRO;" + DateTime.Today.ToString("dd/MM/yyyy") + ";10:20:00;8;0\n"));
            var servidor = new Cofres.ServidorCofres("http://localhost:8217/LatamWsCompusafeReceive/", pasta);
            servidor.Iniciar();
            try
            {
                var posto = new PostoTeste("t26b_cofres", (PerfisLogicos.BRINKS_USUARIO_ACESSO, "posto"), (PerfisLogicos.BRINKS_SENHA_ACESSO, "cofre123"),
                    (PerfisLogicos.UsuarioCofre, "posto"), (PerfisLogicos.SenhaCofre, Sistema.CriptografarSenha("cofre123")),
                    (PerfisLogicos.NumeroSerialCofre, "cf01"), (PerfisLogicos.DiasDepositoCofre, "1"));
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                posto.EntrarNoPDV();
                posto.AbrirCaixa("1");
                // The program's setting (CFWin.exe.config, applicationSettings): under Mono only the entry program's
                // config file is read, here the test runner's, so the test gives the value as that file would.
                var ajustes = (System.Configuration.ApplicationSettingsBase)typeof(Melnorel.RenlaZa.Business.Caixa).Assembly
                    .GetType("Melnorel.RenlaZa.Business.Properties.Settings").GetProperty("Default").GetValue(null);
                ajustes["Melnorel_RenlaZa_Business_WebServiceCofresBrinks_Service"] = "http://localhost:8217/LatamWsCompusafeReceive/Service.asmx";
                posto.Operador.Metodos["SolicitarIdentificacaoFuncionario"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.OK, posto.Frentista);
                posto.Operador.Metodos["ApresentarGridSelecao"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.OK, ((IList)a[2]).Cast<object>().ToList());

                Melnorel.RenlaZa.Business.Caixa.GerarSangriasDepositosBrinks();

                Sistema.Sessao.Clear();
                Assert.True(Sistema.Sessao.QueryOver<Sangria>().RowCount() == 1, string.Join(" | ", posto.Operador.Mensagens));
                Sangria sangria = Sistema.Sessao.QueryOver<Sangria>().List().Single();
                Assert.Equal(150.00, sangria.Valor);
                Assert.StartsWith("Depósito cofre Brinks - Recibo 501", sangria.Observacao);
                Assert.Equal("CF01;501", File.ReadAllText(Path.Combine(pasta, "enviados.txt")).Trim());
            }
            finally
            {
                servidor.Parar();
            }
        });

        /// <summary>
        /// Promotions: on opening the till window (014 PDV, Promocao.ObterConfiguracaoPromocaoServicoRemoto) the
        /// service's minimum sale value for this station is stored in the profile ValorValidoVenda; a till sale
        /// above it, once finished (PDV.FinalizarOperacao, Promocao.VerificarParticipacaoVendaPromocaoServicoRemoto),
        /// is entered in the promotion by the service.
        /// </summary>
        [Fact]
        public void ValorMinimoDaPromocaoVemDoServico() => PostoTeste.NoPrograma(() =>
        {
            string pasta = PastaDados("promocoes", ("postos.cfg", "1=30,00;31/12/2099 23:59:59;PROMOCAO DE NATAL\n"));
            var servidor = new Promocoes.ServidorPromocoes("http://localhost:8218/promocoes/", pasta);
            servidor.Iniciar();
            try
            {
                PostoTeste posto = VendaTestes.AbrirPostoSAT("t26b_promocoes", (PerfisLogicos.UrlWebServicePromocoes, "http://localhost:8218/promocoes/wsEnviarDados.asmx"),
                    (PerfisLogicos.ValorValidoVenda, "0,00"));

                Melnorel.RenlaZa.Business.Promocao.ObterConfiguracaoPromocaoServicoRemoto();

                Assert.Equal("30,00", LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorValidoVenda));

                // A till sale of 34.00 paid in cash and finished.
                Data.Venda venda = VendaTestes.VenderDoisProdutosEmDinheiro(posto);
                string[] participacao = Assert.Single(File.ReadAllLines(Path.Combine(pasta, "vendas.txt"))).Split(';');
                Assert.Equal(new[] { "1", "1", venda.NumeroCOO.ToString(), "34,00" }, participacao.Take(4));
            }
            finally
            {
                servidor.Parar();
            }
        });

        /// <summary>
        /// Cheque check (Federal Cheque, SOAP): entering the till with the check switched on (profile 158 = 1), the
        /// licence refuses it (and its access data would come from the certificate), so a cheque's consultation
        /// (Cheque.ConsultarCheque) answers from the till's own records and never calls the service.
        /// </summary>
        [Fact]
        public void ConsultaChequeFederalChequeRecusadaPelaLicenca() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("t26b_cheque", (PerfisLogicos.ConsultaChequesFederalCheque, "1"));
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");
            Assert.False(Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.ConsultaCheques));
            Assert.False(Sistema.ConsultaChequesFederalChequeAtiva);

            RetornoConsultaCheque consulta = Melnorel.RenlaZa.Business.Cheque.ConsultarCheque(null, "52998224725", null, posto.Frentista, DateTime.Today, 120.00, null);

            Assert.True(string.IsNullOrEmpty(consulta.NomeServicoExterno), consulta.NomeServicoExterno);
            Assert.Null(consulta.CodigoProtocoloConsultaServicoExterno);
            Assert.False(consulta.ErroConsultaServicoExterno);
        });

        /// <summary>
        /// NFS-e (InvoiCy, SOAP): the till window refuses to enter with NFS-e switched on (014 PDV, profile UtilizaNFSe)
        /// when the licence holds no GeracaoNFSe, and the NFS-e start (NFSe.Inicializar) takes the town and the InvoiCy
        /// key from the certificate, so no RPS is ever sent to the service here.
        /// </summary>
        [Fact]
        public void NFSeRecusadaPelaLicencaEPeloCertificado() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("t26b_nfse", (PerfisLogicos.UtilizaNFSe, "s"));
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            Assert.False(Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.GeracaoNFSe));

            Assert.False(Melnorel.RenlaZa.Business.NFSe.Inicializar(out string mensagem));
            Assert.Contains("NFS-e", mensagem);
        });
    }
}
