/*
 * The till's loyalty programmes run by partners (Time Card, Dotz, CRM Bonus), run as their
 * screens run them against the partner's server on this machine (a served FTP server, or the
 * stand-in in stubs/), behind the programme's switch and the licence checks, which stay in force.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    public class FidelidadeParceirosTestes
    {
        /// <summary>
        /// A sale of two bottles of water (7.00) paid in cash in the open till, asking at its start
        /// the loyalty card (PDV_Window: Venda.TratarProgramaFidelidadeInicioVenda before the item).
        /// </summary>
        static Data.Venda VenderAguaComCartao(PostoTeste posto, string cartao)
        {
            posto.Operador.Respostas["cartão"] = cartao;
            Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
            Melnorel.RenlaZa.Business.Venda.TratarProgramaFidelidadeInicioVenda();
            ResultadoMetodo item = Melnorel.RenlaZa.Business.PDV.VenderItem(new ItemVendaResumido(new ItemVenda
            {
                Quantidade = 2, Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(2), PrecoUnitario = 3.5, ModoIdentificacaoEntidadeItemVenda = ModosIdentificacaoEntidadeItemVenda.Codigo,
            }));
            Assert.True(item.Sucesso, item.Mensagem);
            Data.FormaPagamento dinheiro = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro);
            Assert.True(Melnorel.RenlaZa.Business.PDV.RealizarPagamento(dinheiro, null, null, 7, true, null, null, 1), string.Join("|", posto.Operador.Mensagens));
            bool encerrar = false, cupomCancelado = false, efetivou = false;
            Assert.True(Melnorel.RenlaZa.Business.PDV.FinalizarOperacao(ref encerrar, ref cupomCancelado, ref efetivou), string.Join("|", posto.Operador.Mensagens));
            return Melnorel.RenlaZa.Business.Venda.RecuperarUltimaVenda();
        }

        /// <summary>
        /// Time Card: a sale scored with the customer's CPF, then the menu's "reenvio da pontuação" of the
        /// shift (MenuPrincipal.buttonEnviarPontuacaoPeriodoTimeCard_Click) uploads the sale's points file
        /// to the programme's FTP server (Debian's pyftpdlib, as .ci/run installs it).
        /// </summary>
        [Fact]
        public void TimeCardEnviaAPontuacaoDaVendaAoFTP() => PostoTeste.NoPrograma(() =>
        {
            string pasta = Path.Combine(Path.GetTempPath(), "t25b_timecard_ftp");
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 8205 -u timecard -P senha-ftp -w -d " + pasta) { UseShellExecute = false, RedirectStandardError = true });
            ftp.ErrorDataReceived += (s, e) => { };
            ftp.BeginErrorReadLine();
            try
            {
                for (int i = 0; i < 50 && !aceitaConexao(8205); i++)
                    Thread.Sleep(200);
                PostoTeste posto = VendaTestes.AbrirPostoSAT("t25b_timecard", (PerfisLogicos.FidelidadeTimeCard, "s"), (PerfisLogicos.NomeExibicaoProgramaFidelidade2, "Time Card"),
                    (PerfisLogicos.EnderecoFTPFidelidade2, "localhost:8205"), (PerfisLogicos.UsuarioFTPFidelidade2, "timecard"),
                    (PerfisLogicos.SenhaFTPFidelidade2, Sistema.CriptografarSenha("senha-ftp")));
                Assert.True(GerenciadorProgramasFidelidade.VerificarInicializacaoPrograma(ProgramasFidelidade.TimeCard));

                VenderAguaComCartao(posto, "11144477735");
                // Only points of closed shifts are sent: the shift is closed (FechamentoCaixa), all its cash counted.
                Data.Caixa caixa = Sistema.UltimoCaixa;
                posto.Operador.Metodos["SolicitarConferenciaCaixa"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Confirmou, ((System.Collections.Generic.List<TipoModalidadeCaixa>)a[1])
                    .Where(t => t.Id == 3).Select(t => new ModalidadeCaixa { TipoModalidadeCaixa = t, Valor = 7 }).ToList());
                Assert.True(Melnorel.RenlaZa.Business.Caixa.SolicitarFechamento(caixa, false, TiposSaidaRelatorioCaixa.Nenhuma), string.Join("|", posto.Operador.Mensagens));

                // The menu: the shift's period, the programmes started again, the period's points sent.
                var periodo = new RetornoSelecaoPeriodo { DataInicial = caixa.DataMovimento, DataFinal = caixa.DataMovimento, TurnoInicial = caixa.Turno, TurnoFinal = caixa.Turno };
                GerenciadorProgramasFidelidade.IniciarProgramasFidelidade();
                Assert.True(GerenciadorProgramasFidelidade.VerificarInicializacaoPrograma(ProgramasFidelidade.TimeCard));
                ResultadoMetodo envio = GerenciadorProgramasFidelidade.EnviarPontuacaoPeriodo(periodo, 0, ProgramasFidelidade.TimeCard);
                Assert.True(envio.Sucesso, envio.Mensagem);
                Assert.Equal(1, envio.Resultado);

                string linha = File.ReadAllText(Directory.GetFiles(pasta).Single()).Trim();
                string[] campos = linha.Split(';');
                Assert.Equal("1", campos[0]);
                Assert.Equal("11144477735", campos[3]);
                // 7.00 of water, 7.00 points, paid in cash.
                Assert.Equal(new[] { "7,00", "7,00", "Dinheiro" }, campos.Skip(8).Take(3));
                Assert.False(string.IsNullOrEmpty(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.UltimoIDPontuacao_TimeCard)));
                Assert.Empty(Directory.GetFiles(Path.Combine(Util.PastaExecutavel, "TimeCard")));
            }
            finally
            {
                ftp.Kill();
                ftp.WaitForExit();
            }
        });

        /// <summary>
        /// Dotz: a sale scored with the customer's CPF (the campaign and the points factor the back office gives the
        /// company, the attendant's CPF), then the menu's send of the period's points (MenuPrincipal, Dotz) logs the
        /// partner in and credits the points in the Dotz stand-in; the scoring is marked sent.
        /// </summary>
        [Fact]
        public void DotzCreditaOsPontosDaVendaAoCliente() => PostoTeste.NoPrograma(() =>
        {
            string pasta = Path.Combine(Path.GetTempPath(), "t25b_dotz");
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, "parceiros.cfg"), "posto-dotz=senha-dotz;77\n");
            var servidor = new Dotz.ServidorDotz("http://localhost:8206/dotz/", pasta);
            servidor.Iniciar();
            string cfg = Path.Combine(Util.PastaExecutavel, "cfwin.cfg");
            string cfgOriginal = File.Exists(cfg) ? File.ReadAllText(cfg) : string.Empty;
            try
            {
                // The services' addresses on this machine, in the till's external settings.
                File.WriteAllText(cfg, cfgOriginal + "\r\nURL WS Dotz SessionManager=http://localhost:8206/dotz/SessionManager.asmx\r\nURL WS Dotz EarnManager=http://localhost:8206/dotz/EarnManager.asmx\r\n");
                PostoTeste posto = VendaTestes.AbrirPostoSAT("t25b_dotz", (PerfisLogicos.FidelidadeDotz, "s"), (PerfisLogicos.Dotz_LoginName, "posto-dotz"),
                    (PerfisLogicos.Dotz_EncryptedPassword, Sistema.CriptografarSenha("senha-dotz")), (PerfisLogicos.Dotz_PartnerId, "77"), (PerfisLogicos.Dotz_LocationId, "5"));
                Assert.True(GerenciadorProgramasFidelidade.VerificarInicializacaoPrograma(ProgramasFidelidade.Dotz));
                // The back office's Dotz parameters for the company (campaign 123, one point a real) and the attendant's CPF.
                using (var transacao = Sistema.Sessao.BeginTransaction())
                {
                    var fator = new ParametroIntegracaoSistema { Id = (int)ParametrosIntegracaoSistema.Dotz_FatorConversaoPontuacao, Descricao = "Fator" };
                    var campanha = new ParametroIntegracaoSistema { Id = (int)ParametrosIntegracaoSistema.Dotz_IdentificadorCampanha, Descricao = "Campanha" };
                    Sistema.Sessao.Save(fator);
                    Sistema.Sessao.Save(campanha);
                    Sistema.Sessao.Save(new Data.ValorParametroIntegracaoSistema { Id = 1, Parametro = fator, EmpresaId = Sistema.IdEmpresa, Valor = "1" });
                    Sistema.Sessao.Save(new Data.ValorParametroIntegracaoSistema { Id = 2, Parametro = campanha, EmpresaId = Sistema.IdEmpresa, Valor = "123" });
                    Sistema.Sessao.Get<Data.Funcionario>(1).NumeroCPFCNPJ = "52998224725";
                    transacao.Commit();
                }
                Sistema.UltimoCaixa.ResponsavelAtual.NumeroCPFCNPJ = "52998224725";

                VenderAguaComCartao(posto, "11144477735");

                // The menu: the shift's period, the programmes started again, the period's points sent.
                Data.Caixa caixa = Sistema.UltimoCaixa;
                var periodo = new RetornoSelecaoPeriodo { DataInicial = caixa.DataMovimento, DataFinal = caixa.DataMovimento, TurnoInicial = caixa.Turno, TurnoFinal = caixa.Turno };
                GerenciadorProgramasFidelidade.IniciarProgramasFidelidade();
                Assert.True(GerenciadorProgramasFidelidade.VerificarInicializacaoPrograma(ProgramasFidelidade.Dotz));
                ResultadoMetodo envio = GerenciadorProgramasFidelidade.EnviarPontuacaoPeriodo(periodo, 0, ProgramasFidelidade.Dotz);
                Assert.True(envio.Sucesso, envio.Mensagem);
                Assert.Equal(1, envio.Resultado);

                // 7.00 of water in campaign 123: 7 points to the customer, from partner 77 at location 5.
                string[] credito = Assert.Single(File.ReadAllLines(Path.Combine(pasta, "creditos.txt"))).Split(';');
                Assert.Equal(new[] { "11144477735", "77", "5" }, credito.Take(3));
                Assert.Equal(new[] { "123", "7.00", "7", "7" }, credito.Skip(4));
                Sistema.Sessao.Clear();
                Assert.Equal(SituacoesEnvioPontuacaoProgramaFidelidade.Enviada, Sistema.Sessao.QueryOver<PontuacaoProgramaFidelidade>().SingleOrDefault().SituacaoEnvio);
            }
            finally
            {
                File.WriteAllText(cfg, cfgOriginal);
                servidor.Parar();
            }
        });

        static bool aceitaConexao(int porta)
        {
            try { using (new TcpClient("127.0.0.1", porta)) return true; }
            catch (SocketException) { return false; }
        }
    }
}
