using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business;
using Melnorel.RenlaZa.Tests.Business;
using Xunit;

namespace Melnorel.RenlaZa.Tests.POSWiFi
{
    /// <summary>
    /// A Sitef Wi-Fi POS served by PFPOSWiFi's SiTef controller (ControladorSitefWiFi, as
    /// Operacao.Iniciar starts it from [SITEFWIFI]): the POS opens a connection with its opening,
    /// and answers each command on a new connection (field 0x115 the command's NID).
    /// </summary>
    public class SitefWiFiTestes
    {
        private const int Porta = 18494;

        [Fact]
        public void POSSitefEscolheVendaDeAbastecimentoEListaOsAbastecimentosDoBico() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("i24_sitefwifi", (PerfisLogicos.TIPO_PONTO_VENDA, "s"));
            // The forecourt (tank, pump, nozzle 1 of GASOLINA COMUM), a card of a TEF manager, the open
            // shift of PDV 1 and two dispensings of nozzle 1 left pending by the automation.
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                var cobertura = Sistema.Sessao.Get<Cobertura>(1);
                var tanque = new Tanque { Id = 1, Cobertura = cobertura, Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), DataInstalacao = DateTime.Today.AddYears(-1), TurnoInstalacao = 1 };
                var bomba = new Data.Bomba { Id = 1, Ativa = true };
                Sistema.Sessao.Save(tanque);
                Sistema.Sessao.Save(bomba);
                var bico = new Data.Bico { Id = 1, Cobertura = cobertura, Tanque = tanque, Bomba = bomba, PrecisaoEncerrante = "6,3", AutomacaoBico = 1, TipoVenda = 1 };
                Sistema.Sessao.Save(bico);
                var sitef = new GerenciadorTEF { Id = 1, Descricao = "SITEF", TipoComunicacaoTEF = TiposComunicacaoTEF.CliSiTef };
                Sistema.Sessao.Save(sitef);
                Sistema.Sessao.Save(new Data.Cartao { Id = 1, Descricao = "VISA CREDITO", Ativo = true, GerenciadorTEF = sitef, TipoOperacao = TiposCartao.Credito });
                Sistema.Sessao.Save(new Data.Caixa { PDV = Sistema.Sessao.Get<Data.PDV>(1), DataMovimento = DateTime.Today, Turno = 1, Status = TiposStatusCaixa.Aberto });
                int encerrante = 1000;
                foreach (double valor in new[] { 50.0, 119.98 })
                {
                    double quantidade = Math.Round(valor / 5.99, 3);
                    Sistema.Sessao.Save(new AbastecimentoPendente
                    {
                        Id = Melnorel.RenlaZa.Business.DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1),
                        DataHora = DateTime.Now, DataHoraAutomacao = DateTime.Now, EncerranteInicial = encerrante, EncerranteFinal = encerrante + quantidade,
                        Quantidade = quantidade, PrecoUnitario = 5.99, ValorTotal = valor, Bico = bico, Combustivel = tanque.Combustivel, Situacao = SituacoesAbastecimentoPendente.Livre,
                    });
                    encerrante += 100;
                }
                // The fuel profile of the largest dispensing accepted from the automation.
                Sistema.Sessao.CreateSQLQuery("UPDATE PERFIL_LOGICO SET TIPO_PERFIL = 2, VALOR_PADRAO = :valor WHERE PERFIL_LOGICO_ID = :id")
                    .SetParameter("valor", "1000").SetParameter("id", (int)PerfisLogicos.ValorMaximosAceitosAbastecimentosAutomacao).ExecuteUpdate();
                transacao.Commit();
            }
            Sistema.Sessao.Clear();
            // What the installation leaves beside the service: the application information file and
            // the [SITEFWIFI] section of ..\Config\cfwin.ini.
            if (Melnorel.RenlaZa.Business.InformacoesAplicativo.FromFile() == null)
                Fiscal.CriarArquivoInformacoesAplicativo();
            string[] partes = posto.Conexao.DadosConexao.Split(';');
            var ini = new AMS.Profile.Ini(Path.Combine(Util.PastaExecutavel, @"..\Config\cfwin.ini"));
            foreach (var (chave, valor) in new[] { ("Servidor", "localhost"), ("Porta", "3050"), ("Banco", partes[1]), ("Usuario", partes[2]),
                ("Senha", Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, posto.Conexao.Senha))), ("PDV", "1"),
                ("PortaComunicacaoPOSWebServer", Porta.ToString()), ("SegundosEsperaTerminal", "30") })
                ini.SetValue("SITEFWIFI", chave, valor);

            var controlador = new ControladorSitefWiFi();
            new Thread(controlador.Iniciar) { IsBackground = true }.Start();
            try
            {
                // The POS opens its session (terminal 1, its version); the service answers with the sale menu.
                Comando menu = Enviar(Mensagem(256, (0x11, "1"), (0x112, "1.00")), 90);
                Assert.Equal("04", menu.Campos[0x1001]);
                Assert.Contains("Venda abastecim.", menu.Campos[0x1006]);

                // Option 1, fuel sale: the service asks for the nozzle.
                Comando bico = Enviar(Resposta(menu, "1"), 30);
                Assert.Equal("06", bico.Campos[0x1001]);
                Assert.Contains("Numero do bico", bico.Campos[0x100E]);

                // No nozzle given (with the pump automation): the service lists the pending dispensings,
                // the two of nozzle 1.
                Comando abastecimentos = Enviar(Resposta(bico, "0"), 30);
                Assert.Equal("04", abastecimentos.Campos[0x1001]);
                string[] opcoes = abastecimentos.Campos[0x1006].Split(';');
                Assert.StartsWith("Escolha o abastecim.", opcoes[0]);
                Assert.Equal(2, opcoes.Count(o => o.StartsWith("B01 ")));
                Assert.Contains(opcoes, o => o.EndsWith("119,98"));
                Assert.Contains(opcoes, o => o.EndsWith("50,00"));

                // The POS leaves the list and then the sale: the service shows the cancellation and ends the session.
                Comando menuVenda = Enviar(Resposta(abastecimentos, null), 30);
                Assert.Contains("Cancelar", menuVenda.Campos[0x1006]);
                Comando cancelada = Enviar(Resposta(menuVenda, "4"), 30);
                Assert.Contains("Venda cancelada", cancelada.Campos[0x1006]);
                Comando fim = Enviar(Resposta(cancelada, "0"), 30);
                Assert.Equal("09", fim.Campos[0x1001]);
            }
            finally
            {
                controlador.EncerrarOperacoesServico();
            }
        });

        /// <summary>
        /// A POS switched off after its last message: the command is written on its connection and no
        /// answer comes back, so the wait ends after twice the terminal's wait and the command fails.
        /// </summary>
        [Fact]
        public void POSQueNaoRespondeOComandoFalhaAoFimDaEspera()
        {
            var escuta = new TcpListener(System.Net.IPAddress.Loopback, 0);
            escuta.Start();
            using (var terminal = new TcpClient())
            {
                terminal.Connect(System.Net.IPAddress.Loopback, ((System.Net.IPEndPoint)escuta.LocalEndpoint).Port);
                var pos = new InteracaoSitefWiFi(1, true);
                pos.InformarMensagemRecebida(1, escuta.AcceptSocket(), null);
                bool sucesso = true;
                var envio = new Thread(() => sucesso = pos.ApresentarMensagemVisor(1, "Aguarde", TiposMensagemVisor.NaoAguardar, TiposAlertaSonoro.Nenhum)) { IsBackground = true };
                envio.Start();
                Assert.True(envio.Join(15000), "A espera pela resposta do POS não terminou");
                Assert.False(sucesso);
            }
            escuta.Stop();
        }

        /// <summary>
        /// A command of the service: its message type and fields (tag and length as the service writes them).
        /// </summary>
        class Comando
        {
            public int Tipo;
            public Dictionary<int, string> Campos = new Dictionary<int, string>();
        }

        /// <summary>
        /// The POS's message: SOH, the length, a 10-byte block (version, type) and the fields, tag and
        /// length most significant byte first.
        /// </summary>
        static byte[] Mensagem(int tipo, params (int Tag, string Valor)[] campos)
        {
            var corpo = new List<byte> { 0, 1 };
            corpo.AddRange(Enumerable.Reverse(BitConverter.GetBytes(tipo)));
            corpo.AddRange(new byte[] { 0, 0x20, 0x20, 0x20 });
            foreach (var (tag, valor) in campos)
            {
                corpo.AddRange(Enumerable.Reverse(BitConverter.GetBytes(tag)));
                corpo.AddRange(Enumerable.Reverse(BitConverter.GetBytes(valor.Length)));
                corpo.AddRange(Encoding.ASCII.GetBytes(valor));
            }
            var mensagem = new List<byte> { 1 };
            mensagem.AddRange(Enumerable.Reverse(BitConverter.GetBytes(corpo.Count)));
            mensagem.AddRange(corpo);
            return mensagem.ToArray();
        }

        /// <summary>
        /// The POS's answer to a command: its NID, the status (1 done, 0 left by the user) and the output.
        /// </summary>
        static byte[] Resposta(Comando comando, string saida)
        {
            var campos = new List<(int, string)> { (0x11, "1"), (0x115, comando.Campos[0x115]), (0x1008, saida == null ? "0" : "1") };
            if (saida != null)
                campos.Add((0x1009, saida));
            return Mensagem(384, campos.ToArray());
        }

        /// <summary>
        /// Sends the message on a new connection and reads the service's command on it until the service
        /// closes it.
        /// </summary>
        static Comando Enviar(byte[] mensagem, int segundos)
        {
            using (var cliente = new TcpClient())
            {
                DateTime limite = DateTime.Now.AddSeconds(segundos);
                while (true)
                {
                    try
                    {
                        cliente.Connect(Util.ObterEnderecoIPLocal(), Porta);
                        break;
                    }
                    catch (SocketException)
                    {
                        Assert.True(DateTime.Now < limite, "O serviço não abriu a porta");
                        Thread.Sleep(500);
                    }
                }
                cliente.ReceiveTimeout = segundos * 1000;
                NetworkStream fluxo = cliente.GetStream();
                fluxo.Write(mensagem, 0, mensagem.Length);
                var recebidos = new MemoryStream();
                fluxo.CopyTo(recebidos);
                byte[] bytes = recebidos.ToArray();
                Assert.True(bytes.Length > 15, "Sem comando do serviço");
                var comando = new Comando { Tipo = BitConverter.ToInt32(bytes.Skip(7).Take(4).Reverse().ToArray(), 0) };
                int tamanho = BitConverter.ToInt32(bytes.Skip(1).Take(4).Reverse().ToArray(), 0);
                for (int posicao = 15; posicao + 8 <= 5 + tamanho;)
                {
                    int tag = BitConverter.ToInt32(bytes, posicao), tamanhoCampo = BitConverter.ToInt32(bytes, posicao + 4);
                    comando.Campos[tag] = Encoding.ASCII.GetString(bytes, posicao + 8, tamanhoCampo);
                    posicao += 8 + tamanhoCampo;
                }
                return comando;
            }
        }
    }
}
