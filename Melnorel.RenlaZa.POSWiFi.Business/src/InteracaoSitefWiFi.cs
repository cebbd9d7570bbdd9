/*
 * Drives Wi-Fi card terminals with one reply per connection. Each command method builds a Mensagem
 * through Comandos, tags it with a random NID and hands it to enviarMensagemPOS. That method
 * writes it to the socket the terminal last opened, closes it, and waits until
 * InformarMensagemRecebida stores the terminal's next socket and parsed reply. Incoming bytes are
 * framed by ObterMensagem, and reply values are read as length-prefixed fields through
 * CapturaCampos and CapturaCampoEspecifico. Per-terminal state sits in dictionaries keyed by
 * terminal number and is reset by DesconectarTerminal, while recent NIDs and the NID reserved for
 * the next payment are static and shared by all instances.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    /// <summary>
    /// Each dictionary holds one socket and one reply per terminal number, so a second command sent
    /// to the same terminal before the first reply arrives would overwrite the first one's slots.
    /// </summary>
    public class InteracaoSitefWiFi : POS
    {
        #region Variaveis

        /// <summary>
        /// Wait limit in seconds passed to the terminal for prompts; the display methods replace it
        /// with 3 or 1 for short-lived messages.
        /// </summary>
        private short timeOutSegundos = 60;
        /// <summary>
        /// Latest parsed reply per terminal. enviarMensagemPOS sets the entry to null after sending
        /// and waits for it to become non-null again, and DesconectarTerminal leaves it null, which
        /// VerificarStatusTerminal reads as disconnected.
        /// </summary>
        private Dictionary<int, MensagemRecebidaSitef> mensagemRecebida = new Dictionary<int, MensagemRecebidaSitef>();
        /// <summary>
        /// Socket of the connection the terminal opened to deliver its latest message; the next
        /// command is written back on it, after which it is closed and set to null until the
        /// terminal connects again.
        /// </summary>
        private Dictionary<int, Socket> socketHandle = new Dictionary<int, Socket>();
        /// <summary>
        /// Static, so shared by every instance: the last 100 NIDs handed out, used to keep a new
        /// NID from repeating a recent one.
        /// </summary>
        private static IList<int> ultimosNIDTransacoes = new List<int>();
        /// <summary>
        /// NID reserved by ObterNIDProximoComandoTransacaoTEF and consumed by
        /// ExecutarTransacaoPagamentoTEF; static, so the reservation is shared across instances.
        /// </summary>
        private static int nidProximaTransacaoTEF = 0;
        /// <summary>
        /// Per-terminal list that DesconectarTerminal resets to an empty list.
        /// </summary>
        private Dictionary<int, IList<string>> transacoesAConfirmar = new Dictionary<int, IList<string>>();
        /// <summary>
        /// Terminals that EncerrarComunicacao disconnects one by one.
        /// </summary>
        private IList<int> listaTerminais = new List<int>();

        #endregion

        #region Propriedades

        /// <summary>
        /// Each read draws a new id, so callers read it once into a local that is both sent with
        /// the command and checked against field 0x115 of the reply.
        /// </summary>
        private static int NIDTransacao
        {
            get
            {
                int nidTransacao = 0;

                do
                {
                    // Random.Next(1, 99999) excludes the upper bound, so ids run from 1 to 99998;
                    // the loop redraws while the value is among the recent ones.
                    nidTransacao = new Random().Next(1, 99999);
                } while (ultimosNIDTransacoes.Contains(nidTransacao));

                // Keeps the history at 100 entries: the oldest id leaves before the new one is
                // added, so that id can be drawn again afterwards.
                if (ultimosNIDTransacoes.Count == 100)
                    ultimosNIDTransacoes.RemoveAt(0);

                ultimosNIDTransacoes.Add(nidTransacao);

                return nidTransacao;
            }
        }

        #endregion

        #region Propriedades herdadas

        /// <summary>
        /// Reserves an id for the next payment. ExecutarTransacaoPagamentoTEF does not draw its own
        /// id and sends whatever was stored here, so this must be called before it.
        /// </summary>
        public override int ObterNIDProximoComandoTransacaoTEF()
        {
            nidProximaTransacaoTEF = NIDTransacao;

            return nidProximaTransacaoTEF;
        }

        #endregion

        #region Construtores

        /// <summary>
        /// Defaults to a 60-second wait and to printing fiscal documents on the terminal.
        /// </summary>
        public InteracaoSitefWiFi() : this(60, true) { }

        public InteracaoSitefWiFi(int timeOutSegundos, bool imprimirDocumentoFiscalPOS)
        {
            ImpressaoViaPOS = imprimirDocumentoFiscalPOS;
            TipoTEF = TiposTEF.InteracaoSitefWiFi;
            // Cast to short, so the value must fit in 1 to 32767 to keep its meaning; for example
            // 40000 would wrap to -25536.
            this.timeOutSegundos = (short)timeOutSegundos;
        }

        #endregion


        #region Métodos herdados

        /// <summary>
        /// Os terminais Sitef WiFi se conectam ao servidor aberto pelo ControladorSitefWiFi; aqui só
        /// vale o tempo de espera informado.
        /// </summary>
        public override bool IniciarComunicacao(string nomeEmpresa, string nomeVersaoAplicativo, string pastaLogs, int primeiraPortaTCP, int numeroTerminais, int _timeOutSeconds)
        {
            this.timeOutSegundos = (short)_timeOutSeconds;

            return true;
        }

        public override bool DispararAlertaSonoro(int numeroTerminal, TiposAlertaSonoro tipoAlerta)
        {
            bool sucessoComando = false;
            int NID = NIDTransacao;

            enviarMensagemPOS(numeroTerminal, Comandos.ExibeMsg("", NID, 1, (tipoAlerta != TiposAlertaSonoro.Nenhum)), NID, out sucessoComando);

            return sucessoComando;
        }

        public override bool AguardarPressionamentoTecla(int numeroTerminal, out short teclaPressionada)
        {
            return this.AguardarPressionamentoTecla(numeroTerminal, this.timeOutSegundos, true, out teclaPressionada);
        }

        public override bool AguardarPressionamentoTecla(int numeroTerminal, short _timeOutSeconds, bool apresentarMensagemTempoExcedido, out short teclaPressionada)
        {
            bool sucessoComando = false;
            teclaPressionada = 0;
            int NID = NIDTransacao;

            enviarMensagemPOS(numeroTerminal, Comandos.ExibeMsgAguardaTecla("", NID, false, _timeOutSeconds), NID, out sucessoComando);

            if (sucessoComando)
                teclaPressionada = (short)(CapturaCampoEspecifico(mensagemRecebida[numeroTerminal].Campos, 0x1009).ToInt32());
            else if (apresentarMensagemTempoExcedido)
                this.ApresentarMensagemVisor(numeroTerminal, "Tempo excedido", TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Erro);

            return sucessoComando;
        }

        /// <summary>
        /// O protocolo Sitef WiFi (Comandos) não tem operação administrativa.
        /// </summary>
        public override bool ExecutarOperacaoAdministrativa(int numeroTerminal, out TransacaoTEFDiscado dadosTransacao)
        {
            dadosTransacao = null;

            return false;
        }

        /// <summary>
        /// Shortcut for the full overload that discards the pressed key.
        /// </summary>
        public override bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, TiposAlertaSonoro tipoAlertaSonoro)
        {
            short teclaPressionada;

            return this.ApresentarMensagemVisor(numeroTerminal, mensagem, tipoMensagemVisor, out teclaPressionada, false, tipoAlertaSonoro);
        }

        public override bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, out short teclaPressionada, TiposAlertaSonoro tipoAlertaSonoro)
        {
            return ApresentarMensagemVisor(numeroTerminal, mensagem, tipoMensagemVisor, out teclaPressionada, false, tipoAlertaSonoro);
        }

        /// <summary>
        /// Shows a message and, when the command succeeds, returns the key code the terminal
        /// reports in field 0x1009; on failure teclaPressionada stays 0.
        /// </summary>
        public override bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, out short teclaPressionada, bool apresentandoMsgErroComando, TiposAlertaSonoro tipoAlertaSonoro)
        {
            bool sucessoComando = false;
            teclaPressionada = 0;
            // Read once so the same NID travels in the command and in the reply check.
            int NID = NIDTransacao;
            short timeOut = this.timeOutSegundos;
            // Carriage returns become <br>, the line-break markup sent to the terminal display;
            // accents are removed before the command is built.
            mensagem = mensagem.Replace("\r", "<br>");

            Mensagem mensagemEnviar;

            // Waiting for a key uses the configured timeout; the other kinds pick a fixed display
            // time below.
            if (tipoMensagemVisor == TiposMensagemVisor.AguardarPressionamentoTecla)
            {
                mensagemEnviar = Comandos.ExibeMsgAguardaTecla(Util.RemoverAcentos(mensagem), NID, (tipoAlertaSonoro != TiposAlertaSonoro.Nenhum), timeOut);
            }
            else
            {
                // AguardarTempoVisualizacao keeps the message for 3 seconds and NaoAguardar for 1;
                // any other kind keeps the configured value.
                if (tipoMensagemVisor == TiposMensagemVisor.AguardarTempoVisualizacao) timeOut = 3;
                else if (tipoMensagemVisor == TiposMensagemVisor.NaoAguardar) timeOut = 1;

                // The sound flag is true for any alert type other than Nenhum.
                mensagemEnviar = Comandos.ExibeMsg(Util.RemoverAcentos(mensagem), NID, timeOut, (tipoAlertaSonoro != TiposAlertaSonoro.Nenhum));
            }

            enviarMensagemPOS(numeroTerminal, mensagemEnviar, NID, out sucessoComando);

            // Field 0x1009 holds the terminal's answer, and ToInt32 turns it into the key code.
            if (sucessoComando)
                teclaPressionada = (short)(CapturaCampoEspecifico(mensagemRecebida[numeroTerminal].Campos, 0x1009).ToInt32());

            return sucessoComando;
        }

        /// <summary>
        /// Asks a yes/no question. resposta is Sim only when field 0x1009 of the stored reply holds
        /// 1; every other value leaves it Nao.
        /// </summary>
        public override bool ApresentarMensagemVisorSimNao(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, TiposAlertaSonoro tipoAlertaSonoro, out RespostaSimNao resposta)
        {
            bool sucessoComando = false;
            short teclaPressionada = 0;
            int NID = NIDTransacao;
            short timeOut = this.timeOutSegundos;
            resposta = RespostaSimNao.Nao;            
            mensagem = mensagem.Replace("\r", "<br>");

            if (tipoMensagemVisor == TiposMensagemVisor.AguardarTempoVisualizacao) timeOut = 3;
            else if (tipoMensagemVisor == TiposMensagemVisor.NaoAguardar) timeOut = 1;

            Mensagem mensagemEnviar = Comandos.ColetaSimNao(Util.RemoverAcentos(mensagem), NID, (tipoAlertaSonoro != TiposAlertaSonoro.Nenhum), timeOut);

            enviarMensagemPOS(numeroTerminal, mensagemEnviar, NID, out sucessoComando);

            // The key is read only when the command succeeded; only the value 1 turns resposta into
            // Sim.
            if (sucessoComando)
                teclaPressionada = (short)(CapturaCampoEspecifico(mensagemRecebida[numeroTerminal].Campos, 0x1009).ToInt32());

            if (teclaPressionada == 1)
                resposta = RespostaSimNao.Sim;

            return sucessoComando;
        }

        /// <summary>
        /// Asks the terminal to confirm the transaction when Situacao is Aprovada, and to not
        /// confirm it otherwise. The transaction is identified by the pre-sale id plus its CPU date
        /// as yyyyMMdd and time as HHmmss. qtdeTransacoesConfirmadas ends at 1 on success and 0
        /// otherwise, and pagamentoCartao stays null.
        /// </summary>
        public override bool ConfirmarTransacaoTEF(int numeroTerminal, Data.PreVendaTEF preVendaTef, bool apresentarMensagemErroInterno, out DetalhePagamentoCartao pagamentoCartao, out int qtdeTransacoesConfirmadas)
        {
            bool confirmada = false, sucessoComando = false;
            int NID = NIDTransacao;
            pagamentoCartao = null;
            qtdeTransacoesConfirmadas = 0;

            if (preVendaTef.Situacao == StatusPreVendaTEF.Aprovada)
                confirmada = true;
            else
                confirmada = false;

            string data = preVendaTef.DataHoraCPU.ToString("yyyyMMdd");
            string hora = preVendaTef.DataHoraCPU.ToString("HHmmss");

            Mensagem mensagemEnviar = Comandos.ConfirmaTransacao(NID, confirmada, preVendaTef.Id.ToString(), data, hora);

            enviarMensagemPOS(numeroTerminal, mensagemEnviar, NID, out sucessoComando);

            if (sucessoComando)
            {
                qtdeTransacoesConfirmadas += 1;
            }

            return sucessoComando;
        }

        /// <summary>
        /// Sends the end command without waiting for a reply, then drops this terminal's pending
        /// confirmations, socket and reply while keeping the keys. It always returns true, whatever
        /// the send did.
        /// </summary>
        public override bool DesconectarTerminal(int numeroTerminal)
        {
            bool sucessoComando = false;
            int NID = NIDTransacao;
            Mensagem mensagemEnviar = Comandos.Fim(NID);

            // aguardar set to false makes enviarMensagemPOS return right after writing instead of
            // waiting for a reply.
            enviarMensagemPOS(numeroTerminal, mensagemEnviar, NID, out sucessoComando, false);

            if (!transacoesAConfirmar.IsNullOrEmpty())
            {
                if (transacoesAConfirmar.ContainsKey(numeroTerminal))
                    transacoesAConfirmar[numeroTerminal] = new List<string>();
            }

            if (!socketHandle.IsNullOrEmpty())
            {
                if (socketHandle.ContainsKey(numeroTerminal))
                    socketHandle[numeroTerminal] = null;
            }

            // A null reply makes VerificarStatusTerminal report Desconectado.
            if (!mensagemRecebida.IsNullOrEmpty())
            {
                if (mensagemRecebida.ContainsKey(numeroTerminal))
                    mensagemRecebida[numeroTerminal] = null;
            }

            return true;
        }

        /// <summary>
        /// Disconnects every terminal in listaTerminais in turn.
        /// </summary>
        public override void EncerrarComunicacao()
        {
            foreach (int terminal in listaTerminais)
            {
                this.DesconectarTerminal(terminal);
            }
        }

        /// <summary>
        /// Runs a card payment. It sends the amount in cents (ValorTotal 12.5 becomes "1250") with
        /// the pre-sale id and CPU date and time, tagged with the NID reserved by
        /// ObterNIDProximoComandoTransacaoTEF. On success the reply is unpacked into
        /// transacaoCliSiTef, and dadosTransacao is always null.
        /// </summary>
        public override bool ExecutarTransacaoPagamentoTEF(int numeroTerminal, Data.PreVendaTEF preVendaTEF, out TransacaoTEFDiscado dadosTransacao, out TransacaoCliSiTef transacaoCliSiTef, out bool canceladoPeloUsuario)
        {
            bool sucessoComando = false;
            // Uses the reserved NID instead of a new one; it is 0 until a reservation is made and
            // keeps the last reservation afterwards, and the reply's field 0x115 must match it.
            int NID = nidProximaTransacaoTEF;
            string data = preVendaTEF.DataHoraCPU.ToString("yyyyMMdd");
            string hora = preVendaTEF.DataHoraCPU.ToString("HHmmss");
            Mensagem mensagemEnviar = Comandos.TEF(NID, "", (preVendaTEF.ValorTotal * 100).ToString(), preVendaTEF.Id.ToString(), data, hora);

            enviarMensagemPOS(numeroTerminal, mensagemEnviar, NID, out sucessoComando);

            transacaoCliSiTef = new TransacaoCliSiTef();
            dadosTransacao = null;

            // Only a successful reply is unpacked; otherwise transacaoCliSiTef stays a freshly
            // created, empty TransacaoCliSiTef.
            if (sucessoComando)
            {
                this.obterDadosTransacaoCliSiTef(numeroTerminal, mensagemRecebida[numeroTerminal], ref transacaoCliSiTef, preVendaTEF.ValorTotal);
            }

            // Field 18 (0x12) is the same field enviarMensagemPOS compares with "00" for result
            // messages; here "02" marks a cancel by the user.
            canceladoPeloUsuario = mensagemRecebida.ContainsKey(numeroTerminal) && mensagemRecebida[numeroTerminal] != null && CapturaCampoEspecifico(mensagemRecebida[numeroTerminal].Campos, 18) == "02";

            return sucessoComando;
        }

        public override bool SolicitarEntradaDadoTerminal(int numeroTerminal, string mensagem, string formato, int numMinimoDigitos, int numMaximoDigitos, bool alfaNumerico, bool mascararCaracteres, out string dadoDigitado)
        {
            return SolicitarEntradaDadoTerminal(numeroTerminal, mensagem, formato, numMinimoDigitos, numMaximoDigitos, alfaNumerico, mascararCaracteres, out dadoDigitado, null);
        }

        /// <summary>
        /// Collects typed input, passing the format, length range, alphanumeric and masking options
        /// straight to ColetaCampo. The typed text comes back in field 0x1009, and dadoDigitado
        /// stays empty if the command fails.
        /// </summary>
        public override bool SolicitarEntradaDadoTerminal(int numeroTerminal, string mensagem, string formato, int numMinimoDigitos, int numMaximoDigitos, bool alfaNumerico, bool mascararCaracteres, out string dadoDigitado, string valorInicial)
        {
            bool sucessoComando = false;
            dadoDigitado = string.Empty;
            int NID = NIDTransacao;
            mensagem = mensagem.Replace("\r", "<br>");

            Mensagem mensagemEnviar = Comandos.ColetaCampo(Util.RemoverAcentos(mensagem), NID, formato, numMinimoDigitos, numMaximoDigitos, alfaNumerico, mascararCaracteres, valorInicial, this.timeOutSegundos);

            enviarMensagemPOS(numeroTerminal, mensagemEnviar, NID, out sucessoComando);

            if (sucessoComando)
            {
                dadoDigitado = CapturaCampoEspecifico(mensagemRecebida[numeroTerminal].Campos, 0x1009);
            }

            return sucessoComando;
        }

        public override bool SolicitarSelecaoOpcaoMenu(int numeroTerminal, string tituloMenu, List<string> opcoesMenu, out int indiceOpcaoSelecionada)
        {
            return SolicitarSelecaoOpcaoMenu(numeroTerminal, tituloMenu, opcoesMenu, out indiceOpcaoSelecionada, true, true);
        }

        /// <summary>
        /// Shows a menu and returns the chosen option as a zero-based index into opcoesMenu.
        /// </summary>
        public override bool SolicitarSelecaoOpcaoMenu(int numeroTerminal, string tituloMenu, List<string> opcoesMenu, out int indiceOpcaoSelecionada, bool apresentarMensagemOperacaoCancelada, bool apresentarMensagemTempoExcedido)
        {
            bool sucessoComando = false;
            indiceOpcaoSelecionada = 0;
            int NID = NIDTransacao;
            List<string> opcoesMenuAlterado = new List<string>();
            // Accents are removed from each option in a copy; the caller's list is left as given.
            opcoesMenu.ForEach(delegate(string texto)
            {
                opcoesMenuAlterado.Add(texto.RemoverAcentos());
            });
            tituloMenu = tituloMenu.Replace("\r", "<br>");

            Mensagem mensagemEnviar = Comandos.ColetaMenu(Util.RemoverAcentos(tituloMenu), opcoesMenuAlterado.ToArray(), NID, this.timeOutSegundos);


            enviarMensagemPOS(numeroTerminal, mensagemEnviar, NID, out sucessoComando);


            if(sucessoComando)
            {
                indiceOpcaoSelecionada = CapturaCampoEspecifico(mensagemRecebida[numeroTerminal].Campos, 0x1009).ToInt32();
                // The terminal numbers options from 1, so choosing the first option ("1") gives
                // index 0; on failure the index stays 0.
                indiceOpcaoSelecionada = indiceOpcaoSelecionada - 1;
            }

            return sucessoComando;
        }

        /// <summary>
        /// Reports Desconectado when no reply is stored for the terminal; otherwise it judges by
        /// field 0x112 of the last reply. The method itself always returns true.
        /// </summary>
        public override bool VerificarStatusTerminal(int numeroTerminal, out StatusTerminal status)
        {
            if (mensagemRecebida.IsNullOrEmpty() || !mensagemRecebida.ContainsKey(numeroTerminal) || mensagemRecebida[numeroTerminal] == null || mensagemRecebida[numeroTerminal].Campos == null)
                status = StatusTerminal.Desconectado;
            else
            {
                string versaoPOS = CapturaCampoEspecifico(mensagemRecebida[numeroTerminal].Campos, 0x112);
                
                // An empty field also disconnects the terminal, clearing its socket and reply.
                if (versaoPOS.IsNullOrTrimEmpty())
                {
                    status = StatusTerminal.Desconectado;
                    this.DesconectarTerminal(numeroTerminal);
                }
                else
                    status = StatusTerminal.Disponivel;
            }

            return true;
        }

        /// <summary>
        /// Prints a fiscal document. Text that is empty or only whitespace returns true without
        /// contacting the terminal. Otherwise tags are translated, accents removed, the text logged
        /// and padded, and printing is retried while the operator answers yes.
        /// </summary>
        public override bool ImprimirDocumentoFiscal(int numeroTerminal, string texto)
        {
            if (texto.IsNullOrTrimEmpty())
                return true;

            bool sucessoComando = false;

            texto = converterTagsCFWinParaTagsPOSFormatacaoTexto(texto);

            texto = Util.RemoverAcentos(texto);
            this.GerarLog(texto, numeroTerminal);

            //BETA- adicionado para resolver os problemas de cortes nas linhas
            texto += new string('\n', 6);

            RespostaSimNao continuarTentativaImpressao;

            do
            {
                // A new NID for each attempt, since the reply to the previous attempt carried the
                // old one.
                int NID = NIDTransacao;
                continuarTentativaImpressao = RespostaSimNao.Nao;
                Mensagem mensagemEnviar = Comandos.ImprimeCupom(texto, NID);

                enviarMensagemPOS(numeroTerminal, mensagemEnviar, NID, out sucessoComando);

                if (!sucessoComando)
                {
                    // The retry question is itself a command. If it fails or the operator answers
                    // anything but yes, the loop ends and the last print result is returned.
                    this.ApresentarMensagemVisorSimNao(numeroTerminal, "Falha na impressao.\rTentar novamente?", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Erro, out continuarTentativaImpressao);
                }
            } while (continuarTentativaImpressao == RespostaSimNao.Sim);

            // After a successful print, the terminal shows a 3-second reminder to tear off the
            // paper.
            if (sucessoComando)
                this.ApresentarMensagemVisor(numeroTerminal, "Corte o comprovante", TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Alerta);

            return sucessoComando;
        }

        /// <summary>
        /// Prints the card receipt of each card payment in turn, with the same retry prompt as
        /// ImprimirDocumentoFiscal but without tag conversion or accent removal. The result is that
        /// of the last receipt, and false when the pre-sale has no card payments.
        /// </summary>
        public override bool ImprimirComprovanteTEF(int numeroTerminal, PreVendaTEF preVendaTef)
        {
            bool sucessoComando = false;
            string comprovante = string.Empty;

            foreach (DetalhePagamentoCartao detalhePagamento in preVendaTef.PagamentosComCartao)
            {
                comprovante = detalhePagamento.TextoComprovanteTEF;
                RespostaSimNao continuarTentativaImpressao = RespostaSimNao.Nao;

                do
                {
                    continuarTentativaImpressao = RespostaSimNao.Nao;
                    int NID = NIDTransacao;

                    Mensagem mensagemEnviar = Comandos.ImprimeCupom(comprovante, NID);

                    enviarMensagemPOS(numeroTerminal, mensagemEnviar, NID, out sucessoComando);

                    if (!sucessoComando)
                    {
                        this.ApresentarMensagemVisorSimNao(numeroTerminal, "Falha na impressao.\rTentar novamente?", TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Erro, out continuarTentativaImpressao);
                    }
                } while (continuarTentativaImpressao == RespostaSimNao.Sim);

                if (sucessoComando)
                    this.ApresentarMensagemVisor(numeroTerminal, "Corte o comprovante", TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Alerta);
            }

            return sucessoComando;
        }

        #endregion

        #region Métodos Publicos

        /// <summary>
        /// Called with each message a terminal delivers: stores the socket and parsed reply for
        /// that terminal, replacing any previous ones. Storing both is what releases the wait loop
        /// in enviarMensagemPOS.
        /// </summary>
        public void InformarMensagemRecebida(int numeroTerminal, Socket socketHandle, MensagemRecebidaSitef mensagemRecebidaSitef)
        {
            // An empty dictionary is replaced with a new one before entries are added.
            if (this.socketHandle.IsNullOrEmpty())
                this.socketHandle = new Dictionary<int, Socket>();

            if (this.mensagemRecebida.IsNullOrEmpty())
                this.mensagemRecebida = new Dictionary<int, MensagemRecebidaSitef>();

            if (this.socketHandle.ContainsKey(numeroTerminal))
                this.socketHandle[numeroTerminal] = socketHandle;
            else
                this.socketHandle.Add(numeroTerminal, socketHandle);

            if (this.mensagemRecebida.ContainsKey(numeroTerminal))
                this.mensagemRecebida[numeroTerminal] = mensagemRecebidaSitef;
            else
                this.mensagemRecebida.Add(numeroTerminal, mensagemRecebidaSitef);
        }

        #endregion

        #region Métodos Privados

        /// <summary>
        /// Copies payment details from the reply fields into transacaoCliSiTef. A null reply leaves
        /// it untouched, and a null target gets a new instance.
        /// </summary>
        private void obterDadosTransacaoCliSiTef(int numeroTerminal, MensagemRecebidaSitef mensagemRecebida, ref TransacaoCliSiTef transacaoCliSiTef, double valor)
        {
            if (mensagemRecebida == null)
                return;

            if (transacaoCliSiTef == null)
                transacaoCliSiTef = new TransacaoCliSiTef();

            // Field 41 packs extra data as bracketed key=value entries; splitting on both brackets
            // and dropping empty pieces turns "[a=1][b=2]" into "a=1" and "b=2".
            string dadosAdicionais = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 41);
            string[] arrayDadosAdicionais = dadosAdicionais.Split(new string[] { "[", "]" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string str in arrayDadosAdicionais)
            {
                // The key comes from the text before the first '=' through SubstringEx and
                // ToInt32, and the value is everything after that '=', trimmed. Keys other than
                // 0x88 (136), 0x9c (156) and 0x9d (157) are ignored.
                int campo = str.SubstringEx(str.IndexOf('=')).ToInt32();
                string valorCampo = str.Substring(str.IndexOf('=') + 1).Trim();

                switch (campo)
                {
                    case 0x88:
                        transacaoCliSiTef.BinCartao = valorCampo.ToInt32();
                        break;
                    case 0x9c:
                        // Nome da instiuição adquirente/emissora do cartão
                        transacaoCliSiTef.NomeInstituicao = valorCampo;
                        break;
                    case 0x9d:
                        transacaoCliSiTef.CodigoEstabelecimento = valorCampo;
                        break;
                }
            }

            // The remaining values are read straight from their own fields; the receipt copies use
            // '@' as line separator, which becomes CRLF.
            transacaoCliSiTef.CodigoAutorizacao = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 0x22);
            transacaoCliSiTef.CodigoBandeira = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 0x15).ToInt32();
            transacaoCliSiTef.CodigoRede = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 20).ToInt32();
            transacaoCliSiTef.ComprovanteVia1 = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 0x24).Replace("@", "\r\n");
            transacaoCliSiTef.ComprovanteVia2 = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 0x25).Replace("@", "\r\n");

            // Condition codes 0 to 3 map to cash, issuer instalments, merchant instalments and
            // post-dated; any other code leaves CondicaoPagamentoTEF as it was.
            var condicaoPagamento = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 0x16).ToInt32();

            if (condicaoPagamento == 0)
                transacaoCliSiTef.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
            else if (condicaoPagamento == 1)
                transacaoCliSiTef.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoEmissor;
            else if (condicaoPagamento == 2)
                transacaoCliSiTef.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoEstabelecimento;
            else if (condicaoPagamento == 3)
                transacaoCliSiTef.CondicaoPagamentoTEF = CondicoesPagamentoTEF.PreDatado;

            DateTime dataHora;
            // Field 10 must be exactly yyyyMMddHHmmss (14 digits); if it is missing or malformed,
            // the local current time is used instead.
            if (DateTime.TryParseExact(this.CapturaCampoEspecifico(mensagemRecebida.Campos, 10), "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out dataHora))
                transacaoCliSiTef.DataHora = dataHora;
            else
                transacaoCliSiTef.DataHora = DateTime.Now;

            transacaoCliSiTef.NSUHost = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 0x19);
            transacaoCliSiTef.NSUSitef = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 0x17);
            transacaoCliSiTef.NumeroParcelas = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 2).ToInt32();

            // Type 1 is credit and 2 is debit; every other value is treated as SaqueCredito.
            var tipoTransacao = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 0x13).ToInt32();

            if (tipoTransacao == 1)
                transacaoCliSiTef.TipoPagamentoTEF = TiposPagamentoTEF.Credito;
            else if (tipoTransacao == 2)
                transacaoCliSiTef.TipoPagamentoTEF = TiposPagamentoTEF.Debito;
            else
                transacaoCliSiTef.TipoPagamentoTEF = TiposPagamentoTEF.SaqueCredito;

            transacaoCliSiTef.TipoTransacao = TiposTransacaoCliSiTef.TransacaoCartao;
            // Amounts arrive in cents: "1250" becomes 12.50.
            transacaoCliSiTef.Valor = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 1).ToDouble() / 100d;
            transacaoCliSiTef.ValorSaque = this.CapturaCampoEspecifico(mensagemRecebida.Campos, 0x23).ToDouble() / 100d;
            
            // When the approved amount is below the requested one, the gap is recorded as a
            // discount: requested 12.50 and approved 10.00 give 2.50. Otherwise ValorDesconto is
            // not set.
            if (transacaoCliSiTef.Valor < valor)
                transacaoCliSiTef.ValorDesconto = Math.Round((valor - transacaoCliSiTef.Valor), 2);
        }

        /// <summary>
        /// Sends and waits for the reply.
        /// </summary>
        private void enviarMensagemPOS(int numeroTerminal, Mensagem msg, int nidTransacao, out bool sucessoComando)
        {
            this.enviarMensagemPOS(numeroTerminal, msg, nidTransacao, out sucessoComando, true);
        }

        /// <summary>
        /// Writes the command and closes the one-shot connection. When aguardar is true, it then
        /// waits for the terminal's next message and judges it. Without a stored socket for the
        /// terminal nothing is sent and the result is false.
        /// </summary>
        private void enviarMensagemPOS(int numeroTerminal, Mensagem msg, int nidTransacao, out bool sucessoComando, bool aguardar)
        {
            sucessoComando = false;

            if (!socketHandle.IsNullOrEmpty() && socketHandle.ContainsKey(numeroTerminal) && socketHandle[numeroTerminal] != null)
            {
                // With extra logging on, each field is logged as its type in four hex digits and
                // its value as ASCII.
                if (this.GerarLogsAdicionais)
                {

                    GerarLog("Mensagem enviada ao POS:", numeroTerminal);
                    
                    foreach (Campo pp in msg.GetCampos())
                    {
                        GerarLog(string.Format("  {0}: {1}", pp.Tipo.ToString("X4"), Encoding.ASCII.GetString(pp.Valor)), numeroTerminal);
                    }
                }

                socketHandle[numeroTerminal].Send(msg.GetBytes());
                // A newline follows the message bytes as a terminator.
                socketHandle[numeroTerminal].Send(Encoding.ASCII.GetBytes("\n"));

                // Each connection carries one exchange: after the command is written, it is shut
                // down in both directions and closed.
                socketHandle[numeroTerminal].Shutdown(SocketShutdown.Both);
                socketHandle[numeroTerminal].Close();

                // Both slots are cleared so that the wait below ends only on a new connection and
                // a new reply stored by InformarMensagemRecebida.
                this.socketHandle[numeroTerminal] = null;
                this.mensagemRecebida[numeroTerminal] = null;

                if (aguardar)
                {
                    bool tempoTimeOutExcedido = false;
                    DateTime inicioEspera = DateTime.Now;

                    // Waits until InformarMensagemRecebida, on the listener's thread, has stored both
                    // a socket and a reply for this terminal, reading both again after each pause.
                    // A terminal that has not answered within twice its wait (its own prompt time,
                    // and as long again for the answer to arrive) is taken as gone.
                    while (socketHandle[numeroTerminal] == null || mensagemRecebida[numeroTerminal] == null)
                    {
                        if (tempoTimeOutExcedido = DateTime.Now.Subtract(inicioEspera).TotalSeconds > 2 * this.timeOutSegundos)
                            break;
                        System.Threading.Thread.Sleep(10);
                    }

                    if (this.GerarLogsAdicionais && !tempoTimeOutExcedido)
                    {
                        GerarLog("Mensagem recebida do POS:", numeroTerminal);

                        foreach (Campo pp in this.CapturaCampos(this.mensagemRecebida[numeroTerminal].Campos))
                        {
                            this.GerarLog(string.Format("  {0}: {1}", pp.Tipo.ToString("X4"), Encoding.ASCII.GetString(pp.Valor)), numeroTerminal);
                        }
                    }

                    // The reply is rejected, and the terminal disconnected, when the wait timed
                    // out, when field 274 (the same field as 0x112) is not empty or when field
                    // 0x115 differs from the NID sent; NID 4521 needs 0x115 to read "4521".
                    if (tempoTimeOutExcedido ||
                        !CapturaCampoEspecifico(mensagemRecebida[numeroTerminal].Campos, 274).IsNullOrTrimEmpty() || 
                        this.CapturaCampoEspecifico(mensagemRecebida[numeroTerminal].Campos, 0x115) != nidTransacao.ToString())
                    {
                        this.DesconectarTerminal(numeroTerminal);
                        sucessoComando = false;
                    }
                    else //O retorno foi o esperado para o comando enviado
                    {
                        // For message type 400, a field 0x1008 value of "1" is success and "3"
                        // means the terminal timed out.
                        if (msg.Tipo == 400) //Tipo de mensagem que solicita escolha de opção no terminal
                        {
                            string codigoRespostaComando = CapturaCampoEspecifico(mensagemRecebida[numeroTerminal].Campos, 0x1008);
                            sucessoComando = (codigoRespostaComando == "1");

                            if (codigoRespostaComando == "3")
                            {
                                if (this.GerarLogsAdicionais) this.GerarLog("Tempo excedido", numeroTerminal);

                                short teclaPressionada;
                                // This nested call sends a new command through this method, so the
                                // stored reply is replaced by the answer to the timeout notice.
                                this.ApresentarMensagemVisor(numeroTerminal, "Tempo excedido", TiposMensagemVisor.AguardarTempoVisualizacao, out teclaPressionada, true, TiposAlertaSonoro.Alerta);
                            }
                        }
                        else if (msg.Tipo == 0x210) //Tipo de mensagem que apresenta resultado de uma transação
                        {
                            // Result messages (0x210) succeed only when field 0x12 reads "00".
                            sucessoComando = (this.CapturaCampoEspecifico(this.mensagemRecebida[numeroTerminal].Campos, 0x12) == "00");
                        }
                        else if (msg.Tipo == 560) //Tipo de mensagem que que solicitar entrada de um campo
                        {
                            // Field-entry messages (560) succeed only when field 0x117 reads "01".
                            // Any message type not handled here leaves the result false.
                            sucessoComando = (this.CapturaCampoEspecifico(this.mensagemRecebida[numeroTerminal].Campos, 0x117) == "01");
                        }
                    }
                }
                else sucessoComando = true;
            }
            else sucessoComando = false;
        }

        #endregion

        #region PinPad_WiFi

        /// <summary>
        /// Obtem as informações passadas pelo PinPad, sejam dados como (Tipo de Pagamento, valor, etc) ou pedidos de Input como "Digite sua senha"
        /// </summary>
        public MensagemRecebidaSitef ObterMensagem(Socket socket)
        {
            // Frames one message from the socket: a five-byte header whose first byte is 0x1 and
            // whose next four bytes give the length of the rest, big-endian. For example, 01 00 00
            // 00 2A announces 42 more bytes. A short header or another first byte returns null
            // without a reply.
            MensagemRecebidaSitef mensagem = null;
            byte[] inicio = new byte[5];
            byte[] mensagemBytes;
            byte[] mensagemPinpad;

            int bytesRecebidos = socket.Receive(inicio, inicio.Length, SocketFlags.None);

            if (bytesRecebidos == inicio.Length)
            {
                if (inicio[0] == 0x1)
                {
                    System.Console.WriteLine("Inicio de Mensagem");

                    int tamResto = this.TamanhoMensagem(inicio);
                    int totalRecebido = 0;
                    mensagemBytes = new byte[0];

                    if (tamResto > 0)
                    {
                        using (MemoryStream recebidos = new MemoryStream())
                        {
                            // The chunk buffer is no larger than the message and at least one
                            // byte, capped at the socket's receive buffer size.
                            byte[] bloco = new byte[Math.Min(tamResto, Math.Max(1, socket.ReceiveBufferSize))];

                            while (totalRecebido < tamResto)
                            {
                                // Each read asks only for what is still missing, so bytes of a
                                // following message are not consumed; a read of zero means the
                                // peer closed the connection and stops the loop.
                                int lidos = socket.Receive(bloco, Math.Min(bloco.Length, tamResto - totalRecebido), SocketFlags.None);

                                if (lidos <= 0)
                                    break;

                                recebidos.Write(bloco, 0, lidos);
                                totalRecebido += lidos;
                            }

                            mensagemBytes = recebidos.ToArray();
                        }
                    }

                    // A negative length or a body that ended early is answered with "-1" and a
                    // newline, and null is returned.
                    if (tamResto < 0 || totalRecebido != tamResto)
                    {
                        System.Console.WriteLine("Tamanho inválido!!!");
                        socket.Send(Encoding.ASCII.GetBytes("-1\n"));
                    }
                    else
                    {
                        // Header and body are joined again because the parser below reads the
                        // header once more.
                        mensagemPinpad = new byte[inicio.Length + mensagemBytes.Length];
                        Buffer.BlockCopy(inicio, 0, mensagemPinpad, 0, inicio.Length);
                        Buffer.BlockCopy(mensagemBytes, 0, mensagemPinpad, inicio.Length, mensagemBytes.Length);
                        mensagem = this.ObterMensagem(mensagemPinpad, tamResto);
                    }
                }
            }

            return mensagem;
        }

        private MensagemRecebidaSitef ObterMensagem(byte[] mensagemWebServer, int tamanhoMsg)
        {
            // Parses a whole framed message. After the five-byte header, the body's first ten
            // bytes are a block header and the rest are the fields. The int read big-endian from
            // bytes 2 to 5 of that block, the field bytes and the terminal id from field 0x11 make
            // up the MensagemRecebidaSitef. Null is returned when the sizes do not add up.
            byte[] campos;
            byte[] inicio = new byte[10];
            byte[] mensagem;
            byte[] mensagemBytes = new byte[4];
            MensagemRecebidaSitef retorno = null;
            string terminal;

            BinaryWriter bw = new BinaryWriter(new MemoryStream());

            bw.Write(mensagemWebServer);

            BinaryReader br = new BinaryReader(bw.BaseStream);
            br.BaseStream.Position = 0;

            // When called from ObterMensagem(Socket), the buffer always starts with a complete 0x1
            // header and holds exactly tamanhoMsg more bytes, so the first pass reaches a break.
            while (true)
            {
                byte[] inicio1 = new byte[5];
                int bytesRecebidos = br.Read(inicio1, 0, inicio1.Length);

                if (bytesRecebidos == inicio1.Length)
                {
                    if (inicio1[0] == 0x1)
                    {
                        System.Console.WriteLine("Inicio de Mensagem");
                        System.Console.WriteLine("Inicio:" + BitConverter.ToString(inicio1) + "[" + tamanhoMsg + "]");

                        // The declared length must be non-negative and fit in what is left after
                        // the header.
                        if (tamanhoMsg < 0 || tamanhoMsg > br.BaseStream.Length - br.BaseStream.Position)
                        {
                            System.Console.WriteLine("Tamanho inválido!!!");
                            Util.GerarLog(TiposLog.Funcional, "PFPOSWifi - Mensagem com tamanho inválido.");
                            break;
                        }

                        campos = new byte[tamanhoMsg];

                        // A body shorter than the ten-byte block header is logged as invalid and
                        // yields null.
                        if (br.Read(campos, 0, tamanhoMsg) != tamanhoMsg || tamanhoMsg < inicio.Length)
                        {
                            System.Console.WriteLine("Tamanho inválido!!!");
                            Util.GerarLog(TiposLog.Funcional, "PFPOSWifi - Mensagem com tamanho inválido.");
                        }
                        else
                        {
                            mensagem = new byte[campos.Length - inicio.Length];
                            Buffer.BlockCopy(campos, 0, inicio, 0, inicio.Length);
                            Buffer.BlockCopy(campos, inicio.Length, mensagem, 0, mensagem.Length);
                            // Bytes 2 to 5 of the block header are read big-endian, so 00 00 00 2A
                            // gives 42.
                            Buffer.BlockCopy(inicio, 2, mensagemBytes, 0, mensagemBytes.Length);

                            if (BitConverter.IsLittleEndian)
                                // converting from big endian to little endian
                                Array.Reverse(mensagemBytes);

                            terminal = CapturaTerminal(mensagem);

                            // In development mode, the terminal id is passed through ToInt32 and
                            // back to text.
                            if (Data.CacheDados.ModoDesenvolvimento)
                            {
                                terminal = terminal.ToInt32().ToString();
                            }

                            retorno = new MensagemRecebidaSitef(BitConverter.ToInt32(mensagemBytes, 0), mensagem, terminal);
                        }

                        break;
                    }

                    System.Console.WriteLine("Msg não reconhecida");
                }
            }

            return retorno;
        }

        /// <summary>
        /// Reads bytes 1 to 4 of the header as a big-endian int; a header shorter than five bytes
        /// gives -1, which callers treat as invalid.
        /// </summary>
        private int TamanhoMensagem(byte[] inicio)
        {
            byte[] tamanho = new byte[4];
            int tamResto = -1;

            if (inicio.Length >= 5)
            {
                Buffer.BlockCopy(inicio, 1, tamanho, 0, 4);

                if (BitConverter.IsLittleEndian)
                    // converting from big endian to little endian
                    Array.Reverse(tamanho);

                tamResto = BitConverter.ToInt32(tamanho, 0);
            }

            return tamResto;
        }

        /// <summary>
        /// Returns the ASCII text of the first field of type 0x11, or an empty string if none is
        /// present.
        /// </summary>
        private string CapturaTerminal(byte[] campos)
        {
            string terminal = "";

            List<Campo> listaCampos = this.CapturaCampos(campos);

            foreach (Campo lc in listaCampos)
            {
                if (lc.Tipo == 0x11)
                {
                    terminal = Encoding.ASCII.GetString(lc.Valor);
                    break;
                }
            }

            return terminal;
        }

        /// <summary>
        /// Parses all fields on each call and returns the ASCII value of the first field whose type
        /// matches, or an empty string when it is absent. Callers therefore cannot tell a missing
        /// field from an empty one.
        /// </summary>
        private string CapturaCampoEspecifico(byte[] campos, int campo)
        {
            string valor = "";

            List<Campo> listaCampos = this.CapturaCampos(campos);

            foreach (Campo lc in listaCampos)
            {
                if (lc.Tipo == campo)
                {
                    valor = Encoding.ASCII.GetString(lc.Valor);
                    break;
                }
            }

            return valor;
        }

        /// <summary>
        /// Walks length-prefixed fields. Each field has eight header bytes, with bytes 4 to 7
        /// holding the value length big-endian, followed by that many value bytes, and the whole
        /// block goes to Campo.Parser. A length of 3 takes 11 bytes, so the next field starts 11
        /// bytes later.
        /// </summary>
        private List<Campo> CapturaCampos(byte[] campos)
        {
            var listaCampos = new List<Campo>();
            byte[] tam = new byte[4];

            int pos = 0;

            // Stops when fewer than eight bytes remain.
            while (pos + 8 <= campos.Length)
            {
                Buffer.BlockCopy(campos, pos + 4, tam, 0, tam.Length);

                if (BitConverter.IsLittleEndian)
                    // converting from big endian to little endian
                    Array.Reverse(tam);

                int tamanhoCampo = BitConverter.ToInt32(tam, 0);

                // A negative length or one running past the end stops parsing, keeping the fields
                // read so far.
                if (tamanhoCampo < 0 || tamanhoCampo > campos.Length - pos - 8)
                    break;

                byte[] campo = new byte[8 + tamanhoCampo];
                Buffer.BlockCopy(campos, pos, campo, 0, campo.Length);
                listaCampos.Add(Campo.Parser(campo));

                pos += (8 + tamanhoCampo);
            }

            return listaCampos;
        }

        #endregion

        /// <summary>
        /// Converte tags do padrão utilizado pelo CF.Win e CF.OnLine para tags do padrão do Pin Pad
        /// </summary>
        /// <param name="texto">Texto que será convertido</param>
        /// <returns>Texto convertido para formato do Pin Pad</returns>
        private string converterTagsCFWinParaTagsPOSFormatacaoTexto(string texto)
        {
            // Tags with no terminal equivalent map to an empty string and are simply removed. Bold
            // and expanded both become <em>, and the SAT access key and centering both become
            // <center>.
            string tagAtivarFormatacaoNegrito = "<em>";
            string tagDesativarFormatacaoNegrito = "</em>";
            string tagAtivarFormatacaoItalico = "";
            string tagDesativarFormatacaoItalico = "";
            string tagAtivarFormatacaoExpandido = "<em>";
            string tagDesativarFormatacaoExpandido = "</em>";
            string tagAtivarFormatacaoComprimido = "";
            string tagDesativarFormatacaoComprimido = "";
            string tagAtivarFormatacaoSublinhado = "";
            string tagDesativarFormatacaoSublinhado = "";
            string tagAtivarFormatacaoQRCode = "\\qrcodestart 0 1 ";
            string tagDesativarFormatacaoQRCode = "\\qrcodeend";
            string tagAtivarFormatacaoCodeBar128 = "\\barcode128h 1 ";
            string tagDesativarFormatacaoCodeBar128 = "";
            string tagAtivarFormatacaoChaveAcessoSAT = "<center>";
            string tagDesativarFormatacaoChaveAcessoSAT = "</center>";
            string tagAtivarCentralizacaoTexto = "<center>";
            string tagDesativarCentralizacaoTexto = "</center>";
            string tagAtivarSaltoLinhas = "";
            string tagDesativarSaltoLinhas = "";
            string tagAcionarGuilhotinaCorteParcial = "";
            string tagAcionarGuilhotinaCorteTotal = "";
            string tagQuebraLinha = "\n";

            // Replacements run in this fixed order over the whole text, each one working on the
            // output of the one before.
            texto = texto.Replace(Util.TagAtivarFormatacaoNegrito, tagAtivarFormatacaoNegrito);
            texto = texto.Replace(Util.TagDesativarFormatacaoNegrito, tagDesativarFormatacaoNegrito);
            texto = texto.Replace(Util.TagAtivarFormatacaoItalico, tagAtivarFormatacaoItalico);
            texto = texto.Replace(Util.TagDesativarFormatacaoItalico, tagDesativarFormatacaoItalico);
            texto = texto.Replace(Util.TagAtivarFormatacaoExpandido, tagAtivarFormatacaoExpandido);
            texto = texto.Replace(Util.TagDesativarFormatacaoExpandido, tagDesativarFormatacaoExpandido);
            texto = texto.Replace(Util.TagAtivarFormatacaoComprimido, tagAtivarFormatacaoComprimido);
            texto = texto.Replace(Util.TagDesativarFormatacaoComprimido, tagDesativarFormatacaoComprimido);
            texto = texto.Replace(Util.TagAtivarFormatacaoSublinhado, tagAtivarFormatacaoSublinhado);
            texto = texto.Replace(Util.TagDesativarFormatacaoSublinhado, tagDesativarFormatacaoSublinhado);
            // QR code and Code 128 openings become terminal escape commands with their parameters,
            // and the Code 128 closing tag is dropped.
            texto = texto.Replace(Util.TagAtivarFormatacaoQRCode, tagAtivarFormatacaoQRCode);
            texto = texto.Replace(Util.TagDesativarFormatacaoQRCode, tagDesativarFormatacaoQRCode);
            texto = texto.Replace(Util.TagAtivarFormatacaoCodeBar128, tagAtivarFormatacaoCodeBar128);
            texto = texto.Replace(Util.TagDesativarFormatacaoCodeBar128, tagDesativarFormatacaoCodeBar128);
            texto = texto.Replace(Util.TagAtivarFormatacaoChaveAcessoSAT, tagAtivarFormatacaoChaveAcessoSAT);
            texto = texto.Replace(Util.TagDesativarFormatacaoChaveAcessoSAT, tagDesativarFormatacaoChaveAcessoSAT);
            texto = texto.Replace(Util.TagAtivarCentralizacaoTexto, tagAtivarCentralizacaoTexto);
            texto = texto.Replace(Util.TagDesativarCentralizacaoTexto, tagDesativarCentralizacaoTexto);
            texto = texto.Replace(Util.TagAtivarSaltoLinhas, tagAtivarSaltoLinhas);
            texto = texto.Replace(Util.TagDesativarSaltoLinhas, tagDesativarSaltoLinhas);
            texto = texto.Replace(Util.TagAcionarGuilhotinaCorteParcial, tagAcionarGuilhotinaCorteParcial);
            texto = texto.Replace(Util.TagAcionarGuilhotinaCorteTotal, tagAcionarGuilhotinaCorteTotal);
            // Line-break tags become plain newlines.
            texto = texto.Replace(Util.TagQuebraLinha, tagQuebraLinha);

            return texto;
        }
    }
}
