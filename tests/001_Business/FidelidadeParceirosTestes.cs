/*
 * The till's loyalty programmes run by partners (Time Card, Dotz, Único, CRM Bonus), run as their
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

        static bool aceitaConexao(int porta)
        {
            try { using (new TcpClient("127.0.0.1", porta)) return true; }
            catch (SocketException) { return false; }
        }
    }
}
